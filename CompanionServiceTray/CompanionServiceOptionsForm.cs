/*
 * Runs the tray program's options window. Load reads the tray settings and the background service
 * configuration into four tab pages, and Save copies the control values back into newly built
 * config objects. Load fills the controls while the locked flag is raised, so the change handlers
 * it sets off do not count as edits. After that, every handler goes through ContentChanged, which
 * sets the changed flag; that flag enables Save and makes Close ask before dropping edits. A
 * one-second timer polls the service status and enables the install, uninstall, start and stop
 * links, each of which launches an external helper with a matching argument.
 */
using CompanionService;
using CompanionService.Config;
using CompanionService.Status;
using SpringCard.LibCs;
using SpringCard.LibCs.Windows;
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace CompanionServiceTray
{
    public partial class CompanionServiceOptionsForm : Form
    {
        /// <summary>
        /// Set by the caller. It picks the privileges text in the status strip and decides whether
        /// the service links add --elevate.
        /// </summary>
        private bool admin;
        /// <summary>
        /// Passed unchanged to CompanionServiceTrayConfig and to the autorun helpers. It chooses
        /// which scope of tray settings and auto-start registration this window edits.
        /// </summary>
        private bool global;
        /// <summary>
        /// True only while Load fills the controls. Setting Checked or SelectedIndex there fires
        /// the same handlers a user edit would, and this flag stops them from setting changed.
        /// </summary>
        private bool locked;
        /// <summary>
        /// Set by ContentChanged and cleared by Load and by Save. It drives btnSave.Enabled and the
        /// unsaved-changes prompt in btnClose_Click.
        /// </summary>
        private bool changed;

        const string ServiceExecutable = "CompanionService.exe";

        /// <summary>
        /// Holds the single open window. DoShowDetached sets it and the FormClosed handler clears
        /// it, which lets a later call create a new window.
        /// </summary>
        private static CompanionServiceOptionsForm instance = null;

        /// <summary>
        /// The two log combo boxes are filled here in a fixed order, because Load and Save convert
        /// between stored values and list positions. Log levels 1 to 5 map to indices 0 to 4. Purge
        /// values 0, 1, 4, 12 and 52 map to indices 0 to 4, and going by the item texts those
        /// values count weeks.
        /// </summary>
        public CompanionServiceOptionsForm(bool admin, bool global)
        {
            InitializeComponent();
            this.admin = admin;
            this.global = global;
            // Uses the icon tied to the running executable, so the window shows the same icon as
            // the program file.
            this.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);

            cbLogLevel.Items.Add(T._("Errors only"));
            cbLogLevel.Items.Add(T._("Errors and Warnings only"));
            cbLogLevel.Items.Add(T._("Errors, Warnings and Information messages"));
            cbLogLevel.Items.Add(T._("Detailed execution Trace"));
            cbLogLevel.Items.Add(T._("Detailed Debug messages"));

            cbLogPurge.Items.Add(T._("(Disabled)"));
            cbLogPurge.Items.Add(T._("1 week"));
            cbLogPurge.Items.Add(T._("1 month"));
            cbLogPurge.Items.Add(T._("3 months"));
            cbLogPurge.Items.Add(T._("1 year"));
        }

        /// <summary>
        /// A second call while a window is open only brings that window to the front. The admin and
        /// global arguments of that call are then ignored, because the existing form keeps the
        /// values it was built with.
        /// </summary>
        public static void DoShowDetached(bool admin, bool global)
        {
            if (instance == null)
            {
                instance = new CompanionServiceOptionsForm(admin, global);
                instance.Show();
            }
            else
            {
                instance.BringToFront();
            }
        }

        /// <summary>
        /// Close has no effect while nothing has changed. With pending edits, the dialog defaults
        /// to its third button, Cancel. Yes saves and then closes, No closes without saving, and
        /// Cancel or dismissing the dialog keeps the window open.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            if (changed)
            {
                switch (MessageBox.Show(this, T._("There are unsaved changes. Click Yes to save the changes before exiting or No to keep current values."), this.Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button3))
                {
                    case DialogResult.Yes:
                        btnSave_Click(sender, e);
                        break;
                    case DialogResult.No:
                        break;
                    default:
                        return;
                }
            }
            Close();
        }

        /// <summary>
        /// Every edit handler calls this method. While locked is true it does not mark the form
        /// dirty, but it still syncs the Save button, which stays disabled during Load because
        /// changed is false then.
        /// </summary>
        private void ContentChanged()
        {
            if (!locked)
                changed = true;
            btnSave.Enabled = changed;
        }

        /// <summary>
        /// Called at each timer tick, from Load, and right after a start request. It maps the
        /// Installed and Running pair to a coloured label, and any pair it does not list becomes
        /// "Invalid state".
        /// </summary>
        private void UpdateServiceState()
        {
            // Avoid performing requests to service manager while service state is being refreshed
            timerUpdateServiceState.Enabled = false;

            CompanionServiceBackgroundStatus serviceState = CompanionServiceBackgroundStatus.ReadCurrent();
            // A null result means the service status could not be read. The else branch then shows
            // an access error and builds a new status object, so the link rules below still have a
            // status to test.
            if (serviceState != null)
            {
                if (serviceState.Installed && serviceState.Running)
                {
                    lbGlobalServiceStatus.Text = T._("Service started");
                    lbGlobalServiceStatus.ForeColor = Color.DarkGreen;
                }
                else if (serviceState.Installed && !serviceState.Running)
                {
                    lbGlobalServiceStatus.Text = T._("Service stopped");
                    lbGlobalServiceStatus.ForeColor = Color.DarkRed;
                }
                else if (!serviceState.Installed && !serviceState.Running)
                {
                    lbGlobalServiceStatus.Text = T._("Service is not installed");
                    lbGlobalServiceStatus.ForeColor = Color.Black;
                }
                else
                {
                    lbGlobalServiceStatus.Text = T._("Invalid state");
                    lbGlobalServiceStatus.ForeColor = Color.DarkOrange;
                }
            }
            else
            {
                lbGlobalServiceStatus.Text = T._("Service access error");
                lbGlobalServiceStatus.ForeColor = Color.DarkOrange;
                serviceState = new CompanionServiceBackgroundStatus();
            }

            // Install also needs the service radio button to be checked. Uninstall and Start use
            // the same condition, which is installed and not running. Stop needs the service to be
            // installed and running.
            lkServiceInstall.Enabled = (rbSystemUseService.Checked && !serviceState.Installed);
            lkServiceUninstall.Enabled = (serviceState.Installed && !serviceState.Running);
            lkServiceStart.Enabled = (serviceState.Installed && !serviceState.Running);
            lkServiceStop.Enabled = (serviceState.Installed && serviceState.Running);

            // Allow timer to re-run
            timerUpdateServiceState.Enabled = true;
        }

        /// <summary>
        /// Order matters in this method. locked is raised first so the assignments below do not
        /// count as edits. At the end it is lowered, changed is reset, and UpdateFormState syncs
        /// the default links and the Save button.
        /// </summary>
        private void CompanionServiceOptionsForm_Load(object sender, EventArgs e)
        {
            locked = true;

            lbUserPriviledges.Text = (admin ? T._("Running with Administrative priviledges") : T._("No Administrative priviledges"));
            lbUserPriviledges.ForeColor = (admin ? Color.DarkGreen : Color.DarkRed);

            UpdateServiceState();

            CompanionServiceTrayConfig trayConfig = new CompanionServiceTrayConfig(global);
            cbTrayNoSplash.Checked = trayConfig.DisableSplashScreen;
            cbTrayNoExitMenu.Checked = trayConfig.DisableExitMenu;
            cbTrayNoExitConfirm.Checked = trayConfig.DisableExitConfirm;
            cbTrayNotAdminNoOptions.Checked = trayConfig.DisableOptionsIfNotAdmin;
            cbTrayAutorun.Checked = AppUtils.IsRegisteredForAutoStart(global);

            // Stored intervals are grouped into six list positions. A negative value gives 0, 0
            // gives 1, 1 gives 2, 2–8 give 3, 9–15 give 4, and anything larger gives 5. For
            // example, a stored 10 selects index 4, and Save then writes it back as 14.
            int check_interval = trayConfig.VersionCheckInterval;
            if (check_interval < 0)
                cbVersionCheckInterval.SelectedIndex = 0;
            else if (check_interval == 0)
                cbVersionCheckInterval.SelectedIndex = 1;
            else if (check_interval == 1)
                cbVersionCheckInterval.SelectedIndex = 2;
            else if (check_interval <= 8)
                cbVersionCheckInterval.SelectedIndex = 3;
            else if (check_interval <= 15)
                cbVersionCheckInterval.SelectedIndex = 4;
            else
                cbVersionCheckInterval.SelectedIndex = 5;

            if (trayConfig.AutoUpdate)
            {
                rbInstallUpdatesAuto.Checked = true;
            }
            else
            {
                rbInstallUpdatesManual.Checked = true;
            }

            // This config object supplies the install flavour, both ports, the log settings and
            // the keyboard wedge settings that the rest of Load reads.
            CompanionServiceConfig backgroundServiceConfig = new CompanionServiceConfig();
            // Only the admin-rights-required flavour lets the "no options if not admin" box be
            // edited. Portable and SingleUser browse logs under the per-user LocalApplicationData
            // root, and the others under CommonApplicationData.
            switch (backgroundServiceConfig.InstallFlavour)
            {
                // In the AllUsersWithService case, cbTrayNotAdminNoOptions.Enabled is left
                // untouched, so that box keeps its designer state.
                case CompanionServiceConfig.EInstallFlavour.Portable:
                    rbSystemUseTray.Checked = true;
                    cbTrayNotAdminNoOptions.Enabled = false;
                    dlgBrowseLogDirectory.RootFolder = Environment.SpecialFolder.LocalApplicationData;
                    break;
                case CompanionServiceConfig.EInstallFlavour.SingleUser:
                    rbSystemUseTray.Checked = true;
                    cbTrayNotAdminNoOptions.Enabled = false;
                    dlgBrowseLogDirectory.RootFolder = Environment.SpecialFolder.LocalApplicationData;
                    break;
                case CompanionServiceConfig.EInstallFlavour.AllUsersNoService:
                    rbSystemUseTray.Checked = true;
                    cbTrayNotAdminNoOptions.Enabled = true;
                    dlgBrowseLogDirectory.RootFolder = Environment.SpecialFolder.CommonApplicationData;
                    break;
                case CompanionServiceConfig.EInstallFlavour.AllUsersWithService:
                    rbSystemUseService.Checked = true;
                    dlgBrowseLogDirectory.RootFolder = Environment.SpecialFolder.CommonApplicationData;
                    break;
            }
            eSystemRestPort.Value = backgroundServiceConfig.RestPort;
            eSystemWsPort.Value = backgroundServiceConfig.WebSocketPort;

            // Logging counts as enabled when the stored level is above zero. Setting Checked to
            // true fires cbLogEnabled_CheckedChanged, which may set level index 0, but the switch
            // below then replaces that with the stored level.
            cbLogEnabled.Checked = (backgroundServiceConfig.LogFileLevel > 0);
            eLogDirectory.Enabled = cbLogEnabled.Checked;
            btnBrowseLogDir.Enabled = cbLogEnabled.Checked;
            eLogDirectory.Text = backgroundServiceConfig.LogDirectory;
            dlgBrowseLogDirectory.SelectedPath = eLogDirectory.Text;
            // The open-folder button needs logging to be on and the directory to exist at load
            // time. The browse button and the text box only follow the logging flag.
            btnOpenLogDir.Enabled = cbLogEnabled.Checked && Directory.Exists(eLogDirectory.Text);
            cbLogLevel.Enabled = cbLogEnabled.Checked;
            // Levels 5 and 6 both show as index 4, so a stored 6 is written back as 5 on Save.
            // Other values clear the selection, and Save with logging on then turns a cleared
            // selection into level 0.
            switch (backgroundServiceConfig.LogFileLevel)
            {
                case 1:
                    cbLogLevel.SelectedIndex = 0;
                    break;
                case 2:
                    cbLogLevel.SelectedIndex = 1;
                    break;
                case 3:
                    cbLogLevel.SelectedIndex = 2;
                    break;
                case 4:
                    cbLogLevel.SelectedIndex = 3;
                    break;
                case 5:
                case 6:
                    cbLogLevel.SelectedIndex = 4;
                    break;
                default:
                    cbLogLevel.SelectedIndex = -1;
                    break;
            }

            cbLogPurge.Enabled = cbLogEnabled.Checked;
            // A purge value not in the list leaves no selection. Save has no case for index -1, so
            // it does not assign LogFilePurge in that case.
            switch (backgroundServiceConfig.LogFilePurge)
            {
                case 0:
                    cbLogPurge.SelectedIndex = 0;
                    break;
                case 1:
                    cbLogPurge.SelectedIndex = 1;
                    break;
                case 4:
                    cbLogPurge.SelectedIndex = 2;
                    break;
                case 12:
                    cbLogPurge.SelectedIndex = 3;
                    break;
                case 52:
                    cbLogPurge.SelectedIndex = 4;
                    break;
                default:
                    cbLogPurge.SelectedIndex = -1;
                    break;
            }

            cbWedgeEnabled.Checked = backgroundServiceConfig.Settings.KeyboardWedgeEnabled;
            cbWedgeReadersStartReaders.Checked = backgroundServiceConfig.Settings.KeyboardWedgeStartReaders;
            // The match ignores case and accepts both the short and the "tag" form of each field
            // name. If the value matches none of them, all three radio buttons stay unchecked, and
            // Save then leaves the reader field unassigned.
            switch (backgroundServiceConfig.Settings.KeyboardWedgeReaderField.ToLower())
            {
                case "id":
                case "tagid":
                    rbWedgeReadTagId.Checked = true;
                    break;
                case "data":
                case "tagdata":
                    rbWedgeReadTagData.Checked = true;
                    break;
                case "details":
                case "tagdetails":
                    rbWedgeReadTagDetails.Checked = true;
                    break;
            }
            // The prefix and suffix boxes are ticked only on an exact match with these strings.
            // Any other prefix or suffix shows as unticked, and Save with the wedge on replaces it
            // with an empty string.
            cbWedgeTabBefore.Checked = (backgroundServiceConfig.Settings.KeyboardWedgePrefix == "{TAB}");
            cbWedgeEnterAfter.Checked = (backgroundServiceConfig.Settings.KeyboardWedgeSuffix == "{ENTER}");

            locked = false;
            changed = false;
            UpdateFormState();
        }

        /// <summary>
        /// Shows a port's "default" link only when that port differs from the library default. It
        /// also sets Save's enabled state from changed.
        /// </summary>
        private void UpdateFormState()
        {
            lkSystemRestPortDefault.Visible = (eSystemRestPort.Value != CompanionServiceConfig.DefaultRestPort);
            lkSystemWsPortDefault.Visible = (eSystemWsPort.Value != CompanionServiceConfig.DefaultWebSocketPort);
            btnSave.Enabled = changed;
        }

        /// <summary>
        /// Builds new config objects and assigns the control values to their properties. At the end
        /// it clears changed and refreshes the form state, which disables Save until the next edit.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            CompanionServiceTrayConfig trayConfig = new CompanionServiceTrayConfig(global);
            trayConfig.DisableSplashScreen = cbTrayNoSplash.Checked;
            trayConfig.DisableExitMenu = cbTrayNoExitMenu.Checked;
            trayConfig.DisableOptionsIfNotAdmin = cbTrayNotAdminNoOptions.Checked;
            trayConfig.DisableExitConfirm = cbTrayNoExitConfirm.Checked;

            // The opposite scope's auto-start entry is removed first, so turning autorun on for
            // one scope also clears the other scope. Turning it off removes the entry in both
            // scopes.
            if (cbTrayAutorun.Checked)
            {
                AppUtils.UnregisterForAutoStart(!global);
                AppUtils.RegisterForAutoStart(global);
            }
            else
            {
                AppUtils.UnregisterForAutoStart(!global);
                AppUtils.UnregisterForAutoStart(global);
            }

            // This is the reverse of the mapping in Load. It writes the representative values -1,
            // 0, 1, 7, 14 and 28. With no selection (-1) no case matches, so VersionCheckInterval
            // is not assigned.
            switch (cbVersionCheckInterval.SelectedIndex)
            {
                case 0:
                    trayConfig.VersionCheckInterval = -1;
                    break;
                case 1:
                    trayConfig.VersionCheckInterval = 0;
                    break;
                case 2:
                    trayConfig.VersionCheckInterval = 1;
                    break;
                case 3:
                    trayConfig.VersionCheckInterval = 7;
                    break;
                case 4:
                    trayConfig.VersionCheckInterval = 14;
                    break;
                case 5:
                    trayConfig.VersionCheckInterval = 28;
                    break;
            }

            trayConfig.AutoUpdate = rbInstallUpdatesAuto.Checked;

            CompanionServiceConfig backgroundServiceConfig = new CompanionServiceConfig();
            backgroundServiceConfig.RestPort = (int)eSystemRestPort.Value;
            backgroundServiceConfig.WebSocketPort = (int)eSystemWsPort.Value;
            // The message depends on the install flavour read from the config, not on the radio
            // buttons on the System tab. Portable matches no case and shows no message.
            switch (backgroundServiceConfig.InstallFlavour)
            {
                case CompanionServiceConfig.EInstallFlavour.SingleUser:
                case CompanionServiceConfig.EInstallFlavour.AllUsersNoService:
                    MessageBox.Show(this, T._("The configuration has been saved. To apply the new settings, please log-out from your Windows session, then log-in again."), this.Text);
                    break;
                case CompanionServiceConfig.EInstallFlavour.AllUsersWithService:
                    MessageBox.Show(this, T._("The configuration has been saved. To apply the new settings, please restart the computer."), this.Text);
                    break;
            }

            // With logging off, only the level is forced to 0. The directory and purge properties
            // are not assigned in that branch.
            if (cbLogEnabled.Checked)
            {
                backgroundServiceConfig.LogDirectory = eLogDirectory.Text;
                switch (cbLogLevel.SelectedIndex)
                {
                    case 0:
                        backgroundServiceConfig.LogFileLevel = 1;
                        break;
                    case 1:
                        backgroundServiceConfig.LogFileLevel = 2;
                        break;
                    case 2:
                        backgroundServiceConfig.LogFileLevel = 3;
                        break;
                    case 3:
                        backgroundServiceConfig.LogFileLevel = 4;
                        break;
                    case 4:
                        backgroundServiceConfig.LogFileLevel = 5;
                        break;
                    default:
                        backgroundServiceConfig.LogFileLevel = 0;
                        break;
                }
                switch (cbLogPurge.SelectedIndex)
                {
                    case 0:
                        backgroundServiceConfig.LogFilePurge = 0;
                        break;
                    case 1:
                        backgroundServiceConfig.LogFilePurge = 1;
                        break;
                    case 2:
                        backgroundServiceConfig.LogFilePurge = 4;
                        break;
                    case 3:
                        backgroundServiceConfig.LogFilePurge = 12;
                        break;
                    case 4:
                        backgroundServiceConfig.LogFilePurge = 52;
                        break;
                }
            }
            else
            {
                backgroundServiceConfig.LogFileLevel = 0;
            }

            backgroundServiceConfig.Settings.KeyboardWedgeEnabled = cbWedgeEnabled.Checked;
            // Only the enabled flag is assigned when the wedge is off. The other wedge properties
            // are assigned only inside this branch.
            if (cbWedgeEnabled.Checked)
            {
                backgroundServiceConfig.Settings.KeyboardWedgeStartReaders = cbWedgeReadersStartReaders.Checked;
                if (rbWedgeReadTagId.Checked)
                    backgroundServiceConfig.Settings.KeyboardWedgeReaderField = "TagId";
                else if (rbWedgeReadTagData.Checked)
                    backgroundServiceConfig.Settings.KeyboardWedgeReaderField = "TagData";
                else if (rbWedgeReadTagDetails.Checked)
                    backgroundServiceConfig.Settings.KeyboardWedgeReaderField = "TagDetails";
                if (cbWedgeTabBefore.Checked)
                    backgroundServiceConfig.Settings.KeyboardWedgePrefix = "{TAB}";
                else
                    backgroundServiceConfig.Settings.KeyboardWedgePrefix = "";
                if (cbWedgeEnterAfter.Checked)
                    backgroundServiceConfig.Settings.KeyboardWedgeSuffix = "{ENTER}";
                else
                    backgroundServiceConfig.Settings.KeyboardWedgeSuffix = "";
            }

            changed = false;
            UpdateFormState();
        }

        /// <summary>
        /// The four service links follow the same pattern. They pause the polling timer, disable
        /// the clicked link, add --elevate when not running as admin, launch the helper through
        /// ExecDetached, and then turn the timer back on.
        /// </summary>
        private void lkServiceInstall_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            timerUpdateServiceState.Enabled = false;

            lkServiceInstall.Enabled = false;
            string serviceArgs = "--install";
            if (!admin)
            {
                // Our service executable must be running with Administrative priviledges
                // Add the --elevate command to run with UAC
                serviceArgs = String.Concat(serviceArgs, " --elevate");
            }
            CompanionServiceUtils.ExecDetached("ElnoBex.exe", serviceArgs);

            timerUpdateServiceState.Enabled = true;
        }

        private void lkServiceUninstall_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            timerUpdateServiceState.Enabled = false;

            lkServiceUninstall.Enabled = false;
            string serviceArgs = "--uninstall";
            if (!admin)
            {
                // Our service executable must be running with Administrative priviledges
                // Add the --elevate command to run with UAC
                serviceArgs = String.Concat(serviceArgs, " --elevate");
            }
            CompanionServiceUtils.ExecDetached("ElnoBex.exe", serviceArgs);

            timerUpdateServiceState.Enabled = true;
        }

        /// <summary>
        /// Unlike the other three links, start also refreshes the status right after the launch.
        /// That call re-enables the timer itself before the final line runs.
        /// </summary>
        private void lkServiceStart_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            timerUpdateServiceState.Enabled = false;

            lkServiceStart.Enabled = false;
            string serviceArgs = "--start";
            if (!admin)
            {
                // Our service executable must be running with Administrative priviledges
                // Add the --elevate command to run with UAC
                serviceArgs = String.Concat(serviceArgs, " --elevate");
            }
            CompanionServiceUtils.ExecDetached("ElnoBex.exe", serviceArgs);
            UpdateServiceState();

            timerUpdateServiceState.Enabled = true;
        }

        private void lkServiceStop_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            timerUpdateServiceState.Enabled = false;

            lkServiceStop.Enabled = false;
            string serviceArgs = "--stop";
            if (!admin)
            {
                // Our service executable must be running with Administrative priviledges
                // Add the --elevate command to run with UAC
                serviceArgs = String.Concat(serviceArgs, " --elevate");
            }
            CompanionServiceUtils.ExecDetached("ElnoBex.exe", serviceArgs);

            timerUpdateServiceState.Enabled = true;
        }

        private void timerUpdateServiceState_Tick(object sender, EventArgs e)
        {
            UpdateServiceState();
        }

        /// <summary>
        /// Setting Value fires eSystemRestPort_ValueChanged, which hides this link and marks the
        /// form as changed. This happens only when the value actually differs.
        /// </summary>
        private void lkSystemRestPortDefault_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            eSystemRestPort.Value = CompanionServiceConfig.DefaultRestPort;
        }

        private void lkSystemWsPortDefault_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            eSystemWsPort.Value = CompanionServiceConfig.DefaultWebSocketPort;
        }

        private void eSystemRestPort_ValueChanged(object sender, EventArgs e)
        {
            lkSystemRestPortDefault.Visible = (eSystemRestPort.Value != CompanionServiceConfig.DefaultRestPort);
            ContentChanged();
        }

        private void eSystemWsPort_ValueChanged(object sender, EventArgs e)
        {
            lkSystemWsPortDefault.Visible = (eSystemWsPort.Value != CompanionServiceConfig.DefaultWebSocketPort);
            ContentChanged();
        }

        private void cbTrayAutorun_CheckedChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        private void cbTrayNoSplash_CheckedChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        private void cbTrayNoExitMenu_CheckedChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        private void cbTrayNoExitConfirm_CheckedChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        private void cbTrayNotAdminNoOptions_CheckedChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        /// <summary>
        /// Index 0, which Load picks for a negative stored interval, and an empty selection both
        /// disable the two update-mode radio buttons. Their Checked state stays as it was and is
        /// still saved.
        /// </summary>
        private void cbVersionCheckInterval_SelectedIndexChanged(object sender, EventArgs e)
        {
            ContentChanged();
            if (cbVersionCheckInterval.SelectedIndex <= 0)
            {
                rbInstallUpdatesAuto.Enabled = false;
                rbInstallUpdatesManual.Enabled = false;
            }
            else
            {
                rbInstallUpdatesAuto.Enabled = true;
                rbInstallUpdatesManual.Enabled = true;
            }
        }

        private void rbInstallUpdatesManual_CheckedChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        private void rbInstallUpdatesAuto_CheckedChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        /// <summary>
        /// Clearing the static reference lets the next DoShowDetached call create a fresh window
        /// instead of bringing a closed one to the front.
        /// </summary>
        private void CompanionServiceOptionsForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            instance = null;
        }

        /// <summary>
        /// When logging is turned on with no level selected, the first level (index 0, stored as 1)
        /// is chosen. This ensures Save does not write level 0 while the box is ticked.
        /// </summary>
        private void cbLogEnabled_CheckedChanged(object sender, EventArgs e)
        {
            eLogDirectory.Enabled = cbLogEnabled.Checked;
            btnBrowseLogDir.Enabled = cbLogEnabled.Checked;
            btnOpenLogDir.Enabled = cbLogEnabled.Checked && Directory.Exists(eLogDirectory.Text);
            cbLogLevel.Enabled = cbLogEnabled.Checked;
            if (cbLogEnabled.Checked && cbLogLevel.SelectedIndex < 0)
                cbLogLevel.SelectedIndex = 0;
            cbLogPurge.Enabled = cbLogEnabled.Checked;
            ContentChanged();
        }

        private void btnBrowseLogDir_Click(object sender, EventArgs e)
        {
            // The path is marked changed only when the dialog returns OK with a different folder.
            // The open button is re-checked in every case, whether or not logging is enabled.
            if ((dlgBrowseLogDirectory.ShowDialog() == DialogResult.OK) && (eLogDirectory.Text != dlgBrowseLogDirectory.SelectedPath))
            {
                eLogDirectory.Text = dlgBrowseLogDirectory.SelectedPath;
                ContentChanged();
            }
            btnOpenLogDir.Enabled = Directory.Exists(eLogDirectory.Text);
        }

        private void btnOpenLogDir_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start(eLogDirectory.Text);
        }

        private void cbLogLevel_SelectedIndexChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        private void cbLogPurge_SelectedIndexChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        /// <summary>
        /// Nothing is shown if updater.Check returns false. A positive version delta is treated as
        /// a newer online version, and the user is asked before installing it.
        /// </summary>
        private void btnCheckNow_Click(object sender, EventArgs e)
        {
            CompanionServiceUpdater updater = new CompanionServiceUpdater();
            string version_cur = CompanionService.Library.ModuleInfo.FullVersion;
            Logger.Trace("Updater: current version={0}", version_cur);
            if (updater.Check(out string version_online, out string link_url))
            {
                bool do_update = false;
                AppInfo.VersionDelta version_delta = AppInfo.CompareVersions(version_cur, version_online);
                Logger.Trace("Updater: version delta={0}", version_delta);
                if (version_delta == AppInfo.VersionDelta.Equal)
                {
                    Logger.Info("Updater: we are up to date");
                    MessageBox.Show(T._("You are already running the latest version of the application."), AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else if (version_delta > AppInfo.VersionDelta.Equal)
                {
                    Logger.Info("Updater: running version is equal to online version");
                    if (MessageBox.Show(
                        T._("A new version of the application is available. Do you want to install it now?") + "\n" + "\n" +
                        T._("Current version: {0}", version_cur) + "\n" +
                        T._("Available version: {0}", version_online),
                        AppInfo.Name,
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information) == DialogResult.Yes)
                    {
                        do_update = true;
                    }
                }
                else
                {
                    Logger.Info("Updater: running version is newer that online version!");
                    MessageBox.Show(
                        T._("Congratulations my friend, you are running a future version of the application!") + "\n" + "\n" +
                        T._("This version: {0}", version_cur) + "\n" +
                        T._("Online version: {0}", version_online),
                        AppInfo.Name,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                if (do_update)
                {
                    Logger.Info("Updater: updating the application");
                    // If the check returned no download link, a URL is requested for the online
                    // version. If the updater starts successfully, the whole application exits.
                    if (String.IsNullOrEmpty(link_url))
                        link_url = updater.GetDownloadUrl(version_online);
                    if (updater.Start(link_url, null))
                    {
                        Application.Exit();
                    }
                    else
                    {
                        Logger.Error("Failed to update the application");
                        MessageBox.Show(T._("A new version of the application is available, but the automatic installation has failed. Please download and install the new version manually."), AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// The wedge options are enabled or disabled together with the master box. Load only sets
        /// Checked, so this handler runs at load time only when that value actually changes.
        /// </summary>
        private void cbWedgeEnabled_CheckedChanged(object sender, EventArgs e)
        {
            cbWedgeReadersStartReaders.Enabled = cbWedgeEnabled.Checked;
            cbWedgeTabBefore.Enabled = cbWedgeEnabled.Checked;
            cbWedgeEnterAfter.Enabled = cbWedgeEnabled.Checked;
            rbWedgeReadTagId.Enabled = cbWedgeEnabled.Checked;
            rbWedgeReadTagData.Enabled = cbWedgeEnabled.Checked;
            rbWedgeReadTagDetails.Enabled = cbWedgeEnabled.Checked;
            ContentChanged();
        }

        private void cbWedgeStartReaders_CheckedChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        private void rbWedgeReadTagId_CheckedChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        private void rbWedgeReadTagData_CheckedChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        private void rbWedgeReadTagDetails_CheckedChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        private void cbWedgeTabBefore_CheckedChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        private void cbWedgeEnterAfter_CheckedChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }
    }
}
