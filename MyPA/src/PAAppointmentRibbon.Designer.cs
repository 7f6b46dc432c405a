namespace MyPA
{
    partial class PAAppointmentRibbon : Microsoft.Office.Tools.Ribbon.RibbonBase
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public PAAppointmentRibbon()
            : base(Globals.Factory.GetRibbonFactory())
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.myPATab = this.Factory.CreateRibbonTab();
            this.group1 = this.Factory.CreateRibbonGroup();
            this.openAgendaBtn = this.Factory.CreateRibbonButton();
            this.myPATab.SuspendLayout();
            this.group1.SuspendLayout();
            this.SuspendLayout();
            // 
            // myPATab
            // 
            this.myPATab.Groups.Add(this.group1);
            this.myPATab.Label = "MyPA";
            this.myPATab.Name = "myPATab";
            // 
            // group1
            // 
            this.group1.Items.Add(this.openAgendaBtn);
            this.group1.Label = "Day Plan";
            this.group1.Name = "group1";
            // 
            // openAgendaBtn
            // 
            this.openAgendaBtn.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.openAgendaBtn.Image = global::MyPA.Properties.Resources.fluent__calendar_day_16_filled;
            this.openAgendaBtn.Label = "Open in Day Plan";
            this.openAgendaBtn.Name = "openAgendaBtn";
            this.openAgendaBtn.ShowImage = true;
            this.openAgendaBtn.SuperTip = "Shows this appointment on its day in the Day Plan.";
            this.openAgendaBtn.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.openAgendaBtn_Click);
            // 
            // PAAppointmentRibbon
            // 
            this.Name = "PAAppointmentRibbon";
            this.RibbonType = "Microsoft.Outlook.Appointment";
            this.Tabs.Add(this.myPATab);
            this.Load += new Microsoft.Office.Tools.Ribbon.RibbonUIEventHandler(this.PAAppointmentRibbon_Load);
            this.myPATab.ResumeLayout(false);
            this.myPATab.PerformLayout();
            this.group1.ResumeLayout(false);
            this.group1.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        internal Microsoft.Office.Tools.Ribbon.RibbonTab myPATab;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup group1;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton openAgendaBtn;
    }
}
