// Stand-in for SpringCard.LibCs.Getopt / LongOpt / Argument: command-line parsing with the GNU getopt_long rules
// (':' a required argument, '::' an optional one, '?' on an error, -1 at the end, operands moved behind the options).
using System;
using System.Text;

namespace SpringCard.LibCs
{
	public enum Argument
	{
		No = 0,
		None = 0,
		Required = 1,
		Optional = 2
	}

	public partial class LongOpt
	{
		public readonly string Name;
		public readonly Argument HasArg;
		public readonly StringBuilder Flag;
		public readonly int Val;

		public LongOpt(string name, Argument hasArg, StringBuilder flag, int val)
		{
			Name = name;
			HasArg = hasArg;
			Flag = flag;
			Val = val;
		}
	}

	public partial class Getopt
	{
		private readonly string progname;
		private readonly string[] argv;
		private readonly string optstring;
		private readonly LongOpt[] longopts;
		private string nextchar = "";
		private int firstNonopt = 0;
		private int lastNonopt = 0;

		public bool Opterr { get; set; } = true;
		public string Optarg { get; private set; }
		public int Optind { get; private set; }

		public Getopt(string progname, string[] argv, string optstring, LongOpt[] longopts)
		{
			this.progname = progname;
			this.argv = argv;
			this.optstring = optstring;
			this.longopts = longopts ?? new LongOpt[0];
		}

		private static bool IsNonOption(string arg)
		{
			return !arg.StartsWith("-") || (arg == "-");
		}

		/* Moves the operands skipped so far, argv[firstNonopt..lastNonopt), behind the options that follow them, argv[lastNonopt..Optind) */
		private void Exchange()
		{
			int nonopts = lastNonopt - firstNonopt;
			int opts = Optind - lastNonopt;
			string[] moved = new string[nonopts];
			Array.Copy(argv, firstNonopt, moved, 0, nonopts);
			Array.Copy(argv, lastNonopt, argv, firstNonopt, opts);
			Array.Copy(moved, 0, argv, firstNonopt + opts, nonopts);
			firstNonopt += opts;
			lastNonopt = Optind;
		}

		/// <summary>
		/// Every error gives '?', even when optstring begins with ':', where GNU getopt returns ':'
		/// for a missing argument and prints no message. A leading '+' (stop at the first operand)
		/// or '-' (return each operand as option 1) in optstring is not treated specially here
		/// either, unlike GNU getopt, so operands are always moved behind the options.
		/// </summary>
		private int Error(string message)
		{
			if (Opterr)
				Console.Error.WriteLine("{0}: {1}", progname, message);
			return '?';
		}

		public int getopt()
		{
			Optarg = null;

			if (nextchar.Length == 0)
			{
				if ((lastNonopt != firstNonopt) && (lastNonopt != Optind))
					Exchange();
				else if (lastNonopt != Optind)
					firstNonopt = Optind;

				while ((Optind < argv.Length) && IsNonOption(argv[Optind]))
					Optind++;
				lastNonopt = Optind;

				if ((Optind < argv.Length) && (argv[Optind] == "--"))
				{
					Optind++;
					if ((firstNonopt != lastNonopt) && (lastNonopt != Optind))
						Exchange();
					else if (firstNonopt == lastNonopt)
						firstNonopt = Optind;
					lastNonopt = argv.Length;
					Optind = argv.Length;
				}

				if (Optind >= argv.Length)
				{
					if (firstNonopt != lastNonopt)
						Optind = firstNonopt;
					return -1;
				}

				if (argv[Optind].StartsWith("--"))
					return LongOption();

				nextchar = argv[Optind].Substring(1);
			}

			char c = nextchar[0];
			nextchar = nextchar.Substring(1);
			int pos = optstring.IndexOf(c);

			if ((pos < 0) || (c == ':'))
			{
				if (nextchar.Length == 0)
					Optind++;
				return Error("invalid option -- '" + c + "'");
			}

			bool takesArg = (pos + 1 < optstring.Length) && (optstring[pos + 1] == ':');
			bool optionalArg = takesArg && (pos + 2 < optstring.Length) && (optstring[pos + 2] == ':');

			if (!takesArg)
			{
				if (nextchar.Length == 0)
					Optind++;
			}
			else if (nextchar.Length > 0)
			{
				Optarg = nextchar;
				nextchar = "";
				Optind++;
			}
			else if (optionalArg)
			{
				Optind++;
			}
			else
			{
				Optind++;
				if (Optind >= argv.Length)
					return Error("option requires an argument -- '" + c + "'");
				Optarg = argv[Optind++];
			}

			return c;
		}

		private int LongOption()
		{
			string arg = argv[Optind++].Substring(2);
			string value = null;
			int eq = arg.IndexOf('=');
			if (eq >= 0)
			{
				value = arg.Substring(eq + 1);
				arg = arg.Substring(0, eq);
			}

			/* An exact name wins; otherwise an unambiguous abbreviation is accepted */
			LongOpt found = null;
			bool ambiguous = false;
			foreach (LongOpt o in longopts)
			{
				if (o.Name == arg)
				{
					found = o;
					ambiguous = false;
					break;
				}
				if (o.Name.StartsWith(arg))
				{
					if (found == null)
						found = o;
					else if ((found.HasArg != o.HasArg) || (found.Val != o.Val))
						ambiguous = true;
				}
			}

			if (ambiguous)
				return Error("option '--" + arg + "' is ambiguous");
			if (found == null)
				return Error("unrecognized option '--" + arg + "'");

			if (value != null)
			{
				if (found.HasArg == Argument.No)
					return Error("option '--" + found.Name + "' doesn't allow an argument");
				Optarg = value;
			}
			else if (found.HasArg == Argument.Required)
			{
				if (Optind >= argv.Length)
					return Error("option '--" + found.Name + "' requires an argument");
				Optarg = argv[Optind++];
			}

			if (found.Flag != null)
			{
				found.Flag.Length = 0;
				found.Flag.Append(found.Val);
				return 0;
			}
			return found.Val;
		}
	}
}
