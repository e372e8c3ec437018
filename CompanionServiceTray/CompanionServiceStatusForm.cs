using CompanionService.Config;
using CompanionService.Status;
using PridaFen;

namespace CompanionServiceTray
{
    /// <summary>
    /// The Status item of the tray shows the status window of PridaFen.exe, with the status the
    /// service publishes when the item is clicked.
    /// </summary>
    public static class CompanionServiceStatusForm
    {
        private static StatusForm instance = null;

        /// <summary>
        /// Opens the window if none is open, otherwise brings the open one forward.
        /// </summary>
        public static void DoShowDetached()
        {
            if (instance == null)
            {
                instance = new StatusForm(CompanionServiceStatus.ReadCurrent(), new CompanionServiceConfig());
                instance.FormClosed += (sender, e) => instance = null;
                instance.Show();
            }
            else
            {
                instance.BringToFront();
            }
        }
    }
}
