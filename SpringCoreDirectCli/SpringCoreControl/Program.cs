/*
 * Sends one hex payload to a SpringCore device in a chosen command class and prints the reply. The
 * overrides below hook into the inherited argument parsing: options set the class and the text
 * flag, and the positional argument becomes the payload. main then runs a single exchange, prints
 * the first reply byte apart from the rest, and can also show the rest as UTF-8 text.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using SpringCard.LibCs;
using SpringCard.SpringCore.Direct;

namespace SpringCoreDirectCli
{
	class Program : SpringCoreProgram
	{
		/// <summary>
		/// Starts as CONTROL, which the usage text gives as 58 hex, unless -c replaces it.
		/// </summary>
		private DirectDevice.CLA directClass = DirectDevice.CLA.CONTROL;
		/// <summary>
		/// Stays null until AfterParseArgs stores the decoded payload.
		/// </summary>
		private byte[] directCommand;
		private Boolean textOutput;

		public static void Main(string[] args)
		{
			Program program = new Program();
			program.main(args);
		}

		protected void main(string[] args)
		{
			if (!StartupCommon(args))
			{
				return;
			}

			Console.WriteLine("<<< {0:X02} {1}", (byte)directClass, BinConvert.ToHex(directCommand));
			byte[] result;
			// On a failed exchange the program exits with DeviceExchangeFailed, and nothing from
			// the reply is printed.
			if (!device.Exchange(directClass, directCommand, out result))
			{
				CleanupCommon(ExitCode.DeviceExchangeFailed);
				return;
			}

			// With more than one byte, the first byte is printed apart from the rest; for example,
			// a reply of 00 41 42 shows 00, then 41 42.
			if (result.Length > 1)
			{
				byte[] tmp = result.Skip(1).ToArray();
				Console.WriteLine(">>>    {0:X02} {1}", BinConvert.ToHex(result[0]), BinConvert.ToHex(tmp));
			}
			else
			{
				Console.WriteLine(">>>    {0}", BinConvert.ToHex(result));
			}

			// The text line appears only with -t, a leading byte of zero and at least one byte
			// after it; decoding starts at offset 1.
			if ((result.Length > 1) && (result[0] == 0) && textOutput)
			{
				ConsoleColor(System.ConsoleColor.Yellow);
				Console.WriteLine("       {0}", StrUtils.ToStr_UTF8(result, 1));
				ConsoleColor();
			}

			CleanupCommon(ExitCode.Success);
		}

		protected override Boolean AfterParseArgs(string[] args, int optind)
		{
			logger.debug("Command={0}", args[optind]);
			// Any argument that is not valid hex makes parsing fail, and no command is sent.
			if (BinConvert.IsHex(args[optind]))
			{
				directCommand = BinConvert.HexToBytes(args[optind]);
			}
			else
			{
				logger.fatal("Wrong format!");
				return false;
			}
			return true;
		}

		protected override Boolean OnParseArg(int c, string arg)
		{
			switch (c)
			{
				case 'c':
					// Any byte value parsed from hex is cast into the enum, even one that matches
					// no named member.
					directClass = (DirectDevice.CLA)BinConvert.HexToByte(arg);
					break;
				case 't':
					textOutput = true;
					break;
				// Other option characters return false, so this method does not report them as
				// handled.
				default:
					return false;
			}
			return true;
		}

		protected override void OverrideArgsOptions(ref List<LongOpt> options)
		{
			options.Add(new LongOpt("class", Argument.Required, null, 'c'));
			options.Add(new LongOpt("text", Argument.No, null, 't'));
		}
		protected override void OverrideArgsString(ref String optstring)
		{
			// The colon after c means -c takes an argument, matching Argument.Required above.
			optstring += "c:t";
		}

		protected override void Banner()
		{
			Console.WriteLine(" _____         _         _____             _____         _           _ ");
			Console.WriteLine("|   __|___ ___|_|___ ___|     |___ ___ ___|     |___ ___| |_ ___ ___| |");
			Console.WriteLine("|__   | . |  _| |   | . |   --| . |  _| -_|   --| . |   |  _|  _| . | |");
			Console.WriteLine("|_____|  _|_| |_|_|_|_  |_____|___|_| |___|_____|___|_|_|_| |_| |___|_|");
			Console.WriteLine("          |_|       |___|                                              ");
		}

		protected override void Usage()
		{
			Console.WriteLine("  " + AppInfo.Name + " <PAYLOAD> [OPTIONS]");
			Console.WriteLine();
			Console.WriteLine("Sends <PAYLOAD> to a SpringCore Device within a Control command");
			Console.WriteLine("<PAYLOAD> must be a hex-formatted string");

			Console.WriteLine();
			ConsoleTitle("OPTIONS:");
			Console.WriteLine("  -c --class <CLASS>      Use the specified command class (in hex; default is 58 for Control)");
			Console.WriteLine("  -t --text               Format the answer as a text string (default is hex)");

			Console.WriteLine();

			Usage_Common(true);
		}
	}
}
