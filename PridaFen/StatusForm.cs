/*
 * Shows the service status in a borderless window. The three status panels sit at the same spot,
 * and exactly one is left visible. The running panel is used when a status was read, and fills it
 * with the version, REST and WebSocket addresses and modes. The not-running panel is used when no
 * status exists but a config reports a non-Portable install. The not-installed panel covers
 * everything else.
 */
using CompanionService;
using CompanionService.Config;
using CompanionService.Status;
using SpringCard.LibCs;
using System;
using System.Windows.Forms;

namespace PridaFen
{
    public partial class StatusForm : Form
    {
        public StatusForm(CompanionServiceStatus serviceStatus, CompanionServiceConfig serviceConfig)
        {
            InitializeComponent();

            lbLibraryVersion.Text = CompanionService.Library.ModuleInfo.LongVersion;

            if (serviceStatus != null)
            {
                eVersion.Text = serviceStatus.Version;

                eREST.Text = serviceStatus.RestUri;
                eWebSocket.Text = serviceStatus.WebSocketUri;

                // The status alone is enough to pick the running panel; without a config the
                // installation mode label keeps its designer text.
                if (serviceConfig != null)
                    eInstallationMode1.Text = serviceConfig.InstallFlavour.ToString();
                eExecutionMode.Text = serviceStatus.Mode;

                pServiceNotInstalled.Visible = false;
                pServiceNotRunning.Visible = false;
                pServiceRunning.Visible = true;
            }
            else if ((serviceConfig != null) && (serviceConfig.InstallFlavour != CompanionServiceConfig.EInstallFlavour.Portable))
            {
                eInstallationMode2.Text = serviceConfig.InstallFlavour.ToString();

                pServiceNotInstalled.Visible = false;
                pServiceRunning.Visible = false;
                pServiceNotRunning.Visible = true;
            }
            else
            {
                pServiceRunning.Visible = false;
                pServiceNotRunning.Visible = false;
                pServiceNotInstalled.Visible = true;
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            // Also reached through Enter or Escape, since the designer makes this button both
            // accept and cancel.
            Close();
        }
    }
}
