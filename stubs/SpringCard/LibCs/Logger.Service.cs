// Stand-in for SpringCard.LibCs.Logger: what the service (005/006) calls - the static logger, loggers named after
// their owner, and the log file, syslog and event log outputs.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace SpringCard.LibCs
{
	public partial class Logger
	{
		public static Level FileLogLevel = Level.NONE;
		public static Level SyslogLogLevel = Level.NONE;
		private static Level eventLogLevel = Level.NONE;

		private static readonly object outputsLock = new object();
		private static string logFileName;
		private static UdpClient syslogClient;
		private static string eventLogSource;

		private static readonly Logger global = new Logger(AppDomain.CurrentDomain.FriendlyName);

		public Logger(object owner) : this(owner.GetType().Name)
		{
		}

		public Logger(object owner, string instance) : this(owner.GetType().Name + "#" + instance)
		{
		}

		public Logger(string name, string instance) : this(name + "#" + instance)
		{
		}

		public static void Fatal(string message, params object[] args) { global.Write(Level.FATAL, message, args); }
		public static void Error(string message, params object[] args) { global.Write(Level.ERROR, message, args); }
		public static void Info(string message, params object[] args) { global.Write(Level.INFO, message, args); }
		public static void Trace(string message, params object[] args) { global.Write(Level.TRACE, message, args); }
		public static void Debug(string message, params object[] args) { global.Write(Level.DEBUG, message, args); }

		/* A level name (any case) or a number as in the configuration (see IntToLevel) */
		public static Level StringToLevel(string s)
		{
			int value;
			if (int.TryParse(s, out value))
				return IntToLevel(value);
			Level level;
			if (Enum.TryParse(s, true, out level))
				return level;
			return Level.TRACE;
		}

		/* withDate: one file a day, named name-yyyyMMdd.ext, of which the purge most recent are kept (0: all) */
		public static void OpenLogFile(Level level, string fileName, bool withDate = false, int purge = 0)
		{
			if (withDate)
			{
				string directory = Path.GetDirectoryName(Path.GetFullPath(fileName));
				string name = Path.GetFileNameWithoutExtension(fileName);
				string extension = Path.GetExtension(fileName);
				fileName = Path.Combine(directory, name + "-" + DateTime.Now.ToString("yyyyMMdd") + extension);
				if ((purge > 0) && Directory.Exists(directory))
				{
					foreach (string old in Directory.GetFiles(directory, name + "-*" + extension).OrderByDescending(f => f).Skip(purge))
						File.Delete(old);
				}
			}
			lock (outputsLock)
			{
				logFileName = fileName;
				FileLogLevel = level;
			}
		}

		/* Sends the messages to the syslog server (UDP port 514) */
		public static void OpenSysLog(Level level, string server)
		{
			lock (outputsLock)
			{
				syslogClient = new UdpClient();
				syslogClient.Connect(server, 514);
				SyslogLogLevel = level;
			}
		}

		/* The Windows event log (Mono off Windows keeps no event log) */
		public static void OpenEventLog(Level level, string logName, string source)
		{
			lock (outputsLock)
			{
				eventLogSource = source;
				eventLogLevel = level;
			}
		}

		private static int SyslogSeverity(Level level)
		{
			switch (level)
			{
				case Level.FATAL: return 2;
				case Level.ERROR: return 3;
				case Level.WARNING: return 4;
				case Level.INFO: return 6;
				default: return 7;
			}
		}

		private void WriteOutputs(Level level, string message, object[] args)
		{
			bool toFile = (logFileName != null) && (level <= FileLogLevel);
			bool toSyslog = (syslogClient != null) && (level <= SyslogLogLevel);
			bool toEventLog = (eventLogSource != null) && (level <= eventLogLevel);
			if (!toFile && !toSyslog && !toEventLog)
				return;

			string text = ((args == null) || (args.Length == 0)) ? message : string.Format(message, args);
			lock (outputsLock)
			{
				try
				{
					if (toFile)
						File.AppendAllText(logFileName, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}{4}", DateTime.Now, level, context, text, Environment.NewLine));
					if (toSyslog)
					{
						byte[] datagram = Encoding.UTF8.GetBytes(string.Format(CultureInfo.InvariantCulture, "<{0}>{1:MMM dd HH:mm:ss} {2} {3}: {4}", 8 + SyslogSeverity(level), DateTime.Now, Environment.MachineName, context, text));
						syslogClient.Send(datagram, datagram.Length);
					}
					if (toEventLog)
						EventLog.WriteEntry(eventLogSource, text, (level <= Level.ERROR) ? EventLogEntryType.Error : (level == Level.WARNING) ? EventLogEntryType.Warning : EventLogEntryType.Information);
				}
				catch (Exception)
				{
					// A log output that fails must not stop the program
				}
			}
		}
	}
}
