/*
 * Each test resets the simulated machine with UiHost.Reset, giving config lines where it needs a
 * starting state, then opens the form, drives its controls and reads the stored settings back
 * through fresh config objects. The Save helper keeps one order in every test: Save must be
 * enabled, the restart notice must appear exactly once, and Save ends disabled. The tests share
 * the machine-wide config, so xUnit's "Service" collection runs them one after another rather than
 * in parallel.
 */
using System;
using System.IO;
using System.Windows.Forms;
using CompanionService.Config;
using CompanionServiceTray;
using SpringCard.LibCs.Windows;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The tray's options form (007), as BelmeRo.exe --options-global opens it for root beside the service: controls set,
	/// Save clicked, the machine-wide config read back.
	/// </summary>
	[Collection("Service")]
	public class OptionsFormTests
	{
		/// <summary>
		/// Both constructor flags are passed as true. Pumping for 300 before returning gives the
		/// form's load work time to fill the controls before a test reads them.
		/// </summary>
		private static CompanionServiceOptionsForm Open()
		{
			CompanionServiceOptionsForm form = new CompanionServiceOptionsForm(true, true);
			form.Show();
			UiHost.Pump(300);
			return form;
		}

		private static T C<T>(CompanionServiceOptionsForm form, string name)
		{
			return UiHost.Get<T>(form, name);
		}

		/// <summary>
		/// Saving only works on a changed form. The enabled assert fails if the test changed
		/// nothing, and Assert.Single fails on zero or several message boxes.
		/// </summary>
		private static void Save(CompanionServiceOptionsForm form)
		{
			Assert.True(C<Button>(form, "btnSave").Enabled);
			using (UiHost.MessageBoxes boxes = new UiHost.MessageBoxes(DialogResult.OK))
			{
				C<Button>(form, "btnSave").PerformClick();
				Assert.Contains("To apply the new settings, please restart the computer.", Assert.Single(boxes.Texts));
			}
			// Save goes back to disabled after it succeeds, so a second Save on the same form
			// first needs another change, as the autorun test does.
			Assert.False(C<Button>(form, "btnSave").Enabled);
			form.Close();
		}

		[Fact]
		public void OpensWithTheCurrentSettings()
		{
			// In this test and the log test, the log level's combo index is the stored level minus
			// one: 2 shows index 1, and index 4 is saved as 5. The interval 7 shows index 3, and
			// index 4 is saved as 14.
			UiHost.Reset("TrayDisableSplashScreen=1", "HttpRestApiListenPort=4000", "LogFileLevel=2", "KeyboardWedgeReaderField=TagData", "VersionCheckInterval=7");
			CompanionServiceOptionsForm form = Open();
			Assert.True(C<CheckBox>(form, "cbTrayNoSplash").Checked);
			Assert.False(C<CheckBox>(form, "cbTrayNoExitConfirm").Checked);
			Assert.Equal(3, C<ComboBox>(form, "cbVersionCheckInterval").SelectedIndex);
			Assert.True(C<RadioButton>(form, "rbSystemUseService").Checked);
			Assert.Equal(4000, C<NumericUpDown>(form, "eSystemRestPort").Value);
			Assert.Equal(1, C<ComboBox>(form, "cbLogLevel").SelectedIndex);
			Assert.True(C<RadioButton>(form, "rbWedgeReadTagData").Checked);
			Assert.Equal("Running with Administrative priviledges", C<ToolStripStatusLabel>(form, "lbUserPriviledges").Text);
			Assert.False(C<Button>(form, "btnSave").Enabled);
			form.Close();
		}

		[Fact]
		public void TrayTabIsSavedAndCheckNowAsksTheUpdateServer()
		{
			UiHost.Reset();
			CompanionServiceOptionsForm form = Open();
			C<CheckBox>(form, "cbTrayAutorun").Checked = true;
			C<CheckBox>(form, "cbTrayNoSplash").Checked = true;
			C<CheckBox>(form, "cbTrayNoExitMenu").Checked = true;
			C<CheckBox>(form, "cbTrayNoExitConfirm").Checked = true;
			C<ComboBox>(form, "cbVersionCheckInterval").SelectedIndex = 4;
			C<RadioButton>(form, "rbInstallUpdatesAuto").Checked = true;
			Save(form);

			// The config is built anew after Save, so these asserts check what was written, not
			// what the form holds.
			CompanionServiceTrayConfig config = new CompanionServiceTrayConfig(true);
			Assert.True(config.DisableSplashScreen && config.DisableExitMenu && config.DisableExitConfirm && config.AutoUpdate);
			Assert.Equal(14, config.VersionCheckInterval);
			// The autorun box is checked against the auto-start registration, not against the tray
			// config.
			Assert.True(AppUtils.IsRegisteredForAutoStart(true));

			form = Open();
			Assert.True(C<CheckBox>(form, "cbTrayAutorun").Checked && C<CheckBox>(form, "cbTrayNoExitMenu").Checked && C<RadioButton>(form, "rbInstallUpdatesAuto").Checked);
			Assert.Equal(4, C<ComboBox>(form, "cbVersionCheckInterval").SelectedIndex);

			using (ProgramRunner runner = new ProgramRunner())
			{
				// The server advertises this build's own version, so the check must answer
				// "already running the latest". Any existing file serves as the installer, and
				// port 3989 keeps clear of the server's default.
				RunningProgram server = runner.Start("UpdateServer", "--port 3989 --version " + CompanionService.Library.ModuleInfo.FullVersion + " --file \"" + Path.Combine(ProgramRunner.RepoRoot, "bin", "UpdateServer.exe") + "\"");
				// The server prints this line only after its listener has started, so the click
				// cannot reach a port that is not yet listening. Output becomes the failure
				// message.
				Assert.True(server.WaitFor("Serving version"), server.Output);
				Environment.SetEnvironmentVariable("COMPANION_UPDATE_URL", "http://127.0.0.1:3989");
				using (UiHost.MessageBoxes boxes = new UiHost.MessageBoxes(DialogResult.OK))
				{
					C<Button>(form, "btnCheckNow").PerformClick();
					Assert.Contains("You are already running the latest version of the application.", Assert.Single(boxes.Texts));
				}
				// The variable is cleared before the server stops, so nothing later in this
				// process reaches a dead address.
				Environment.SetEnvironmentVariable("COMPANION_UPDATE_URL", null);
				// Closing standard input ends the server's read loop. After it exits, its log must
				// show the form asked for /latest.
				server.Close();
				server.WaitExit();
				Assert.Contains("GET /latest", server.Output);
			}
			// Unchecking autorun is the change that re-enables Save, and saving it must remove the
			// auto-start registration.
			C<CheckBox>(form, "cbTrayAutorun").Checked = false;
			Save(form);
			Assert.False(AppUtils.IsRegisteredForAutoStart(true));
		}

		[Fact]
		public void SystemTabPortsStatusAndServiceLinks()
		{
			UiHost.Reset();
			CompanionServiceOptionsForm form = Open();
			// A control on a tab page that is not shown reports Visible as false in WinForms, so
			// the Visible asserts below need this tab selected.
			C<TabControl>(form, "tabControl1").SelectedIndex = 1;
			NumericUpDown rest = C<NumericUpDown>(form, "eSystemRestPort");
			NumericUpDown ws = C<NumericUpDown>(form, "eSystemWsPort");
			Assert.False(C<LinkLabel>(form, "lkSystemRestPortDefault").Visible);
			// The default link appears only while the port differs from its default. Clicking it
			// puts 3998 back and hides nothing else.
			rest.Value = 4100;
			Assert.True(C<LinkLabel>(form, "lkSystemRestPortDefault").Visible);
			UiHost.Call(form, "lkSystemRestPortDefault_LinkClicked", null, null);
			Assert.Equal(3998, rest.Value);
			ws.Value = 4101;
			// Text that is not a number is thrown away at validation, and the control keeps its
			// last value, 4101.
			ws.Text = "port";
			form.ValidateChildren();
			Assert.Equal(4101, ws.Value);
			Save(form);
			Assert.Equal(3998, new CompanionServiceConfig().RestPort);
			Assert.Equal(4101, new CompanionServiceConfig().WebSocketPort);

			form = Open();
			Assert.Equal("Service is not installed", C<Label>(form, "lbGlobalServiceStatus").Text);
			// The install link may enable later, so the test waits on the condition instead of
			// reading it once.
			Assert.True(UiHost.Pump(() => C<LinkLabel>(form, "lkServiceInstall").Enabled));
			UiHost.Call(form, "lkServiceInstall_LinkClicked", null, null);
			// The install writes to the machine config file on its own schedule, so the test polls
			// the file for up to 30000.
			Assert.True(UiHost.Pump(() => File.ReadAllText(UiHost.MachineConfig).Contains("InstallFlavour=3"), 30000));
			form.Close();
		}

		[Fact]
		public void LogTabIsSaved()
		{
			UiHost.Reset("LogFileLevel=0");
			CompanionServiceOptionsForm form = Open();
			// With LogFileLevel=0, logging is off and the level combo is disabled. Turning logging
			// on enables it at index 0.
			Assert.False(C<ComboBox>(form, "cbLogLevel").Enabled);
			C<CheckBox>(form, "cbLogEnabled").Checked = true;
			Assert.Equal(0, C<ComboBox>(form, "cbLogLevel").SelectedIndex);
			C<TextBox>(form, "eLogDirectory").Text = Path.Combine(UiHost.Folder, "logs");
			C<ComboBox>(form, "cbLogLevel").SelectedIndex = 4;
			C<ComboBox>(form, "cbLogPurge").SelectedIndex = 3;
			Save(form);

			CompanionServiceConfig config = new CompanionServiceConfig();
			Assert.Equal(5, config.LogFileLevel);
			// Purge index 3 is stored as 12.
			Assert.Equal(12, config.LogFilePurge);
			Assert.Equal(Path.Combine(UiHost.Folder, "logs"), config.LogDirectory);
		}

		[Fact]
		public void WedgeTabIsSaved()
		{
			UiHost.Reset("EnableKeyboardWedge=0");
			CompanionServiceOptionsForm form = Open();
			C<CheckBox>(form, "cbWedgeEnabled").Checked = true;
			// The read-field radio buttons are enabled only once the wedge is enabled.
			Assert.True(C<RadioButton>(form, "rbWedgeReadTagDetails").Enabled);
			C<CheckBox>(form, "cbWedgeReadersStartReaders").Checked = false;
			C<RadioButton>(form, "rbWedgeReadTagDetails").Checked = true;
			C<CheckBox>(form, "cbWedgeTabBefore").Checked = false;
			C<CheckBox>(form, "cbWedgeEnterAfter").Checked = true;
			Save(form);

			CompanionServiceSettings settings = new CompanionServiceConfig().Settings;
			Assert.True(settings.KeyboardWedgeEnabled);
			Assert.False(settings.KeyboardWedgeStartReaders);
			Assert.Equal("TagDetails", settings.KeyboardWedgeReaderField);
			// Tab-before unchecked leaves the prefix empty, and Enter-after checked gives the
			// suffix "{ENTER}".
			Assert.Equal("", settings.KeyboardWedgePrefix);
			Assert.Equal("{ENTER}", settings.KeyboardWedgeSuffix);
		}

		[Fact]
		public void CloseWithoutSavingLeavesTheConfig()
		{
			UiHost.Reset();
			CompanionServiceOptionsForm form = Open();
			C<CheckBox>(form, "cbTrayNoSplash").Checked = true;
			// The unsaved-changes prompt is answered No. The form still closes, which is awaited
			// because disposal may come after the click returns, and the splash setting stays
			// unsaved.
			using (UiHost.MessageBoxes boxes = new UiHost.MessageBoxes(DialogResult.No))
			{
				C<Button>(form, "btnClose").PerformClick();
				Assert.True(UiHost.Pump(() => form.IsDisposed));
				Assert.Contains("There are unsaved changes.", Assert.Single(boxes.Texts));
			}
			Assert.False(new CompanionServiceTrayConfig(true).DisableSplashScreen);
		}
	}
}
