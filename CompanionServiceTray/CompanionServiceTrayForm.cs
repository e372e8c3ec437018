/*
 * Runs the Companion service as a notification-area application. The constructor reads the service
 * and tray configuration and shapes the context menu to the install flavour, admin rights and
 * command-line switches. A one-shot hide timer then hides the form and, for flavours that host the
 * service in-process, creates and starts the service core. Shutdown goes through one
 * EventWaitHandle: Exit, the autokill timer and StopRequest all set it, and a background thread
 * waiting on it stops the core before marshalling Close onto the UI thread. As
 * ICompanionServiceBase, the form also receives notification, stop, reset and event-message
 * callbacks from the core, and can type tag data into the focused window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using SpringCard.LibCs;
using SpringCard.LibCs.Windows.Forms;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

using CompanionService;
using CompanionService.Config;
using CompanionService.Status;

namespace CompanionServiceTray
{
    public partial class CompanionServiceTrayForm : Form, ICompanionServiceBase
    {
        /// <summary>
        /// Stays null in the AllUsersWithService flavour, when the configuration is invalid, or after a
        /// failed start.
        /// </summary>
        CompanionServiceCore serviceCore;
        /// <summary>
        /// Service-wide settings (flavour, directories, logging, keyboard wedge), read once in the
        /// constructor and then used by the menu handlers and by the core.
        /// </summary>
        CompanionServiceConfig serviceConfig;
        /// <summary>
        /// Tray-only switches, built with the constructor's global flag.
        /// </summary>
        CompanionServiceTrayConfig trayConfig;

        /// <summary>
        /// Full path of the desktop application, built from the configured application directory;
        /// whether that file exists decides if Open App is enabled and shown in bold.
        /// </summary>
        readonly string applicationFileName;
        /// <summary>
        /// When false, the service start, service stop and global options actions append "
        /// --elevate" to their helper arguments, and those items keep their lock image.
        /// </summary>
        readonly private bool admin;
        readonly private bool global;
        /// <summary>
        /// Stays false unless neither the command line nor the tray configuration disables the
        /// splash; the Load handler reads it.
        /// </summary>
        readonly private bool show_splash;
        /// <summary>
        /// Shared shutdown signal, set from the UI thread by Exit and autokill and from a pool
        /// thread by StopLater. After it fires, the monitor thread closes it and sets this field to
        /// null, so code that sets it copies the field to a local and checks for null first.
        /// </summary>
        private EventWaitHandle stopEvent;
        /// <summary>
        /// Created in the constructor but started only at the end of the Load handler, after
        /// logging is open.
        /// </summary>
        private Thread stopThread;

        /// <summary>
        /// Balloon duration in seconds, used by NotifyUser when the caller passes a timeout of 0.
        /// </summary>
        public int DefaultNotificationTime = 5;
        public const String DefaultNotificationTitle = "SpringCard Companion";

        private readonly Logger logger;

        /// <summary>
        /// autokill is a delay in seconds; any positive value arms timerKill, so 30 gives a 30000
        /// ms interval, after which the stop event is set.
        /// </summary>
        public CompanionServiceTrayForm(bool admin, bool global, EventWaitHandle stopEvent, int autokill)
        {
            // Created before anything else so that every later step of construction can log.
            logger = new Logger(this);
            InitializeComponent();
            lbLibraryVersion.Text = CompanionService.Library.ModuleInfo.LongVersion;

            this.admin = admin;
            this.global = global;
            this.stopEvent = stopEvent;

            stopThread = new Thread(StopEventMonitor);
            stopThread.IsBackground = true;
            stopThread.Name = "CompanionServiceTray.StopEventMonitor";

            // The form and the tray icon both use the icon embedded in the running executable.
            this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            notifyIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);

            /* Load configuration file */
            logger.debug("Loading configuration...");
            // Both configuration objects are loaded before any menu adjustment, because the
            // flavour and tray switches below depend on them.
            serviceConfig = new CompanionServiceConfig();
            trayConfig = new CompanionServiceTrayConfig(global);

            /* Locate the application */
            applicationFileName = serviceConfig.ApplicationDirectory + Path.DirectorySeparatorChar + "SpringCard Companion.exe";

            /* Adapt to Admin/User */
            
            if (admin)
            {
                logger.debug("Running as admin: yes");
                // An admin needs no elevation, so the lock images are removed from the items that
                // would otherwise ask for it.
                miGlobalOptions.Image = null;
                miServiceStart.Image = null;
                miServiceStop.Image = null;
            }
            else
            {
                logger.debug("Running as admin: no");
            }
            
            /* Adapt to Flavour */
            
            logger.debug("Installation flavour: {0}", serviceConfig.InstallFlavour);
            // Portable shows neither options entry, SingleUser shows only per-user Options, and
            // the two AllUsers flavours show only Global Options, which is hidden from non-admins
            // when DisableOptionsIfNotAdmin is set. Any other flavour value leaves the designer
            // defaults.
            switch (serviceConfig.InstallFlavour)
            {
                case CompanionServiceConfig.EInstallFlavour.Portable:
                    {
                        this.miOptions.Visible = false;
                        this.miGlobalOptions.Visible = false;
                        break;
                    }

                case CompanionServiceConfig.EInstallFlavour.SingleUser:
                    {
                        this.miOptions.Visible = true;
                        this.miGlobalOptions.Visible = false;
                        break;
                    }

                case CompanionServiceConfig.EInstallFlavour.AllUsersNoService:
                case CompanionServiceConfig.EInstallFlavour.AllUsersWithService:
                    {
                        this.miOptions.Visible = false;
                        if (trayConfig.DisableOptionsIfNotAdmin)
                            this.miGlobalOptions.Visible = admin;
                        else
                            this.miGlobalOptions.Visible = true;
                        break;
                    }
            }

            /* Adapt to configuration */

            this.miSeparatorOptions.Visible = this.miOptions.Visible || this.miGlobalOptions.Visible || this.miServiceStart.Visible || this.miServiceStop.Visible;

            // Open App is enabled only when the executable exists. Whichever of Open App or Open
            // Web is chosen is made bold to mark it as the double-click action, matching
            // notifyIcon_DoubleClick.
            this.miOpenApp.Enabled = File.Exists(applicationFileName);
            if (this.miOpenApp.Enabled)
                this.miOpenApp.Font = new Font(this.miOpenApp.Font, this.miOpenApp.Font.Style | FontStyle.Bold);
            else if (this.miOpenWeb.Enabled)
                this.miOpenWeb.Font = new Font(this.miOpenWeb.Font, this.miOpenWeb.Font.Style | FontStyle.Bold);
         
            // The log directory entry is shown only when file logging is on, that is, when the
            // level is above zero.
            if (serviceConfig.LogFileLevel > 0)
            {
                this.miOpenLogDirectory.Visible = true;
                
                // A failure to create the directory is swallowed; the Exists check that follows
                // then leaves the entry visible but disabled.
                try
                {
                    Directory.CreateDirectory(serviceConfig.LogDirectory);
                }
                catch (Exception)
                { }
                
                this.miOpenLogDirectory.Enabled = Directory.Exists(serviceConfig.LogDirectory);
            }
            else
            {
                this.miOpenLogDirectory.Visible = false;
            }

            /* Interface features from configuration */

            if (Program.no_exit_menu)
            {
                // The command-line switch is checked first; either it or the tray setting is
                // enough to grey out Exit.
                logger.debug("Exit disabled by command line");
                this.miClose.Enabled = false;
            }
            else if (trayConfig.DisableExitMenu)
            {
                logger.debug("Exit disabled by configuration");
                this.miClose.Enabled = false;
            }
            else
            {
                this.miClose.Enabled = true;
            }

            // The splash follows the same order as Exit: command line first, then configuration.
            if (Program.no_splash)
            {
                logger.debug("Splash screen disabled by command line");
            }
            else if (trayConfig.DisableSplashScreen)
            {
                logger.debug("Splash screen disabled by configuration");
            }
            else
            {
                this.show_splash = true;
            }



            /* Autokill */
            if (autokill > 0)
            {
                // Converts seconds to the timer's milliseconds.
                this.timerKill.Interval = 1000 * autokill;
                this.timerKill.Enabled = true;
            }
        }

        /// <summary>
        /// Body of stopThread. It blocks until any caller sets the stop event, releases the handle,
        /// then stops and disposes the core if one exists. It uses Invoke because Close must run on
        /// the UI thread that owns the form; the FormClosing that follows then finds serviceCore
        /// already null.
        /// </summary>
        private void StopEventMonitor()
        {
            logger.debug("Background thread is now waiting for stop event...");
            stopEvent.WaitOne();
            logger.debug("Stop event catched!");

            // The field is cleared right after Close, so StopLater and timerKill_Tick, which test
            // their copy of it for null, do not signal a closed handle.
            stopEvent.Close();
            stopEvent = null;

            if (serviceCore != null)
            {
                logger.trace("Stopping the service");
                serviceCore.Stop();
                serviceCore.Dispose();
                serviceCore = null;
            }

            logger.trace("Closing the application");
            this.Invoke(new System.Action(() => Close()));
        }

        #region ICompanionServiceBase

        /// <summary>
        /// Mode name this host reports to the core.
        /// </summary>
        public string GetMode()
        {
            return "tray";
        }

        public string GetUniqueId()
        {
            return serviceCore.UniqueId;
        }

        /// <summary>
        /// Waits time_ms, then signals the stop event if it still exists, so the caller that asked
        /// for the stop is not blocked.
        /// </summary>
        private async void StopLater(int time_ms)
        {
            await Task.Delay(time_ms);
            EventWaitHandle stop = stopEvent;
            if (stop != null)
                stop.Set();
        }

        /// <summary>
        /// Acts only when a core runs in this process. The delayed stop is started on the thread
        /// pool and not awaited, so the call returns at once and shutdown begins about 1000 ms
        /// later.
        /// </summary>
        public void StopRequest()
        {
            if (serviceCore != null)
            {
                logger.info("Stop requested");
                Task.Run(() => StopLater(1000)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Follows the same pattern as StopRequest, but the delayed action is the core's ResetLater
        /// and the tray keeps running.
        /// </summary>
        public void ResetRequest()
        {
            if (serviceCore != null)
            {
                Logger.Info("Reset requested");
                Task.Run(() => serviceCore.ResetLater(1000)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// timeout is in seconds: -1 shows a modal message box, 0 uses DefaultNotificationTime, and
        /// any other value is the balloon duration, so 3 gives 3000 ms. icon is matched
        /// case-insensitively against info, warning and error; any other value gives no icon.
        /// </summary>
        public void NotifyUser(int timeout, string title, string text, string icon)
        {
            logger.trace("User notification (title={0}, text={1}, icon={2}, timeout={3})", title, text, icon, timeout);

            // A null or empty title falls back to the product title.
            if (String.IsNullOrEmpty(title))
                title = DefaultNotificationTitle;

            if (timeout == -1)
            {
                MessageBoxIcon mbicon;
                switch (icon.ToLower())
                {
                    case "info":
                        mbicon = MessageBoxIcon.Information;
                        break;
                    case "warning":
                        mbicon = MessageBoxIcon.Warning;
                        break;
                    case "error":
                        mbicon = MessageBoxIcon.Error;
                        break;
                    default:
                        mbicon = MessageBoxIcon.None;
                        break;
                }
                // ServiceNotification makes Windows show the box on the active desktop without an
                // owner window; the call blocks until OK is pressed.
                MessageBox.Show(text, title, MessageBoxButtons.OK, mbicon, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification, false);
            }
            else
            {
                ToolTipIcon tticon;
                switch (icon.ToLower())
                {
                    case "info":
                        tticon = ToolTipIcon.Info;
                        break;
                    case "warning":
                        tticon = ToolTipIcon.Warning;
                        break;
                    case "error":
                        tticon = ToolTipIcon.Error;
                        break;
                    default:
                        tticon = ToolTipIcon.None;
                        break;
                }
                if (timeout == 0)
                    timeout = DefaultNotificationTime;
                // ShowBalloonTip expects milliseconds, hence the factor of 1000.
                notifyIcon.ShowBalloonTip(timeout * 1000, title, text, tticon);
            }
        }

        #endregion


        #region contextMenuStrip

        /// <summary>
        /// Without a splash, the form is moved off-screen and the hide timer is cut from 2000 ms to
        /// 10 ms, so startup goes ahead almost at once and the form never shows. Logging is opened
        /// here, before the monitor thread starts.
        /// </summary>
        private void CompanionServiceTrayForm_Load(object sender, EventArgs e)
        {
            if (!show_splash)
            {
                this.Top = -10 - this.Height;
                this.Left = -10 - this.Width;
                this.timerHide.Interval = 10;
            }

            if (serviceConfig.LogFileLevel > 0)
            {
                Logger.OpenLogFile(Logger.IntToLevel(serviceConfig.LogFileLevel), Path.Combine(serviceConfig.LogDirectory, serviceConfig.LogFileName), serviceConfig.LogFileDate, serviceConfig.LogFilePurge);
            }

            if (serviceConfig.SysLogLevel > 0 && !String.IsNullOrEmpty(serviceConfig.SysLogServer))
            {
                // 514 is the standard syslog port.
                Logger.OpenSysLog(Logger.IntToLevel(serviceConfig.SysLogLevel), serviceConfig.SysLogServer, 514, false);
            }

            // Started last, so the stop event is watched only once the form has loaded.
            stopThread.Start();
        }

        /// <summary>
        /// Handles closes that do not go through StopEventMonitor; when the monitor has already
        /// stopped the core, serviceCore is null and this does nothing.
        /// </summary>
        private void CompanionServiceTrayForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (serviceCore != null)
            {
                serviceCore.Stop();
                serviceCore.Dispose();
                serviceCore = null;
            }
        }

        /// <summary>
        /// One-shot: disables itself, hides the form, then creates and starts the core. It fires
        /// after 2 s with the splash and after 10 ms without it.
        /// </summary>
        private void timerHide_Tick(object sender, EventArgs e)
        {
            timerHide.Enabled = false;
            Hide();

            /* Start the Companion Service */

            String s;

            s = CompanionServiceUtils.ExecToString("ElnoBex.exe", "--status");
            CompanionServiceBackgroundStatus status = JsonConvert.DeserializeObject<CompanionServiceBackgroundStatus>(s);

            // An invalid configuration shows an error and leaves serviceCore null, so nothing is
            // started.
            if (!serviceConfig.IsValid())
            {
                logger.error("SpringCard Companion Service is not correctly installed");
                MessageBox.Show(this, SpringCard.LibCs.T._("The configuration of the SpringCard Companion Service is invalid. Please use the Option screen to correct the errors, or run the setup again."), DefaultNotificationTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                // Tray flavours host the core inside this process. AllUsersWithService leaves
                // serviceCore null and relies on the background service, so stop, reset and
                // FormClosing do nothing for it.
                switch (serviceConfig.InstallFlavour)
                {
                    case CompanionServiceConfig.EInstallFlavour.Portable:
                    case CompanionServiceConfig.EInstallFlavour.SingleUser:
                    case CompanionServiceConfig.EInstallFlavour.AllUsersNoService:
                        {
                            logger.info("Launching SpringCard Companion Service as tray icon");
                            logger.debug("Creating the service core object");
                            serviceCore = new CompanionServiceCore(false, serviceConfig);
                            break;
                        }

                    case CompanionServiceConfig.EInstallFlavour.AllUsersWithService:
                        {
                            logger.info("SpringCard Companion Service shall be running as a background service");
                            break;
                        }

                    default:
                        {
                            logger.error("SpringCard Companion Service is not correctly installed");
                            break;
                        }
                }
            }

            if (serviceCore != null)
            {
                logger.debug("Starting the service core object");
                // Start receives this form as its ICompanionServiceBase callback. On failure the
                // reference is cleared, so later stop, reset and closing paths treat the core as
                // absent.
                if (!serviceCore.Start(this))
                {
                    MessageBox.Show(this, SpringCard.LibCs.T._("The Companion tray has been unable to start the Companion Service. Please use the Configuration screen to correct the errors."), DefaultNotificationTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    serviceCore = null;
                    return;
                }
                logger.debug("The service core object is running");
            }
        }
        
        private void miStatus_Click(object sender, EventArgs e)
        {
            CompanionServiceStatusForm.DoShowDetached();
        }

        private void miAbout_Click(object sender, EventArgs e)
        {
            SpringCard.LibCs.Windows.Forms.AboutForm.DoShowDetached();
        }

        /// <summary>
        /// Returns at once when the tray configuration disables Exit. Confirmation is skipped when
        /// either the command line or the configuration says so. Otherwise a Yes/No box with No as
        /// default is shown, with a stronger warning when a core runs in this process. Exit only
        /// sets the stop event; the monitor thread does the shutdown.
        /// </summary>
        private void miClose_Click(object sender, EventArgs e)
        {
            if (trayConfig.DisableExitMenu)
                return;
            
            bool must_exit = false;

            if (Program.no_exit_confirm)
            {
                must_exit = true;
            }
            else if (trayConfig.DisableExitConfirm)
            {
                must_exit = true;
            }
            
            if (!must_exit)
            {
                DialogResult res;

                if (serviceCore != null)
                {
                    res = MessageBox.Show(this, SpringCard.LibCs.T._("Exiting SpringCard Companion Service tray with prevent all the applications to access the SpringCard devices and PC/SC readers through the Companion Service. Are you sure you want to exit?"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                }
                else
                {
                    res = MessageBox.Show(this, SpringCard.LibCs.T._("Are you sure you want to exit SpringCard Companion Service tray?"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                }

                if (res == DialogResult.Yes)
                    must_exit = true;
            }

            if (must_exit)
            {
                this.stopEvent.Set();
            }
        }

        #endregion

        /// <summary>
        /// Service state is read again each time the menu opens. Start appears only for an
        /// installed, stopped service and Stop only for an installed, running one; when no service
        /// is installed, both stay hidden.
        /// </summary>
        private void contextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            CompanionServiceBackgroundStatus status = CompanionServiceBackgroundStatus.ReadCurrent();

            this.miServiceStart.Visible = status.Installed && !status.Running;
            this.miServiceStop.Visible = status.Installed && status.Running;
        }

        /// <summary>
        /// Runs ElnoBex.exe detached with --start; a non-admin user gets "--start --elevate".
        /// </summary>
        private void miServiceStart_Click(object sender, EventArgs e)
        {
            string p;

            p = "--start";
            if (!admin)
                p += " --elevate";

            CompanionServiceUtils.ExecDetached("ElnoBex.exe", p);
        }

        /// <summary>
        /// Mirrors the start handler, using --stop.
        /// </summary>
        private void miServiceStop_Click(object sender, EventArgs e)
        {
            string p;

            p = "--stop";
            if (!admin)
                p += " --elevate";

            CompanionServiceUtils.ExecDetached("ElnoBex.exe", p);
        }

        /// <summary>
        /// Passes the fixed site address to Process.Start, which opens it with the default handler.
        /// </summary>
        private void miWebSite_Click(object sender, EventArgs e)
        {
            String url = @"https://www.companion-vendor.example";
            logger.trace("Launching " + url);
            Process.Start(url);
        }

        /// <summary>
        /// Starts the executable whose existence enabled this item in the constructor.
        /// </summary>
        private void miOpenApp_Click(object sender, EventArgs e)
        {
            logger.trace("Launching " + applicationFileName);
            Process.Start(applicationFileName);
        }

        /// <summary>
        /// The address comes from the configuration's ParameterizedServerUrl.
        /// </summary>
        private void miOpenWeb_Click(object sender, EventArgs e)
        {
            String url = serviceConfig.ParameterizedServerUrl;
            logger.trace("Launching " + url);
            Process.Start(url);
        }

        private void miOptions_Click(object sender, EventArgs e)
        {
            CompanionServiceOptionsForm.DoShowDetached(admin, global);
        }

        /// <summary>
        /// Global options are edited by the separate BelmeRo.exe with --options-global, with
        /// --elevate added for non-admins.
        /// </summary>
        private void miGlobalOptions_Click(object sender, EventArgs e)
        {
            string p;

            p = "--options-global";
            if (!admin)
                p += " --elevate";

            CompanionServiceUtils.ExecDetached("BelmeRo.exe", p);
        }

        /// <summary>
        /// Runs the same action that was made bold in the constructor: the application if it
        /// exists, otherwise the web page if that item is enabled.
        /// </summary>
        private void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
            if (miOpenApp.Enabled)
                miOpenApp_Click(sender, e);
            else if (miOpenWeb.Enabled)
                miOpenWeb_Click(sender, e);
        }

        /// <summary>
        /// Opens the configured log folder through the shell.
        /// </summary>
        private void miOpenLogDirectory_Click(object sender, EventArgs e)
        {
            Process.Start(serviceConfig.LogDirectory);
        }

        /// <summary>
        /// One-shot: disables itself, then signals stop the way Exit does, but with no
        /// confirmation.
        /// </summary>
        private void timerKill_Tick(object sender, EventArgs e)
        {
            this.timerKill.Enabled = false;
            EventWaitHandle stop = stopEvent;
            if (stop != null)
                stop.Set();
        }

        /// <summary>
        /// Wraps each SendKeys special character in braces so the text is typed literally; "A+B(1)"
        /// becomes "A{+}B{(}1{)}". All other characters are copied unchanged.
        /// </summary>
        private static string EscapeSendKeys(string text)
        {
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if ("+^%~(){}[]".IndexOf(c) >= 0)
                    sb.Append('{').Append(c).Append('}');
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Types keys into the window that has focus and waits until they are processed; errors are
        /// logged, not rethrown.
        /// </summary>
        private void KeyboardWedge(string keys)
        {
            try
            {
                SendKeys.SendWait(keys);
            }
            catch (Exception e)
            {
                logger.error("Keyboard wedge failed ({0})", e.Message);
            }
        }

        /// <summary>
        /// Receives each event message as JSON and acts only on Reader.TagRead, and only when
        /// keyboard wedge is enabled. A parse failure or a missing "event" key throws inside the
        /// try and is logged.
        /// </summary>
        public void BroadcastEventMessage(String json_message)
        {
            try
            {
                JObject jmessage = JObject.Parse(json_message);

                String event_name = jmessage["event"].ToString();

                // Si keyboard wedge + Reader.TagRead
                if (event_name == "Reader.TagRead")
                {
                    if (serviceConfig.Settings.KeyboardWedgeEnabled)
                    {
                        // All four params are read before any is used, so a message missing any
                        // one of them ends in the catch.
                        String d_isremove = jmessage["params"]["IsRemove"].ToString();
                        String d_tagid = jmessage["params"]["TagId"].ToString();
                        String d_tagdata = jmessage["params"]["TagData"].ToString();
                        String d_tagdetails = jmessage["params"]["TagDetails"].ToString();

                        // Removal events are ignored; a missing or empty IsRemove counts as an
                        // arrival.
                        bool is_remove = false;
                        if (!String.IsNullOrEmpty(d_isremove))
                            is_remove = StrUtils.ReadBoolean(d_isremove);

                        if (!is_remove)
                        {
                            String field = null;

                            logger.trace("Tag read");
                            if (!String.IsNullOrEmpty(d_tagid))
                                logger.trace("\tId={0}", d_tagid);
                            if (!String.IsNullOrEmpty(d_tagdata))
                                logger.trace("\tData={0}", d_tagdata);
                            if (!String.IsNullOrEmpty(d_tagdetails))
                                logger.trace("\tDetails={0}", d_tagdetails);

                            // The configured field name is matched case-insensitively, in short or
                            // Tag-prefixed form; an unknown name leaves field null, so nothing is
                            // typed.
                            switch (serviceConfig.Settings.KeyboardWedgeReaderField.ToLower())
                            {
                                case "id":
                                case "tagid":
                                    field = d_tagid;
                                    break;

                                case "data":
                                case "tagdata":
                                    field = d_tagdata;
                                    break;

                                case "details":
                                case "tagdetails":
                                    field = d_tagdetails;
                                    break;
                            }

                            if (!String.IsNullOrEmpty(field))
                            {
                                // Only the tag value is escaped; the prefix and suffix reach
                                // SendKeys as configured, so they can hold key codes such as
                                // {ENTER}.
                                KeyboardWedge(serviceConfig.Settings.KeyboardWedgePrefix + EscapeSendKeys(field) + serviceConfig.Settings.KeyboardWedgeSuffix);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.error("Internal message is invalid ({0})", e.Message);
            }
        }
    }
}
