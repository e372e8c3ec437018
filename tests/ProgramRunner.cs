using System;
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
		/// pseudo-terminal, as from a console (Mono's Console.ReadKey waits only there).</summary>
		public RunningProgram Start(string program, string arguments, bool terminal = false)
		{
			string command = "mono \"" + Path.Combine(RepoRoot, "bin", program + ".exe") + "\" " + arguments;
			ProcessStartInfo info = terminal ? new ProcessStartInfo("script", "-qfec '" + command + "' /dev/null") : new ProcessStartInfo("mono", command.Substring(5));
			if (terminal)
				info.EnvironmentVariables["TERM"] = "xterm";
			info.EnvironmentVariables["HOME"] = Folder;
			info.EnvironmentVariables["COMPANION_MACHINE_CONFIG"] = Path.Combine(Folder, "machine.cfg");
			// Mono's HKLM, and the Windows folders of the config's defaults (log and data folders)
			info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
			foreach (string folder in new[] { "APPDATA", "LOCALAPPDATA", "ALLUSERSPROFILE", "TEMP" })
				info.EnvironmentVariables[folder] = Folder;
			info.UseShellExecute = false;
			info.RedirectStandardInput = true;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			info.WorkingDirectory = Folder;
			info.EnvironmentVariables["SPRINGCARD_SIMULATOR_DIR"] = Folder;
			info.EnvironmentVariables["TMPDIR"] = Folder;
			return new RunningProgram(Process.Start(info));
		}

		/// <summary>Runs the program to its end, with the given standard input, and returns its exit code and output.</summary>
		public RunningProgram Run(string program, string arguments, string stdin = null, int timeoutMs = 60000)
		{
			RunningProgram p = Start(program, arguments);
			if (stdin != null)
				p.Input(stdin);
			p.Close();
			p.WaitExit(timeoutMs);
			return p;
		}

		public void Dispose()
		{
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

		/// <summary>Ends a program that runs until it is stopped (a server).</summary>
		public void Kill()
		{
			process.Kill();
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
