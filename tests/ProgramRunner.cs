using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Tests
{
	/// <summary>
	/// Runs a built program (root bin/) with mono, as a user does, with its own fresh folder used as the simulated
	/// reader's folder (SPRINGCARD_SIMULATOR_DIR) and as the temporary folder (TMPDIR).
	/// </summary>
	public sealed class ProgramRunner : IDisposable
	{
		public readonly string Folder;
		private readonly List<RunningProgram> started = new List<RunningProgram>();

		public ProgramRunner()
		{
			Folder = Path.Combine(Path.GetTempPath(), "companion-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Folder);
		}

		public static string RepoRoot
		{
			get
			{
				string dir = AppDomain.CurrentDomain.BaseDirectory;
				while (!File.Exists(Path.Combine(dir, "CompanionSuite.sln")))
					dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'));
				return dir;
			}
		}

		/// <summary>Starts bin/program.exe with the arguments (one string, as on a command line); terminal: in a
		/// pseudo-terminal, as from a console (Mono's Console.ReadKey waits only there); uid: as that user; environment:
		/// more "name=value" settings.</summary>
		public RunningProgram Start(string program, string arguments, bool terminal = false, int uid = 0, params string[] environment)
		{
			string command = "mono \"" + Path.Combine(RepoRoot, "bin", program + ".exe") + "\" " + arguments;
			if (terminal)
				return StartCommand("script", "-qfec '" + command + "' /dev/null", new List<string>(environment) { "TERM=xterm" }.ToArray());
			if (uid != 0)
				return StartCommand("setpriv", string.Format("--reuid={0} --regid={0} --clear-groups {1}", uid, command), environment);
			return StartCommand("mono", command.Substring(5), environment);
		}

		/// <summary>Starts a command in the folder, with the folder as its home, temporary, Windows and simulated
		/// reader's folders; ended at Dispose if it still runs.</summary>
		public RunningProgram StartCommand(string file, string arguments, params string[] environment)
		{
			ProcessStartInfo info = new ProcessStartInfo(file, arguments);
			info.EnvironmentVariables["HOME"] = Folder;
			info.EnvironmentVariables["COMPANION_MACHINE_CONFIG"] = Path.Combine(Folder, "machine.cfg");
			// Mono's HKLM, and the Windows folders of the config's defaults (log and data folders)
			info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
			foreach (string folder in new[] { "APPDATA", "LOCALAPPDATA", "ALLUSERSPROFILE", "TEMP", "TMPDIR", "SPRINGCARD_SIMULATOR_DIR" })
				info.EnvironmentVariables[folder] = Folder;
			foreach (string setting in environment)
				info.EnvironmentVariables[setting.Substring(0, setting.IndexOf('='))] = setting.Substring(setting.IndexOf('=') + 1);
			info.UseShellExecute = false;
			info.RedirectStandardInput = true;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			info.WorkingDirectory = Folder;
			RunningProgram p = new RunningProgram(Process.Start(info));
			started.Add(p);
			return p;
		}

		/// <summary>Runs the program to its end, with no input, and returns its exit code and output.</summary>
		public RunningProgram Run(string program, string arguments)
		{
			RunningProgram p = Start(program, arguments);
			p.Close();
			p.WaitExit();
			return p;
		}

		/// <summary>Ends what a failed test left running (a server holding its ports), then removes the folder.</summary>
		public void Dispose()
		{
			foreach (RunningProgram p in started)
				p.Kill();
			try
			{
				Directory.Delete(Folder, true);
			}
			catch (IOException)
			{
			}
		}
	}

	public sealed class RunningProgram
	{
		private readonly Process process;
		private readonly StringBuilder output = new StringBuilder();

		internal RunningProgram(Process process)
		{
			this.process = process;
			process.OutputDataReceived += Received;
			process.ErrorDataReceived += Received;
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
		}

		private void Received(object sender, DataReceivedEventArgs e)
		{
			if (e.Data == null)
				return;
			lock (output)
			{
				output.AppendLine(e.Data);
				Monitor.PulseAll(output);
			}
		}

		/// <summary>Standard output and error, as far as they have been read.</summary>
		public string Output
		{
			get
			{
				lock (output)
					return output.ToString();
			}
		}

		/// <summary>The exit code as the shell sees it (a negative code -N reads 256-N).</summary>
		public int ExitCode
		{
			get
			{
				return process.ExitCode;
			}
		}

		public void Input(string text)
		{
			process.StandardInput.Write(text);
			process.StandardInput.Flush();
		}

		public void Close()
		{
			process.StandardInput.Close();
		}

		/// <summary>Ends a program that runs until it is stopped (a server); nothing if it has ended.</summary>
		public void Kill()
		{
			try
			{
				if (!process.HasExited)
					process.Kill();
			}
			catch (InvalidOperationException)
			{
				// It ended meanwhile
			}
			process.WaitForExit();
		}

		/// <summary>Waits until the output holds the text; false on timeout.</summary>
		public bool WaitFor(string text, int timeoutMs = 30000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
			lock (output)
			{
				while (!output.ToString().Contains(text))
				{
					int left = (int)(end - DateTime.Now).TotalMilliseconds;
					if (left <= 0)
						return false;
					Monitor.Wait(output, Math.Min(left, 200));
				}
			}
			return true;
		}

		/// <summary>Waits for the end of the program (killed on timeout) and for the last of its output.</summary>
		public void WaitExit(int timeoutMs = 60000)
		{
			if (!process.WaitForExit(timeoutMs))
			{
				process.Kill();
				throw new TimeoutException("The program did not end in time. Output:\n" + Output);
			}
			process.WaitForExit();
		}
	}
}
