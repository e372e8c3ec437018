// Stand-in for SpringCard.LibCs.CLIProgram (the console helpers shared by the command-line tools), written from its callers.
using System;

namespace SpringCard.LibCs
{
	public partial class CLIProgram
	{
		public enum ConsoleColorScheme
		{
			OK,
			FAIL
		}

		public static bool UseColors = true;

		public static void ConsoleColor(System.ConsoleColor foreground)
		{
			if (UseColors)
				Console.ForegroundColor = foreground;
		}

		public static void ConsoleColor(System.ConsoleColor foreground, System.ConsoleColor background)
		{
			if (UseColors)
			{
				Console.ForegroundColor = foreground;
				Console.BackgroundColor = background;
			}
		}

		public static void ConsoleColor(ConsoleColorScheme scheme)
		{
			switch (scheme)
			{
				case ConsoleColorScheme.OK:
					ConsoleColor(System.ConsoleColor.Green);
					break;
				case ConsoleColorScheme.FAIL:
					ConsoleColor(System.ConsoleColor.Red);
					break;
			}
		}

		public static void ConsoleColor()
		{
			if (UseColors)
				Console.ResetColor();
		}

		public static void ConsoleTitle(string title)
		{
			ConsoleColor(System.ConsoleColor.White);
			Console.WriteLine(title);
			ConsoleColor();
		}

		public static void ConsoleError(string text)
		{
			ConsoleColor(System.ConsoleColor.Red);
			Console.WriteLine(text);
			ConsoleColor();
		}

		public static void ConsoleWriteLine(string text)
		{
			Console.Write(text);
			Console.WriteLine();
		}
	}
}
