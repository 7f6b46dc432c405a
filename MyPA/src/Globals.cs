namespace MyPA
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    // What Visual Studio generates for a VSTO add-in: the add-in, its factory and its ribbons.
    internal sealed partial class Globals
    {
        private Globals()
        {
        }

        private static ThisAddIn _ThisAddIn;
        private static Microsoft.Office.Tools.Outlook.Factory _factory;
        private static ThisRibbonCollection _ThisRibbonCollection;

        internal static ThisAddIn ThisAddIn
        {
            get { return _ThisAddIn; }
            set
            {
                if (_ThisAddIn == null)
                    _ThisAddIn = value;
                else
                    throw new System.NotSupportedException();
            }
        }

        internal static Microsoft.Office.Tools.Outlook.Factory Factory
        {
            get { return _factory; }
            set
            {
                if (_factory == null)
                    _factory = value;
                else
                    throw new System.NotSupportedException();
            }
        }

        internal static ThisRibbonCollection Ribbons
        {
            get
            {
                if (_ThisRibbonCollection == null)
                    _ThisRibbonCollection = new ThisRibbonCollection(_factory.GetRibbonFactory());
                return _ThisRibbonCollection;
            }
        }
    }

    internal sealed partial class ThisRibbonCollection : Microsoft.Office.Tools.Ribbon.RibbonCollectionBase
    {
        internal ThisRibbonCollection(Microsoft.Office.Tools.Ribbon.RibbonFactory factory)
            : base(factory)
        {
        }

        internal ThisRibbonCollection this[Outlook.Explorer explorer]
        {
            get { return this.GetRibbonContextCollection<ThisRibbonCollection>(explorer); }
        }

        internal ThisRibbonCollection this[Outlook.Inspector inspector]
        {
            get { return this.GetRibbonContextCollection<ThisRibbonCollection>(inspector); }
        }

        internal PARibbon PARibbon
        {
            get { return this.GetRibbon<PARibbon>(); }
        }

        internal PATaskRibbon PATaskRibbon
        {
            get { return this.GetRibbon<PATaskRibbon>(); }
        }

        internal PAComposeRibbon PAComposeRibbon
        {
            get { return this.GetRibbon<PAComposeRibbon>(); }
        }

        internal PAAppointmentRibbon PAAppointmentRibbon
        {
            get { return this.GetRibbon<PAAppointmentRibbon>(); }
        }
    }

    public sealed partial class ThisAddIn
    {
        // The ribbons Outlook shows: the explorer's, the task and read inspector's, the compose
        // inspector's and the appointment inspector's.
        protected override Microsoft.Office.Tools.Ribbon.IRibbonExtension[] CreateRibbonObjects()
        {
            return new Microsoft.Office.Tools.Ribbon.IRibbonExtension[]
            {
                new PARibbon(), new PATaskRibbon(), new PAComposeRibbon(), new PAAppointmentRibbon()
            };
        }
    }
}
