using Outlook = Microsoft.Office.Interop.Outlook;

namespace MyPA.Planning
{
    /// <summary>
    /// Brings an Outlook item window to the front, so an item opened from the add-in's own
    /// windows is not left hidden behind them.
    /// </summary>
    public static class InspectorActivation
    {
        public static void BringToFront(Outlook.Inspector inspector)
        {
            if (inspector == null) return;
            try
            {
                // A minimised window is restored first; activating it alone would leave it in the
                // taskbar.
                if (inspector.WindowState == Outlook.OlWindowState.olMinimized)
                    inspector.WindowState = Outlook.OlWindowState.olNormalWindow;
                inspector.Activate();
            }
            catch (System.Exception ex)
            {
                Logger.LogVerbose("Could not bring an Outlook window to the front: " + ex.Message);
            }
        }
    }
}
