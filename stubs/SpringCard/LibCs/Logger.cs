// Stand-in for SpringCard.LibCs.Logger (levelled console logging), written from its callers.
using System;

namespace SpringCard.LibCs
{
	public partial class Logger
	{
		public enum Level
		{
			NONE = 0,
			FATAL = 1,
			ERROR = 2,
			WARNING = 3,
			INFO = 4,
			TRACE = 5,
			DEBUG = 6,
			None = NONE,
			Trace = TRACE
		}

		public static Level ConsoleLevel = Level.NONE;
		public static bool ConsoleUseColors = true;
		public static bool ConsoleShowTime;
		public static bool ConsoleShowContext;

		private static readonly object consoleLock = new object();

		private readonly string context;

		public Logger(string context)
		{
			this.context = context;
		}

		/// <summary>
		/// Maps the numeric verbosity of the command line and the options form: 0 off, 1 errors, 2 warnings, 3 info,
		/// 4 trace, 5 and more debug.
		/// </summary>
		public static Level IntToLevel(int value)
		{
			if (value <= 0)
				return Level.NONE;
			if (value >= 5)
				return Level.DEBUG;
			return (Level)(value + 1);
		}

		public void fatal(string message, params object[] args) { Write(Level.FATAL, message, args); }
		public void error(string message, params object[] args) { Write(Level.ERROR, message, args); }
		public void warning(string message, params object[] args) { Write(Level.WARNING, message, args); }
		public void info(string message, params object[] args) { Write(Level.INFO, message, args); }
		public void trace(string message, params object[] args) { Write(Level.TRACE, message, args); }
		public void debug(string message, params object[] args) { Write(Level.DEBUG, message, args); }

		private void Write(Level level, string message, object[] args)
		{
			WriteOutputs(level, message, args);
			if ((ConsoleLevel == Level.NONE) || (level > ConsoleLevel))
				return;

			// Text given without arguments is printed as it stands: it may hold braces.
			string text = ((args == null) || (args.Length == 0)) ? message : string.Format(message, args);
			if (ConsoleShowContext)
				text = "[" + context + "] " + text;
			if (ConsoleShowTime)
				text = DateTime.Now.ToString("HH:mm:ss.fff") + " " + text;

			lock (consoleLock)
			{
				if (ConsoleUseColors)
				{
					switch (level)
					{
						case Level.FATAL:
						case Level.ERROR:
							Console.ForegroundColor = System.ConsoleColor.Red;
							break;
						case Level.WARNING:
							Console.ForegroundColor = System.ConsoleColor.Yellow;
							break;
						case Level.TRACE:
						case Level.DEBUG:
							Console.ForegroundColor = System.ConsoleColor.DarkGray;
							break;
					}
				}
				Console.WriteLine(text);
				if (ConsoleUseColors)
					Console.ResetColor();
			}
		}
	}
}
