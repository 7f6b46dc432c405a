/*
 * Drives the MyPA tab on Outlook's appointment window ribbon. On load it brings the tab to the
 * front when a shared flag on ThisAddIn is set, then clears that flag. The button reads the entry
 * ID and start time of the window's appointment. If no start time can be read, it uses ThisAddIn's
 * current agenda values and passes the pair to AgendaWindowController.ShowAgenda.
 */
using Microsoft.Office.Tools.Ribbon;
using Outlook = Microsoft.Office.Interop.Outlook;
using WinForms = System.Windows.Forms;

namespace MyPA
{
    public partial class PAAppointmentRibbon
    {
        private void PAAppointmentRibbon_Load(object sender, RibbonUIEventArgs e)
        {
            // Clearing the flag after activating means only the first ribbon load after it is set
            // switches tabs.
            if (ThisAddIn.AppointmentInspectorLoaded)
            {
                e.RibbonUI.ActivateTab("myPATab");
                ThisAddIn.AppointmentInspectorLoaded = false;
            }
        }

        // Show this appointment on its day in the Day Plan.
        private void openAgendaBtn_Click(object sender, RibbonControlEventArgs e)
        {
            Outlook.AppointmentItem appt = ResolveAppointment(e);
            string id = null;
            System.DateTime? when = null;
            if (appt != null)
            {
                // If reading either property throws, both are reset so a half-read pair is never
                // passed on.
                try
                {
                    id = appt.EntryID;
                    when = appt.Start;
                }
                catch
                {
                    id = null;
                    when = null;
                }
            }

            // For example, a failed read leaves when null, so the date and ID stored on ThisAddIn
            // are used instead.
            if (when == null)
            {
                id = ThisAddIn.CurrentAgendaAppointmentId;
                when = ThisAddIn.CurrentAgendaDate;
            }

            if (when == null)
            {
                WinForms.MessageBox.Show("Save the appointment before opening it in the Day Plan.", "MyPA",
                    WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Information);
                return;
            }

            AgendaWindowController.ShowAgenda(when.Value, id);
        }

        // Find the appointment whose inspector the ribbon belongs to.
        private static Outlook.AppointmentItem ResolveAppointment(RibbonControlEventArgs e)
        {
            try
            {
                // Tries the window this button belongs to first, then the active one; any error
                // yields null.
                var inspector = e?.Control?.Context as Outlook.Inspector;
                if (inspector != null)
                    return inspector.CurrentItem as Outlook.AppointmentItem;
                return Globals.ThisAddIn.Application.ActiveInspector()?.CurrentItem as Outlook.AppointmentItem;
            }
            catch
            {
                return null;
            }
        }
    }
}
