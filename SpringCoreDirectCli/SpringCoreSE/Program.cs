/*
 * Drives the secure elements of a connected device from the command line. Option handlers and
 * AfterParseArgs decode the target word, an optional key or certificate index, the action and any
 * file names into programParameters and the inputFiles and outputFiles arrays. main then calls the
 * action method for that target. The ParseArgs helpers share one optind cursor passed by ref, and
 * each sets how many input and output file names AfterParseArgs must collect after it returns.
 * main opens and host-authenticates the SamAv element before the action unless dontOpenTarget is
 * set, and afterwards closes what it opened and turns the boolean result into an exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;

using SpringCard.LibCs;
using SpringCard.LibCs.Crypto;

using SpringCard.SpringCore.Direct;

namespace SpringCoreDirectCli
{
    /// <summary>
    /// Hooks into the base program through the Banner, Usage, option and argument overrides. main
    /// reads the fields below and programParameters only after StartupCommon returns true.
    /// </summary>
    class Program : SpringCoreProgram

    {
        /// <summary>
        /// Set by -F/--factory. It only changes which lines Usage prints; ParseArgsCommon accepts
        /// init and blank whether or not it is set.
        /// </summary>
        bool weAreInFactory;
        /// <summary>
        /// Set by -d/--dump. When true, AfterParseArgs collects no output file names, so
        /// outputFiles stays null and every action that checks it prints to the console instead.
        /// </summary>
        bool dumpOutput;
        /// <summary>
        /// Holds wantInputFiles names in command-line order, and stays null when the action wants
        /// none. For verify, [0] is the data file and [1] the signature file.
        /// </summary>
        string[] inputFiles;
        /// <summary>
        /// Null when the action writes nothing or --dump is set; each action tests for null to
        /// choose between console and file output.
        /// </summary>
        string[] outputFiles;

        /// <summary>
        /// Static entry point that hands off to the instance method, where the inherited device,
        /// logger and quiet members are reachable.
        /// </summary>
        public static void Main(string[] args)
        {
            Program prog = new Program();
            prog.main(args);
        }


        /// <summary>
        /// One instance lives in programParameters and is passed to every ParseArgs helper.
        /// wantInputFiles and wantOutputFiles tell AfterParseArgs how many names follow the action
        /// words. dontOpenTarget makes main skip its own SamAv open and authentication.
        /// </summary>
        private class ProgramParameters
        {
            public Target target = Target.Unknown;
            public bool dontOpenTarget = false;
            /// <summary>
            /// Set by -k/--keep; main then leaves the SamAv session open after the action.
            /// </summary>
            public bool dontCloseTarget = false;
            public Action action = Action.Unknown;
            public int wantInputFiles = 0;
            public int wantOutputFiles = 0;
            /// <summary>
            /// Stays 0xFF until a helper overwrites it through byte.TryParse, which accepts only 0
            /// to 255, so "256" or "-1" is rejected with a message.
            /// </summary>
            public byte keyIndex = 0xFF;
            /// <summary>
            /// Parsed only for x509 getcrt and setcrt, with the same 0 to 255 range as keyIndex.
            /// </summary>
            public byte crtIndex = 0xFF;
            /// <summary>
            /// Bytes decoded from the hex argument of --raw; when set, atecc setkey takes the key
            /// from here instead of an input file.
            /// </summary>
            public byte[] rawInput = null;
            /// <summary>
            /// True when --raw is given with no argument; atecc getpub then prints X and Y as hex
            /// and asks for no output file.
            /// </summary>
            public bool rawOutput = false;
            public bool overwriteOutputFiles = false;
            /// <summary>
            /// Read from the command line for getcsr and x509 subject, or fixed by the getcsr-*
            /// shortcuts in ParseArgsAtEcc.
            /// </summary>
            public byte csrMode = 0;
        }

        /// <summary>
        /// AfterParseArgs picks the value from the first positional word and leaves Unknown for a
        /// word it does not recognise; the action check that follows then rejects the command.
        /// </summary>
        enum Target
        {
            Unknown,
            X509,
            SamAv,
            AtEcc,
            AtAes,
        }

        /// <summary>
        /// Each per-target action method handles its own subset of these values; any other value
        /// reaches that method's default branch, which prints an unsupported message and returns
        /// false.
        /// </summary>
        enum Action
        {
            Unknown,
            Init,
            Blank,
            SetKey,
            Keygen,
            GetPub,
            GetPri,
            GetCsr,
            Sign,
            Verify,
            Hash,
            GetSubject,
            WriteCertificate,
            ReadCertificate,
        }

        /// <summary>
        /// Shared by every parsing step and every action method.
        /// </summary>
        private ProgramParameters programParameters = new ProgramParameters();

        /// <summary>
        /// Runs the selected action between device setup and teardown; each failure path closes the
        /// SamAv session before the device and ends through CleanupCommon with a specific exit
        /// code.
        /// </summary>
        private void main(string[] args)
        {
            // On a false result main returns without touching the device and without calling
            // CleanupCommon.
            if (!StartupCommon(args, false, null))
                return;

            bool success = false;

            // SamAv commands need an open, host-authenticated session before the action; only the
            // getcsr parse sets dontOpenTarget for this target.
            if (programParameters.target == Target.SamAv && !programParameters.dontOpenTarget)
            {
                if (!device.SamAv.Open())
                {
                    Console.WriteLine("Failed to access the SAM AV");
                    // The element was never opened here, so only the device is closed before
                    // exiting with DeviceSEError.
                    device.Close();
                    CleanupCommon(ExitCode.DeviceSEError);
                    return;
                }

                logger.trace("SAM AV open OK");

                if (!device.SamAv.HostAuth())
                {
                    Console.WriteLine("Failed to get authenticated onto the SAM AV");
                    // The open succeeded, so the SamAv session is closed before the device, the
                    // same order used at the end of main.
                    device.SamAv.Close();
                    device.Close();

                    CleanupCommon(ExitCode.DeviceSEAuthFailed);
                    return;
                }

                logger.trace("SAM AV authentication OK");
            }

            // Each action method returns true only when its whole sequence succeeded.
            switch (programParameters.target)
            {
                case Target.X509:
                    logger.debug("Processing target=x509");
                    success = X509Action();
                    break;

                case Target.SamAv:
                    logger.debug("Processing target=samav");
                    success = SamAvAction();
                    break;

                case Target.AtEcc:
                    logger.debug("Processing target=atecc");
                    success = AtEccAction();
                    break;

                case Target.AtAes:
                    logger.debug("Processing target=ataes");
                    success = AtAesAction();
                    break;

                default:
                    Console.WriteLine("Unsupported target Secure Element");
                    break;
            }

            // Actions that print a PEM or hex result to the console set quiet, so no OK line is
            // added after that output.
            if (success && !quiet)
            {
                Console.WriteLine("OK");
            }

            // Closes only a session that main opened itself (dontOpenTarget false) and only when
            // --keep was not given.
            if (programParameters.target == Target.SamAv && !programParameters.dontOpenTarget && !programParameters.dontCloseTarget)
            {
                if (!quiet)
                {
                    Console.WriteLine("Resetting SAM AV");
                }

                // A failed close exits with DeviceSEError even if the action itself succeeded.
                if (!device.SamAv.Close())
                {
                    device.Close();
                    CleanupCommon(ExitCode.DeviceSEError);
                    return;
                }
            }

            device.Close();

            // A false action result, including an unsupported target or action, maps to
            // DeviceSEOperationFailed.
            if (success)
                CleanupCommon(ExitCode.Success);
            else
                CleanupCommon(ExitCode.DeviceSEOperationFailed);
        }

        protected override void Banner()
        {
            Console.WriteLine(" _____         _         _____             _____ _____ ");
            Console.WriteLine("|   __|___ ___|_|___ ___|     |___ ___ ___|   __|   __|");
            Console.WriteLine("|__   | . |  _| |   | . |   --| . |  _| -_|__   |   __|");
            Console.WriteLine("|_____|  _|_| |_|_|_|_  |_____|___|_| |___|_____|_____|");
            Console.WriteLine("      |_|           |___|                              ");
        }


        /// <summary>
        /// The getcsr-* shortcuts and the init/blank block appear only if weAreInFactory is already
        /// true when Usage runs.
        /// </summary>
        protected override void Usage()
        {
            Console.WriteLine("  " + AppInfo.Name + " [OPTIONS] <ACTION> [PARAMS]");
            Console.WriteLine();
            Console.WriteLine("Manipulates the Secure Elements of a SpringCore device");
            Console.WriteLine();

            ConsoleTitle("ACTIONs and PARAMETERS for X509 certificates:");
            Console.WriteLine();

            Console.WriteLine("  x509 getcrt <0..15> <output file>");
            Console.WriteLine("                          Read the X509 certificate");
            Console.WriteLine("  x509 setcrt <0..15> <input file>");
            Console.WriteLine("                          Write the new X509 certificate");
            Console.WriteLine("  x509 subject <mode> <output file>");

            Console.WriteLine();

            ConsoleTitle("ACTIONs and PARAMETERS for SAM AV:");
            Console.WriteLine();

            Console.WriteLine("  samav hash <input file>");
            Console.WriteLine("                          Compute and show the SHA256 of the input file");

            Console.WriteLine();

            Console.WriteLine("RSA operations:");
            Console.WriteLine("  samav-rsa <0|1> sign <input hash file> <output signature file>");
            Console.WriteLine("                          Compute a signature (only SHA256 hash supported, PKCS#1 V2.1)");
            Console.WriteLine("  samav-rsa <0|1> verify <input hash file> <input signature file>");
            Console.WriteLine("                          Verify a signature (only SHA256 hash supported, PKCS#1 V2.1)");
            Console.WriteLine("  samav-rsa <0|1> genkey  Generate a new RSA key pair");
            Console.WriteLine("  samav-rsa <0|1> setkey <input private key file>");
            Console.WriteLine("                          Write a RSA private key");
            Console.WriteLine("  samav-rsa <0|1> getpub <output public key file>");
            Console.WriteLine("  samav-rsa <0|1> getpub --raw");
            Console.WriteLine("                          Read the RSA public key");

            Console.WriteLine();

            ConsoleTitle("ACTIONs and PARAMETERS for ATECC:");
            Console.WriteLine();

            Console.WriteLine("  atecc <0..13> setkey <input private key file>");
            Console.WriteLine("  atecc <0..13> setkey --raw <raw private key (32 bytes)>");
            Console.WriteLine("                          Write an ECC P-256 private key");
            Console.WriteLine("  atecc <0..13> genkey    Generate a new ECC P-256 private key");
            Console.WriteLine("  atecc <0..13> getpub <output public key file>");
            Console.WriteLine("  atecc <0..13> getpub --raw");
            Console.WriteLine("                         Read the ECC public key");
            Console.WriteLine("  atecc <0..13> ecdh <public key X (32 bytes)>");
            Console.WriteLine("  atecc <0..13> ecdh <public key X & Y (64 bytes)>");
            Console.WriteLine("                          Run the Diffie-Hellman algorithm (return the shared secret)");

            Console.WriteLine("  atecc <0..13> getcsr <output file>");
            Console.WriteLine("                          Create an X509 CSR with the intrinsic subject for the given key");
            Console.WriteLine("  atecc <0..13> getcsr <mode> <output file>");
            Console.WriteLine("                          Create an X509 CSR with the specified intrinsic subject");
            Console.WriteLine("  atecc <0..13> getcsr --subject <subject> <output file>");
            Console.WriteLine("                          Create an X509 CSR with the given subject");

            if (weAreInFactory)
            {
                Console.WriteLine("  atecc <0..13> getcsr-direct <output file>");
                Console.WriteLine("                          Create an X509 CSR with OU=SpringCore Direct,CN=<Serial Number>");
                Console.WriteLine("                          Shall be done with key 10");
                Console.WriteLine("  atecc <0..13> getcsr-messaging <output file>");
                Console.WriteLine("                          Create an X509 CSR with OU=SpringCore Messaging,CN=<Serial Number>");
                Console.WriteLine("                          Shall be done with key 11");
                Console.WriteLine("  atecc <0..13> getcsr-server <output file>");
                Console.WriteLine("                          Create an X509 CSR with OU=SpringCore Servers,CN=<Serial Number>");
                Console.WriteLine("                          Shall be done with key 12");
                Console.WriteLine("  atecc <0..13> getcsr-client <output file>");
                Console.WriteLine("                          Create an X509 CSR with OU=SpringCore Clients,CN=<Serial Number>");
                Console.WriteLine("                          Shall be done with key 13");
            }

            Console.WriteLine("  atecc <0..13> selfcrt <1..7> --subject <subject> <output file>");
            Console.WriteLine("                          Create a self-signed X509 CRT with the given subject");
            Console.WriteLine("  atecc <0..13> selfcrt <1..7> --intrinsic <1|2|3> <output file>");
            Console.WriteLine("                          Create a self-signed X509 CSR with a device-defined subject:");
            Console.WriteLine("                          1 -> CN=<Serial Number>|<Hardware Unique ID>");
            Console.WriteLine("                          2 -> CN=<Serial Number>");
            Console.WriteLine("                          3 -> CN=<Hardware Unique ID>");

            Console.WriteLine();

            ConsoleTitle("ACTIONs and PARAMETERS for ATAES:");
            Console.WriteLine();
            Console.WriteLine("  ataes <0..1> setkey <raw secret key (16 bytes)>");
            Console.WriteLine("                          Write an AES 128 secret key");
            Console.WriteLine();

            if (weAreInFactory)
            {
                ConsoleTitle("MORE ACTIONs and PARAMETERS for Contoso Factory only:");
                Console.WriteLine();

                Console.WriteLine("  samav init              Initialize the SAM AV");
                Console.WriteLine("  samav blank             Restore the SAM AV to its blank state");
                Console.WriteLine();

                Console.WriteLine("  atecc init              Initialize the AT ECC");
                Console.WriteLine("  atecc blank             Restore the AT ECC to its blank state");
                Console.WriteLine();

                Console.WriteLine("  ataes init              Initialize the AT AES");
                Console.WriteLine("  ataes blank             Restore the AT AES to its blank state");
                Console.WriteLine();
            }

            ConsoleTitle("OPTIONS:");
            Console.WriteLine("  -N --no-div             Don't diversicate the secret key or passphrase (default is yes)");
            Console.WriteLine("  -y --force              Allow to overwrite an existing output file (default is no)");
            Console.WriteLine("  -d --dump               Dump output to console (instead of writing to output file)");
            Console.WriteLine();

            Usage_Common(false);
        }


        /// <summary>
        /// Maps long option names to the short characters that OnParseArg switches on; only raw
        /// takes an argument, and that argument is optional.
        /// </summary>
        protected override void OverrideArgsOptions(ref List<LongOpt> options)
        {
            options.Add(new LongOpt("raw", Argument.Optional, null, 'r'));

            options.Add(new LongOpt("no-div", Argument.No, null, 'N'));
            options.Add(new LongOpt("keep", Argument.No, null, 'k'));
            options.Add(new LongOpt("force", Argument.No, null, 'y'));
            options.Add(new LongOpt("dump", Argument.No, null, 'd'));
            options.Add(new LongOpt("factory", Argument.No, null, 'F'));
        }

        protected override void OverrideArgsString(ref string optstring)
        {
            // The double colon after r marks its argument as optional, matching Argument.Optional
            // above. Every letter added here must also have a case in OnParseArg, whose default
            // returns false.
            optstring += "r::NkydF";
        }

        /// <summary>
        /// Returns false to reject an option; it only records flags and the --raw data for the
        /// positional parsing that follows.
        /// </summary>
        protected override bool OnParseArg(int c, string arg)
        {
            switch (c)
            {
                // The same option serves input and output. With a hex argument such as "00112233"
                // it stores the four decoded bytes in rawInput; with no argument it sets
                // rawOutput.
                case 'r':
                    if (arg != null)
                    {
                        // Fails on text that is not a valid hex buffer, and rejects the option
                        // with a message.
                        if (!BinConvert.TryHexToBytes(arg, out programParameters.rawInput))
                        {
                            Console.WriteLine("The argument to --raw (or -r) shall be a valid hex buffer");
                            return false;
                        }
                    }
                    else
                    {
                        programParameters.rawOutput = true;
                    }

                    break;

                case 'N':
                    break;

                case 'k':
                    programParameters.dontCloseTarget = true;
                    break;

                case 'y':
                    programParameters.overwriteOutputFiles = true;
                    break;

                case 'd':
                    dumpOutput = true;
                    break;

                case 'F':
                    weAreInFactory = true;
                    break;

                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Recognises the target-wide words init and blank at optind without advancing optind, so
        /// the caller sees action still Unknown for any other word and parses that word as a key
        /// index. Returns false only when no word is left.
        /// </summary>
        private bool ParseArgsCommon(string[] args, ref int optind, ProgramParameters parameters)
        {
            if (optind >= args.Length)
            {
                Console.WriteLine("Not enough arguments");
                return false;
            }

            switch (args[optind])
            {
                case "init":
                    parameters.action = Action.Init;
                    break;

                case "blank":
                    parameters.action = Action.Blank;
                    break;
            }

            return true;
        }

        /// <summary>
        /// Decodes the positional words after the options. It advances optind through the target,
        /// index and action words, then through the file names the action asked for, and finally
        /// checks the files on disk.
        /// </summary>
        protected override bool AfterParseArgs(string[] args, int optind)
        {
            // Listing devices needs no target or action, so positional parsing is skipped
            // entirely.
            if (showDeviceList)
                return true;

            if (optind >= args.Length)
            {
                Console.WriteLine("Not enough arguments");
                return false;
            }

            logger.debug("Parsing target={0}", args[optind]);

            // Each case first steps optind past the target word, so its helper starts at the index
            // or action word. For example, "atecc 5 getpub pub.pem" hands the helper optind 1.
            switch (args[optind])
            {
                case "pki":
                case "x509":
                    programParameters.target = Target.X509;
                    optind++;
                    if (!ParseArgsX509(args, ref optind, programParameters))
                        return false;
                    break;

                case "rsa":
                case "samav-rsa":
                    programParameters.target = Target.SamAv;
                    optind++;
                    if (!ParseArgsSamAvRsa(args, ref optind, programParameters))
                        return false;
                    break;

                case "av":
                case "sam":
                case "samav":
                    programParameters.target = Target.SamAv;
                    optind++;
                    if (!ParseArgsSamAv(args, ref optind, programParameters))
                        return false;
                    break;

                case "ecc":
                case "atecc":
                    programParameters.target = Target.AtEcc;
                    optind++;
                    if (!ParseArgsAtEcc(args, ref optind, programParameters))
                        return false;
                    break;

                case "aes":
                case "ataes":
                    programParameters.target = Target.AtAes;
                    optind++;
                    if (!ParseArgsAtAes(args, ref optind, programParameters))
                        return false;
                    break;

                // An unknown word leaves target and action Unknown, so the check just below
                // rejects the command.
                default:
                    logger.debug("Unknown target");
                    break;
            }

            if (programParameters.action == Action.Unknown)
            {
                Console.WriteLine("Unknown action");
                return false;
            }

            // Input files, if any (note that input files are always all gathered at first, before output files)
            if (programParameters.wantInputFiles > 0)
            {
                inputFiles = new string[programParameters.wantInputFiles];

                for (int i = 0; i < programParameters.wantInputFiles; i++)
                {
                    if (optind >= args.Length)
                    {
                        Console.WriteLine("Missing input file name");
                        return false;
                    }

                    // An argument starting with '-' is consumed but leaves its slot null.
                    // File.Exists returns false for null, so the existence check below reports
                    // that input as missing.
                    if (!args[optind].StartsWith("-"))
                        inputFiles[i] = args[optind];

                    optind++;
                }
            }

            // Output files, if any
            if (programParameters.wantOutputFiles > 0 && !dumpOutput)
            {
                outputFiles = new string[programParameters.wantOutputFiles];

                for (int i = 0; i < programParameters.wantOutputFiles; i++)
                {
                    if (optind >= args.Length)
                    {
                        Console.WriteLine("Missing output file name");
                        return false;
                    }

                    if (!args[optind].StartsWith("-"))
                        outputFiles[i] = args[optind];

                    optind++;
                }
            }

            // Check that input files exist
            if (inputFiles != null)
            {
                foreach (string s in inputFiles)
                {
                    if (!File.Exists(s))
                    {
                        Console.WriteLine("File {0} does not exists (or is not readable)", s);
                        return false;
                    }
                }
            }

            // Check we will not overwrite existing, if not allowed
            if (outputFiles != null)
            {
                foreach (string s in outputFiles)
                {
                    // Without -y/--force, an existing file at any output name stops the command
                    // before the device is used.
                    if (File.Exists(s) && !programParameters.overwriteOutputFiles)
                    {
                        Console.WriteLine("File {0} already exists", s);
                        Console.WriteLine("Use flag --force if you want to overwrite it.");

                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Expects "&lt;index&gt; &lt;action&gt;" unless ParseArgsCommon has already set init or
        /// blank, in which case the index is not parsed.
        /// </summary>
        private bool ParseArgsAtAes(string[] args, ref int optind, ProgramParameters parameters)
        {
            if (!ParseArgsCommon(args, ref optind, parameters))
                return false;

            if (parameters.action == Action.Unknown)
            {
                logger.debug("Parsing AtAes action={0}", args[optind]);
                // Both the index and the action words must be present. For "ataes 0 setkey",
                // optind is 1 and 1 + 1 >= 3 is false, so parsing continues.
                if (optind + 1 >= args.Length)
                {
                    Console.WriteLine("Not enough arguments for AtAes operations");
                    return false;
                }

                logger.debug("Parsing key index={0}", args[optind]);
                if (!byte.TryParse(args[optind], out parameters.keyIndex))
                {
                    Console.WriteLine("A valid key index must be specified");

                    return false;
                }

                // Only set and setkey are recognised; any other word leaves action Unknown and
                // AfterParseArgs rejects it.
                switch (args[optind + 1])
                {
                    case "set":
                    case "setkey":
                        parameters.action = Action.SetKey;
                        break;
                }

                // Moves past the index and action words to where file names would start.
                optind += 2;
            }

            return true;
        }

        /// <summary>
        /// Init and Blank go to the shared AtCrypto interface, with the chip selector picking the
        /// AES element.
        /// </summary>
        private bool AtAesAction()
        {
            bool success = false;

            switch (programParameters.action)
            {
                case Action.Init:
                    success = device.AtCrypto.Init(DirectDevice.AtCryptoI.Chip.AES);
                    break;

                case Action.Blank:
                    success = device.AtCrypto.Blank(DirectDevice.AtCryptoI.Chip.AES);
                    break;

                default:
                    Console.WriteLine("Unsupported action for AtAes");
                    break;
            }

            return success;
        }

        /// <summary>
        /// Parses "&lt;index&gt; &lt;action&gt; [mode]" for the ECC element and sets how many files
        /// the action needs; init and blank are handled by ParseArgsCommon first.
        /// </summary>
        private bool ParseArgsAtEcc(string[] args, ref int optind, ProgramParameters parameters)
        {
            if (!ParseArgsCommon(args, ref optind, parameters))
                return false;

            if (parameters.action == Action.Unknown)
            {
                logger.debug("Parsing AtEcc action={0}", args[optind]);
                // Needs the index word and the action word after it; a missing action word is
                // reported here instead of as an index error.
                if (optind + 1 >= args.Length)
                {
                    Console.WriteLine("Not enough arguments for AtEcc operations");
                    return false;
                }

                logger.debug("Parsing key index={0}", args[optind]);
                if (!byte.TryParse(args[optind], out parameters.keyIndex))
                {
                    Console.WriteLine("A valid key index must be specified");

                    return false;
                }

                // An unrecognised action word is not rejected here: optind still moves by two,
                // action stays Unknown, and AfterParseArgs prints Unknown action.
                switch (args[optind + 1])
                {
                    case "getcsr":
                        // The mode word sits at optind + 2. For "atecc 10 getcsr 2 csr.pem",
                        // optind is 1 and 1 + 3 > 5 is false, so mode 2 is read from args[3].
                        if (optind + 3 > args.Length)
                        {
                            Console.WriteLine("Not enough arguments for AtEcc CSR operations");
                            return false;
                        }
                        logger.debug("Parsing CSR mode={0}", args[optind + 2]);
                        if (!byte.TryParse(args[optind + 2], out parameters.csrMode))
                        {
                            Console.WriteLine("A valid CSR mode must be specified");

                            return false;
                        }
                        parameters.action = Action.GetCsr;
                        parameters.dontOpenTarget = true;
                        parameters.wantOutputFiles = 1;
                        // Steps over the mode word. Added to the common two-word step below, the 1
                        // in the example becomes 4, which points at csr.pem.
                        optind += 1;
                        break;

                    // The shortcut forms fix csrMode and read no mode word. Usage pairs each one
                    // with a key index, but nothing here checks that pairing.
                    case "getcsr-direct":
                        parameters.action = Action.GetCsr;
                        parameters.dontOpenTarget = true;
                        parameters.csrMode = 0x11;
                        parameters.wantOutputFiles = 1;
                        break;

                    case "getcsr-messaging":
                        parameters.action = Action.GetCsr;
                        parameters.dontOpenTarget = true;
                        parameters.csrMode = 0x21;
                        parameters.wantOutputFiles = 1;
                        break;

                    case "getcsr-server":
                        parameters.action = Action.GetCsr;
                        parameters.dontOpenTarget = true;
                        parameters.csrMode = 0x41;
                        parameters.wantOutputFiles = 1;
                        break;

                    case "getcsr-client":
                        parameters.action = Action.GetCsr;
                        parameters.dontOpenTarget = true;
                        parameters.csrMode = 0x51;
                        parameters.wantOutputFiles = 1;
                        break;

                    case "genkey":
                        parameters.action = Action.Keygen;
                        break;

                    case "getpub":
                        parameters.action = Action.GetPub;
                        // Asks for a file only when --raw was given without a value. This depends
                        // on OnParseArg having set rawOutput before this helper runs.
                        if (!parameters.rawOutput)
                            parameters.wantOutputFiles = 1;
                        break;

                    case "setkey":
                        parameters.action = Action.SetKey;
                        // A hex key given through --raw replaces the input file, so no file name
                        // is consumed.
                        if (parameters.rawInput == null)
                            parameters.wantInputFiles = 1;
                        break;

                    case "getpri":
                        parameters.action = Action.GetPri;
                        parameters.wantOutputFiles = 1;
                        break;

                    case "sign":
                        parameters.action = Action.Sign;
                        parameters.wantInputFiles = 1;
                        parameters.wantOutputFiles = 1;
                        break;

                    case "verify":
                        parameters.action = Action.Verify;
                        // Both names are input files, read in order as data and signature.
                        parameters.wantInputFiles = 2;
                        break;
                }

                optind += 2;
            }

            return true;
        }

        /// <summary>
        /// Runs the decoded ECC action; pubKey is reused as the output buffer for both the public
        /// key and the CSR bytes.
        /// </summary>
        private bool AtEccAction()
        {
            bool success = false;
            byte[] pubKey;

            switch (programParameters.action)
            {
                case Action.Init:
                    success = device.AtCrypto.Init(DirectDevice.AtCryptoI.Chip.ECC);
                    break;

                case Action.Blank:
                    success = device.AtCrypto.Blank(DirectDevice.AtCryptoI.Chip.ECC);
                    break;

                case Action.SetKey:
                    {
                        byte[] priKey;

                        // The raw hex from --raw takes priority; otherwise the key is read from
                        // the PEM input file for curve P-256.
                        if (programParameters.rawInput != null)
                            priKey = programParameters.rawInput;
                        else
                            priKey = ECC.GetPrivateKeyFromPemFile(inputFiles[0], "P-256");

                        // A P-256 private scalar is 32 bytes. A 31-byte hex value, for example,
                        // stops here and the action returns false.
                        if (priKey.Length != 32)
                        {
                            Console.WriteLine("The private key shall be a 256-bit (e.g. 32-byte) value");
                            break;
                        }

                        if (!device.AtCrypto.SetEccPrivateKey(programParameters.keyIndex, priKey, true))
                        {
                            Console.WriteLine("Failed to write ECC private key at index {0}", programParameters.keyIndex);
                            break;
                        }

                        success = true;
                    }

                    break;

                case Action.Keygen:
                    if (!device.AtCrypto.GenerateEccPrivateKey(programParameters.keyIndex))
                    {
                        Console.WriteLine("Failed to generate ECC private key at index {0}", programParameters.keyIndex);
                        break;
                    }

                    success = true;

                    break;

                case Action.GetPub:
                    logger.trace("Reading ECC public key {0}", programParameters.keyIndex);

                    // The device returns X and Y back to back; the raw printout takes bytes 0 to
                    // 31 as X and 32 to 63 as Y.
                    if (!device.AtCrypto.GetEccPublicKey(programParameters.keyIndex, out pubKey))
                    {
                        Console.WriteLine("Failed to read the ECC public key from the device");
                    }
                    else
                    {
                        success = true;

                        if (programParameters.rawOutput)
                        {
                            Console.WriteLine("X={0}", BinConvert.ToHex(pubKey, 0, 32));
                            Console.WriteLine("Y={0}", BinConvert.ToHex(pubKey, 32, 32));
                        }
                        else
                        {
                            // Prefixing 0x04 makes the 65-byte uncompressed point encoding that
                            // the PEM conversion receives.
                            pubKey = BinUtils.Concat((byte)0x04, pubKey);

                            logger.debug("pub: {0}", BinConvert.ToHex(pubKey));

                            string pemPubKey = ECC.PublicKeyPem("P-256", pubKey, false);

                            // An empty result means the conversion failed, so the action fails
                            // without writing anything.
                            if (String.IsNullOrEmpty(pemPubKey))
                            {
                                success = false;
                                break;
                            }

                            // outputFiles is null here under --dump, so the PEM goes to the
                            // console and quiet hides the OK line.
                            if (outputFiles == null)
                            {
                                Console.WriteLine(pemPubKey);
                                quiet = true;
                            }
                            else
                            {
                                try
                                {
                                    WriteTextFile(outputFiles[0], pemPubKey);
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine("Failed to write the public key into file {0}", outputFiles[0]);
                                    Console.WriteLine("Error message: {0}", e.Message);
                                    success = false;
                                    break;
                                }
                            }
                        }
                    }

                    break;


                case Action.GetCsr:

                    // The key index and csrMode (read from the command line or fixed by a getcsr-*
                    // shortcut) are passed to the device, which returns the request bytes.
                    if (!device.AtCrypto.GetX509Csr(programParameters.keyIndex, programParameters.csrMode, out pubKey))
                    {
                        Console.WriteLine("Failed to get the certificate request from the device");
                    }
                    else
                    {
                        success = true;

                        logger.debug("Got CSR, PER size={0}", pubKey.Length);
                        // The returned bytes are wrapped as-is under the CERTIFICATE REQUEST
                        // label.
                        string pemCsr = PEM.Create("CERTIFICATE REQUEST", pubKey);

                        if (outputFiles == null)
                        {
                            Console.WriteLine(pemCsr);
                            quiet = true;
                        }
                        else
                        {
                            try
                            {
                                WriteTextFile(outputFiles[0], pemCsr);
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("Failed to write the certificate request into file {0}", outputFiles[0]);
                                Console.WriteLine("Error message: {0}", e.Message);
                                success = false;
                                break;
                            }
                        }
                    }

                    break;


                default:
                    Console.WriteLine("Unsupported action for AtEcc");
                    break;
            }

            return success;
        }

        /// <summary>
        /// Parses "&lt;action&gt; &lt;index or mode&gt;". Both words are checked up front, so no
        /// ParseArgsCommon call is made and x509 accepts neither init nor blank.
        /// </summary>
        private bool ParseArgsX509(string[] args, ref int optind, ProgramParameters parameters)
        {
            // For "x509 getcrt 3 out.pem", optind is 1 and 1 + 2 > 4 is false. The index comes
            // from args[2] and the output name from args[3] after optind moves to 3.
            if (optind + 2 > args.Length)
            {
                Console.WriteLine("Not enough arguments for X509 operations");
                return false;
            }
            logger.debug("Parsing X509 action={0}", args[optind]);

            switch (args[optind])
            {

                // Every x509 action sets dontOpenTarget; this only matters to main for the SamAv
                // target.
                case "subject":
                    parameters.action = Action.GetSubject;
                    parameters.dontOpenTarget = true;
                    parameters.wantOutputFiles = 1;
                    break;

                case "getcrt":
                    parameters.action = Action.ReadCertificate;
                    parameters.wantOutputFiles = 1;
                    parameters.dontOpenTarget = true;
                    break;

                case "setcrt":
                    parameters.action = Action.WriteCertificate;
                    parameters.wantInputFiles = 1;
                    parameters.dontOpenTarget = true;
                    break;

                default:
                    Console.WriteLine("Unknown action");
                    return false;
            }

            // The second word means a subject mode for subject and a certificate slot for getcrt
            // and setcrt, and both are parsed as bytes.
            if (parameters.action == Action.GetSubject)
            {
                logger.debug("Parsing CSR mode={0}", args[optind + 1]);
                if (!byte.TryParse(args[optind + 1], out parameters.csrMode))
                {
                    Console.WriteLine("A valid CSR mode must be specified");

                    return false;
                }
            }
            else if (parameters.action == Action.ReadCertificate || parameters.action == Action.WriteCertificate)
            {
                logger.debug("Parsing certificate index={0}", args[optind + 1]);
                if (!byte.TryParse(args[optind + 1], out parameters.crtIndex))
                {
                    Console.WriteLine("A valid certificate index must be specified");

                    return false;
                }
            }

            optind += 2;

            return true;
        }


        /// <summary>
        /// Handles certificate and subject operations through the device's Control interface
        /// instead of a secure-element session.
        /// </summary>
        private bool X509Action()
        {
            bool success = false;

            switch (programParameters.action)
            {
                case Action.GetSubject:

                    byte[] subject;

                    if (!device.Control.GetPkiSubject(programParameters.csrMode, out subject))
                    {
                        Console.WriteLine("Failed to get subject");
                        break;
                    }

                    // Console output is used when --dump left outputFiles null.
                    if (outputFiles == null)
                    {
                        string s = StrUtils.ToStr_UTF8(subject);

                        // Quiet mode prints the subject exactly as returned. Otherwise
                        // "CN=abc,OU=x" is spaced out to "subject=CN = abc, OU = x" for reading.
                        if (quiet)
                        {
                            Console.WriteLine(s);
                        }
                        else
                        {
                            s = s.Replace(",", ", ");
                            s = s.Replace("=", " = ");
                            Console.WriteLine("subject=" + s);
                        }
                    }
                    else
                    {
                        // The file receives the subject bytes unchanged, not the spaced console
                        // form.
                        WriteRawFile(outputFiles[0], subject);
                    }

                    success = true;

                    break;

                case Action.WriteCertificate:
                    {
                        // The input PEM must hold a CERTIFICATE block; a null result stops the
                        // action before the device is called.
                        byte[] derCert = ReadPem(inputFiles[0], "CERTIFICATE");

                        if (derCert == null)
                        {
                            Console.WriteLine("No certificate in file {0}", inputFiles[0]);
                            break;
                        }

                        if (!device.Control.WritePkiCertificate(programParameters.crtIndex, derCert))
                        {
                            Console.WriteLine("Failed to write the certificate");
                            break;
                        }

                        success = true;
                    }

                    break;

                case Action.ReadCertificate:

                    byte[] der;

                    // A failed call and an empty slot are reported separately. The call can
                    // succeed with null or zero-length data, which means no certificate at that
                    // index.
                    if (!device.Control.ReadPkiCertificate(programParameters.crtIndex, out der))
                    {
                        Console.WriteLine("Failed to read the certificate from the device");
                    }
                    else if (der == null || der.Length == 0)
                    {
                        Console.WriteLine("The device does not have a certificate at index {0}", programParameters.crtIndex);
                    }
                    else
                    {
                        success = true;

                        logger.debug("Got CRT, PER size={0}", der.Length);
                        // The DER bytes are wrapped under the CERTIFICATE label and written as
                        // text or printed.
                        string pemCert = PEM.Create("CERTIFICATE", der);

                        if (outputFiles == null)
                        {
                            Console.WriteLine(pemCert);
                            quiet = true;
                        }
                        else
                        {
                            try
                            {
                                WriteTextFile(outputFiles[0], pemCert);
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("Failed to write the certificate into file {0}", outputFiles[0]);
                                Console.WriteLine("Error message: {0}", e.Message);
                                success = false;
                                break;
                            }
                        }
                    }

                    break;


                default:
                    Console.WriteLine("Unsupported action for PKI");
                    break;
            }

            return success;
        }


        /// <summary>
        /// Handles the samav form: init and blank via ParseArgsCommon, or the rsa sub-target, which
        /// continues as if samav-rsa had been typed. Any other word leaves action Unknown, so
        /// AfterParseArgs rejects it.
        /// </summary>
        private bool ParseArgsSamAv(string[] args, ref int optind, ProgramParameters parameters)
        {
            if (!ParseArgsCommon(args, ref optind, parameters))
                return false;

            if (parameters.action == Action.Unknown)
            {
                logger.debug("Parsing SamAv sub-target={0}", args[optind]);
                // The rsa sub-target needs at least one word after it. For "samav rsa 1 sign h.bin
                // s.bin", optind moves to 2 before ParseArgsSamAvRsa reads key index 1.
                if (optind + 1 >= args.Length)
                {
                    Console.WriteLine("Not enough arguments for SamAv operations");
                    return false;
                }

                switch (args[optind])
                {
                    case "rsa":
                        optind++;
                        if (!ParseArgsSamAvRsa(args, ref optind, parameters))
                            return false;
                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// Parses "&lt;index&gt; &lt;action&gt; [mode]" for the RSA keys. It does not call
        /// ParseArgsCommon, so "samav-rsa init" fails at the index parse.
        /// </summary>
        private bool ParseArgsSamAvRsa(string[] args, ref int optind, ProgramParameters parameters)
        {
            // Both the index and action words must exist; for "samav-rsa 0 genkey", optind 1 gives
            // 1 + 2 > 3, which is false, so parsing goes on.
            if (optind + 2 > args.Length)
            {
                Console.WriteLine("Not enough arguments for SamAv RSA operations");
                return false;
            }
            logger.debug("Parsing SamAv RSA action={0}", args[optind]);

            logger.debug("Parsing key index={0}", args[optind]);
            if (!byte.TryParse(args[optind], out parameters.keyIndex))
            {
                Console.WriteLine("A valid key index must be specified");

                return false;
            }

            switch (args[optind + 1])
            {
                case "getcsr":
                    // As for the ECC element, the CSR mode is the third word and the extra optind
                    // step keeps the output file name in line.
                    if (optind + 3 > args.Length)
                    {
                        Console.WriteLine("Not enough arguments for SamAv CSR operations");
                        return false;
                    }
                    logger.debug("Parsing CSR mode={0}", args[optind + 2]);
                    if (!byte.TryParse(args[optind + 2], out parameters.csrMode))
                    {
                        Console.WriteLine("A valid CSR mode must be specified");

                        return false;
                    }
                    parameters.action = Action.GetCsr;
                    parameters.dontOpenTarget = true;
                    parameters.wantOutputFiles = 1;
                    optind += 1;
                    break;

                case "keygen":
                case "genkey":
                case "genrsa":
                    parameters.action = Action.Keygen;
                    break;

                case "setkey":
                    parameters.action = Action.SetKey;
                    parameters.wantInputFiles = 1;
                    break;

                case "getpub":
                    parameters.action = Action.GetPub;
                    // No --raw check is made here, so getpub on this target always collects an
                    // output name unless --dump is set.
                    parameters.wantOutputFiles = 1;
                    break;

                case "getpri":
                    parameters.action = Action.GetPri;
                    parameters.wantOutputFiles = 1;
                    break;

                case "sign":
                    parameters.action = Action.Sign;
                    parameters.wantInputFiles = 1;
                    parameters.wantOutputFiles = 1;
                    break;

                case "verify":
                    parameters.action = Action.Verify;
                    parameters.wantInputFiles = 2;
                    break;

                // Unlike the ECC parser, an unknown action word is rejected right here.
                default:
                    Console.WriteLine("Unknown action");

                    return false;
            }

            optind += 2;

            return true;
        }

        /// <summary>
        /// Runs the decoded RSA or SamAv action; none of these cases close the session, which main
        /// does after the switch.
        /// </summary>
        private bool SamAvAction()
        {
            bool success = false;

            switch (programParameters.action)
            {
                // Init opens the element again even though main has already opened and
                // authenticated it, then formats it with FormatAv2.
                case Action.Init:

                    if (!device.SamAv.Open())
                    {
                        Console.WriteLine("Failed to access the SAM AV");
                        break;
                    }

                    if (!device.SamAv.FormatAv2())
                    {
                        Console.WriteLine("Failed to set the SAM in AV2 mode");
                        break;
                    }

                    success = true;
                    break;

                // Blank needs host authentication before RestoreFactoryDefaults, so the sequence
                // is open, authenticate, restore, stopping at the first failure.
                case Action.Blank:

                    if (!device.SamAv.Open())
                    {
                        Console.WriteLine("Failed to access the SAM AV");
                        break;
                    }

                    if (!device.SamAv.HostAuth())
                    {
                        Console.WriteLine("Failed to get authenticated onto the SAM AV");
                        break;
                    }

                    if (!device.SamAv.RestoreFactoryDefaults())
                    {
                        Console.WriteLine("Failed to blank the SAM AV");
                        break;
                    }

                    success = true;
                    break;

                case Action.Hash:
                    byte[] msg = ReadRawFile(inputFiles[0]);
                    byte[] digest;

                    // The hash algorithm is passed to the device as the byte value of
                    // PkiHash.Sha256, and the device computes the digest.
                    if (!device.SamAv.PkiGenerateHash((byte)PkiHash.Sha256, msg, out digest))
                    {
                        Console.WriteLine("Failed to calculate hash");
                        break;
                    }

                    Console.WriteLine(String.Format("{0}({1})= {2}", "SHA256", inputFiles[0], BinConvert.tohex(digest)));
                    success = true;

                    break;

                case Action.Sign:
                    // The whole input file goes to the device as the message, along with the key
                    // slot and the hash identifier.
                    msg = ReadRawFile(inputFiles[0]);
                    byte[] sign;

                    if (!device.SamAv.PkiGenerateSignature(programParameters.keyIndex, (byte)PkiHash.Sha256, msg, out sign))
                    {
                        Console.WriteLine("Failed to perform RSA signature");
                        break;
                    }

                    success = true;

                    // Under --dump the signature is printed as hex, and the early break skips the
                    // file write.
                    if (outputFiles == null)
                    {
                        Console.WriteLine(BinConvert.ToHex(sign));
                        quiet = true;
                        break;
                    }

                    try
                    {
                        // The signature file holds raw bytes with no encoding, the same form
                        // verify later reads back from its second input file.
                        WriteRawFile(outputFiles[0], sign);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Failed to write the signature into file {0}", outputFiles[0]);
                        Console.WriteLine("Error message: {0}", e.Message);
                        success = false;
                        break;
                    }

                    break;

                case Action.Verify:
                    msg = ReadRawFile(inputFiles[0]);
                    sign = ReadRawFile(inputFiles[1]);

                    // The data file is passed first and the signature second, matching the order
                    // of the two input names.
                    if (!device.SamAv.PkiVerifySignature(programParameters.keyIndex, (byte)PkiHash.Sha256, msg, sign))
                    {
                        Console.WriteLine("Failed to verify RSA signature");
                        break;
                    }
                    else
                    {
                        success = true;
                        Console.WriteLine("Verification OK");
                    }

                    break;

                case Action.Keygen:
                    // Printed before the call so the user sees why the command pauses during key
                    // generation.
                    Console.WriteLine("Generating RSA key, please wait (this may take a while)...");

                    if (!device.SamAv.PkiGenRsa(programParameters.keyIndex))
                    {
                        Console.WriteLine("RSA key generation failed");
                        break;
                    }

                    success = true;
                    break;

                case Action.GetPub:
                    byte[] der;
                    if (!device.SamAv.PkiGetPublicKey(programParameters.keyIndex, out der))
                    {
                        Console.WriteLine("Failed to read the RSA public key from the device");
                    }
                    else
                    {
                        success = true;

                        // The public key bytes from the device are wrapped under the PUBLIC KEY
                        // label.
                        string pem = PEM.Create("PUBLIC KEY", der);
                        if (outputFiles == null)
                        {
                            Console.WriteLine(pem);
                            quiet = true;
                        }
                        else
                        {
                            try
                            {
                                WriteTextFile(outputFiles[0], pem);
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("Failed to write the public key into file {0}", outputFiles[0]);
                                Console.WriteLine("Error message: {0}", e.Message);
                                success = false;
                                break;
                            }
                        }
                    }

                    break;

                case Action.GetPri:
                    byte[] pri;
                    if (!device.SamAv.PkiGetPrivateKey(programParameters.keyIndex, out pri))
                    {
                        Console.WriteLine("Failed to read the RSA private key from the device");
                    }
                    else
                    {
                        success = true;

                        // The private key bytes from the device are wrapped under the RSA PRIVATE
                        // KEY label before they are printed or written.
                        string pem = PEM.Create("RSA PRIVATE KEY", pri);
                        if (outputFiles == null)
                        {
                            Console.WriteLine(pem);
                            quiet = true;
                        }
                        else
                        {
                            try
                            {
                                WriteTextFile(outputFiles[0], pem);
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("Failed to write the private key into file {0}", outputFiles[0]);
                                Console.WriteLine("Error message: {0}", e.Message);
                                success = false;
                                break;
                            }
                        }
                    }

                    break;

                case Action.SetKey:
                    // LoadFromPem returns null when the file holds no readable RSA private key,
                    // and the check below turns that into a failed action.
                    RSAPrivateKey priKey = RSAPrivateKey.LoadFromPem(inputFiles[0]);
                    if (priKey == null)
                    {
                        Console.WriteLine("Failed to read the RSA private key from the input file");
                        break;
                    }

                    if (!device.SamAv.PkiSetPrivateKey(programParameters.keyIndex, priKey))
                    {
                        Console.WriteLine("Failed to write the RSA private key from the device");
                        break;
                    }

                    success = true;
                    break;

                default:
                    Console.WriteLine("Unsupported action for SamAv");
                    break;
            }

            return success;
        }
    }
}
