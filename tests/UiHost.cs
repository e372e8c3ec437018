using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The tests that use the service's ports (3997, 3998) or UiHost run one after the other; UiHost's folder, if made,
	/// is removed after the last of them.
	/// </summary>
	[CollectionDefinition("Service")]
	public sealed class ServiceCollection : ICollectionFixture<ServiceCollection>, IDisposable
	{
		internal static string UiFolder;

		public void Dispose()
		{
			try
			{
				if (UiFolder != null)
					Directory.Delete(UiFolder, true);
			}
			catch (IOException)
			{
			}
		}
	}

	/// <summary>
	/// The forms of the tray (007) and of the status program (004) opened in the tests' process, as their Main opens them:
	/// the configuration of this process (HOME, the machine file, Mono's HKLM, the Windows folders and the simulated
	/// reader) lives in one temporary folder, emptied by Reset and removed after the last test of the collection.
	/// </summary>
	public static class UiHost
	{
		public static readonly string Folder = Path.Combine(Path.GetTempPath(), "companion-ui-" + Guid.NewGuid().ToString("N"));

		static UiHost()
		{
			Directory.CreateDirectory(Folder);
			ServiceCollection.UiFolder = Folder;
			Environment.SetEnvironmentVariable("HOME", Folder);
			Environment.SetEnvironmentVariable("COMPANION_MACHINE_CONFIG", MachineConfig);
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
			Environment.SetEnvironmentVariable("SPRINGCARD_SIMULATOR_DIR", Folder);
			foreach (string folder in new[] { "APPDATA", "LOCALAPPDATA", "ALLUSERSPROFILE", "TEMP" })
				Environment.SetEnvironmentVariable(folder, Folder);
			// The tray's Main (its help) makes BelmeRo.exe the program of this process, as when it runs
			AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BelmeRo.exe"), new[] { "--help" });
		}

		public static string MachineConfig
		{
			get
			{
				return Path.Combine(Folder, "machine.cfg");
			}
		}

		/// <summary>Starts from an empty configuration, then writes the given "name=value" lines into the machine's (off
		/// Windows the flavour is always the service's, whose settings are machine-wide).</summary>
		public static void Reset(params string[] machineConfig)
		{
			foreach (string file in new[] { Path.Combine(Folder, ".local", "springcard", "companion.cfg"), Path.Combine(Folder, "cards.txt") })
				File.Delete(file);
			File.WriteAllLines(MachineConfig, machineConfig);
		}

		/// <summary>ElnoBex.exe --console as the machine's service beside the forms of this process: with their machine
		/// configuration, publishing its status in this process's temporary folder.</summary>
		public static RunningProgram StartService(ProgramRunner runner)
		{
			return ServiceTests.StartConsole(runner, "COMPANION_MACHINE_CONFIG=" + MachineConfig, "TMPDIR=" + Path.GetTempPath());
		}

		/// <summary>Runs the message loop of this thread until the condition holds; false on timeout.</summary>
		public static bool Pump(Func<bool> until, int timeoutMs = 20000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
			while (!until())
			{
				if (DateTime.Now > end)
					return false;
				Application.DoEvents();
				Thread.Sleep(20);
			}
			return true;
		}

		public static void Pump(int ms)
		{
			Pump(() => false, ms);
		}

		public static T Get<T>(object owner, string name)
		{
			return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
		}

		public static void Call(object owner, string method, params object[] args)
		{
			owner.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).Invoke(owner, args);
		}

		public static List<Form> OpenForms()
		{
			return Application.OpenForms.Cast<Form>().ToList();
		}

		/// <summary>
		/// Answers the message boxes shown on this thread with the given result, until disposed; Texts holds those it
		/// answered ("caption: text").
		/// </summary>
		public sealed class MessageBoxes : IDisposable
		{
			public readonly List<string> Texts = new List<string>();
			private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };

			public MessageBoxes(DialogResult answer)
			{
				timer.Tick += (sender, e) =>
				{
					foreach (Form box in OpenForms().Where(f => f.GetType().Name == "MessageBoxForm"))
					{
						Texts.Add(box.Text + ": " + Get<string>(box, "msgbox_text"));
						box.DialogResult = answer;
					}
				};
				timer.Start();
			}

			public void Dispose()
			{
				timer.Dispose();
			}
		}
	}
}
