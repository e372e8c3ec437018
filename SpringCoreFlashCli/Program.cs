/*
 * Reads command-line options into a single chosen action plus settings, then carries out that
 * action against a firmware file or a connected device. The option callbacks lower in the class
 * fill the private fields, and main reads them once StartupCommon(args, false) has returned true.
 * The three file actions read the whole firmware file first. Metadata and details are printed from
 * it, and flashing sends it to the device's DFU interface. Device actions call into device.Dfu to
 * reset into DFU mode, read the context, read a memory range back into a file, or force a reflash.
 * Each failure exits through CleanupCommon with a specific ExitCode.
 */
using SpringCard.LibCs;
using SpringCard.SpringCore.Direct;
using System;
using System.Collections.Generic;
using System.IO;

namespace SpringCoreFlashCli
{
    class Program : SpringCoreDirectCli.SpringCoreProgram
    {
        /// <summary>
        /// Starts as Unknown so that AfterParseArgs can reject a command line that names no action.
        /// Every action option overwrites it, so the last one given wins.
        /// </summary>
        private Action action = Action.Unknown;
        private string inputFileName;
        private string outputFileName;
        /// <summary>
        /// Set by --filename, --escape and --single. They only change how the --file-meta text is
        /// printed, and singleFlag also stops the final CleanupCommon call on success.
        /// </summary>
        private bool filenameFlag = false;
        private bool escapeFlag = false;
        private bool singleFlag = false;
        /// <summary>
        /// Passed unchanged as the last argument of Dfu.Write. It stays 0xFF unless --old-protocol
        /// sets it to 0.
        /// </summary>
        private byte maxProtocolVersion = 0xFF;
        /// <summary>
        /// Already true by default, so -R/--force-reset changes nothing. Only --no-force-reset or
        /// --dont-force-reset (code 8) turn it off.
        /// </summary>
        private bool resetAfterWrite = true;
        /// <summary>
        /// Filled from --begin and --end. ReadBackDevice needs begin strictly below end, so both
        /// left at 0 are rejected.
        /// </summary>
        private long readbackBeginAddress = 0;
        private long readbackEndAddress = 0;
        

        /// <summary>
        /// The work main performs, picked by OnParseArg. Unknown means no action option was seen.
        /// </summary>
        enum Action
        {
            Unknown,
            DumpFileMeta,
            DumpFileDetails,
            GetDeviceContext,
            FlashDevice,
            ResetDeviceInDfu,
            ReadBackDevice,
            ForceReflash,
}

        /// <summary>
        /// Runs the instance method so that the option callbacks and main share the same field
        /// state.
        /// </summary>
        public static void Main(string[] args)
        {
            Program program = new Program();
            program.main(args);
        }
        /// <summary>
        /// Bails out silently if common startup fails. Otherwise it sends file-based actions down
        /// one branch and device-only actions down the other, and ends with a success cleanup.
        /// </summary>
        void main(string[] args)
        {
            if(!StartupCommon(args, false))
                return;

            // These three actions all need the input file, so its existence is checked once here
            // before any branch reads it.
            if (action == Action.FlashDevice || action == Action.DumpFileMeta || action == Action.DumpFileDetails)
            {
                if (!File.Exists(inputFileName))
                {
                    logger.fatal("Firmware file not found!");
                    CleanupCommon(ExitCode.FileNotFound);
                    return;
                }

                var bin = File.ReadAllBytes(inputFileName);

                if (action == Action.DumpFileMeta)
                {
                    UInt32 address;
                    byte[] content;

                    // Looks for the DFU part covering everything in the file. Only the returned
                    // content is used to build the metadata text, and a file without such a part
                    // exits with FileInvalid.
                    if (!DirectDevice.DFUI.FindDfuPart(bin, DirectDevice.DFUI.DfuPart.All, out address, out content))
                    {
                        CleanupCommon(ExitCode.FileInvalid);
                        return;
                    }

                    string meta;
                    if (filenameFlag)
                    {
                        meta = DirectDevice.DFUI.GetDfuMeta(content, Path.GetFileName(inputFileName));
                    }
                    else
                    {
                        meta = DirectDevice.DFUI.GetDfuMeta(content);
                    }
                    // Escapes double quotes so the text can be embedded in a quoted string. For
                    // example, Name="X" becomes Name=\"X\".
                    if (escapeFlag)
                    {
                        meta = meta.Replace("\"", "\\\"");
                    }
                    // Joins lines with one space after trimming each. For example, "A=1\n  B=2\n"
                    // splits into "A=1", "  B=2" and "", which prints "A=1 B=2 " followed by a
                    // newline.
                    if (singleFlag)
                    {
                        var lines = meta.Split('\n');
                        for (int i = 0; i < lines.Length; i++)
                        {
                            if (i > 0)
                                Console.Write(" ");
                            Console.Write(lines[i].Trim());
                        }
                        Console.WriteLine();
                    }
                    else
                    {
                        Console.WriteLine(meta);
                    }
                }
                else if (action == Action.DumpFileDetails)
                {
                    if (!DirectDevice.DFUI.DumpDfuDetails(bin))
                    {
                        CleanupCommon(ExitCode.FileInvalid);
                        return;
                    }
                }
                else if (action == Action.FlashDevice)
                {
                    //
                    // Make sure PC/SC and RDR are stopped
                    // (else the connection to the device might be in 'secured' mode and refuse the DFU command)
                    //
                    if ((accessMode != AccessMode.PcscControl) && (accessMode != AccessMode.PcscTransmit))
                    {
                        // The two control exchanges below only log a warning when they fail, so
                        // flashing goes ahead either way.
                        logger.info("Stopping PC/SC operations");
                        if (!device.Exchange(DirectDevice.CLA.Control, 0x22, new byte[] { 0xFF }))
                        {
                            logger.warning("Failed to Stop CCID slots (this is not an error if CCID was not running)");
                        }

                        logger.info("Stopping RDR operations");
                        if (!device.Exchange(DirectDevice.CLA.Control, 0xA0, null))
                        {
                            logger.warning("Failed to Stop RDR (this is not an error if the RDR mode was not active)");
                        }
                    }

                    bool alreadyUpToDate;

                    // A false return ends with UnknownError. On success, alreadyUpToDate tells
                    // whether anything was actually written, which only changes the message
                    // printed.
                    if (!device.Dfu.Write(bin, resetAfterWrite, out alreadyUpToDate, maxProtocolVersion))
                    {
                        Console.WriteLine("Failed to write the firmware!");
                        CleanupCommon(ExitCode.UnknownError);
                        return;
                    }
                    else if (alreadyUpToDate)
                    {
                        Console.WriteLine("The device was already up-to-date");
                    }
                    else
                    {
                        Console.WriteLine("The new firmware has been written into the device");
                    }
                }
            }
            else
            {
                // These actions need no input file and talk to the device directly.
                if (action == Action.ResetDeviceInDfu)
                {
                    if (!device.Dfu.ResetInDFU())
                    {
                        CleanupCommon(ExitCode.DeviceExchangeFailed);
                        return;
                    }
                }
                else
                {
                    if (action == Action.GetDeviceContext)
                    {
                        // An exchange failure and a failure to interpret the context are reported
                        // with different exit codes. When both succeed, the raw context bytes are
                        // also printed as hex.
                        if (!device.Dfu.ReadContext(out byte[] context))
                        {
                            CleanupCommon(ExitCode.DeviceExchangeFailed);
                            return;
                        }
                        if (!DirectDevice.DFUI.DumpContext(context))
                        {
                            CleanupCommon(ExitCode.UnknownError);
                            return;
                        }
                        Console.WriteLine(BinConvert.ToHex(context));
                    }
                    else if (action == Action.ReadBackDevice)
                    {
                        // Rejects an empty or reversed range before touching the device. For
                        // example, begin 0x1000 with end 0x1000 is refused with BadArguments.
                        if (readbackBeginAddress >= readbackEndAddress)
                        {
                            Console.WriteLine("Please check your [begin] and [end] parameters!");
                            CleanupCommon(ExitCode.BadArguments);
                            return;
                        }
                        if (!device.Dfu.ReadBackToFile(outputFileName, readbackBeginAddress, readbackEndAddress))
                        {
                            CleanupCommon(ExitCode.UnknownError);
                            return;
                        }

                    }
                    else if (action == Action.ForceReflash)
                    {
                        if (!device.Dfu.ForceReflash())
                        {
                            CleanupCommon(ExitCode.DeviceExchangeFailed);
                            return;
                        }
                    }
                    else
                    {
                        Console.WriteLine("Invalid action");
                        CleanupCommon(ExitCode.BadArguments);
                        return;
                    }
                }
            }

            // With --single the success cleanup is skipped, so only the joined metadata line
            // appears.
            if (!singleFlag)
                CleanupCommon(ExitCode.Success);
        }

        /// <summary>
        /// Gets the option code (a letter, or a small number for long-only options) and its
        /// argument if it has one. It sets the matching field and returns false for codes it does
        /// not handle.
        /// </summary>
        protected override bool OnParseArg(int c, string arg)
        {
            switch(c)
            {
                case 'f':
                    action = Action.FlashDevice;
                    inputFileName = arg;
                    break;
                case 'r':
                    action = Action.ResetDeviceInDfu;
                    break;
                case 'c':
                    action = Action.GetDeviceContext;
                    break;
                // Numeric codes 1, 2, 6, 7, 8 and 9 come only from the long options registered in
                // OverrideArgsOptions. The two file-dump actions also set dontDetectDevice,
                // because they work on the file alone.
                case 1:
                    action = Action.DumpFileMeta;
                    dontDetectDevice = true;
                    inputFileName = arg;
                    break;
                case 2:
                    action = Action.DumpFileDetails;
                    dontDetectDevice = true;
                    inputFileName = arg;
                    break;
                case 6:
                    action = Action.ReadBackDevice;
                    outputFileName = arg;
                    break;
                case 7:
                    action = Action.ForceReflash;
                    break;
                case 9:
                    // The text is parsed by ParseHexInt32, and the result is stored in a long so
                    // it can be compared with the end address.
                    readbackBeginAddress = BinConvert.ParseHexInt32(arg);
                    break;
                case 'e':
                    readbackEndAddress = BinConvert.ParseHexInt32(arg);
                    break;
                case 'O':
                    maxProtocolVersion = 0;
                    break;
                case 'R':
                    resetAfterWrite = true;
                    break;
                case 8:
                    resetAfterWrite = false;
                    break;
                case 'F':
                    filenameFlag = true;
                    break;
                case 'S':
                    singleFlag = true;
                    break;
                case 'E':
                    escapeFlag = true;
                    break;
                // Returning false hands an unrecognized code back to the caller.
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Runs after every option has been handled. A missing action stops the program with a
        /// message before main does any work.
        /// </summary>
        protected override bool AfterParseArgs(string[] args, int optind)
        {
            if (action == Action.Unknown)
            {
                Console.WriteLine("Unknown action");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps long option names to the codes OnParseArg switches on. Several names share a code,
        /// for example --file and --firmware both give 'f', and --begin and --begin-addr both give
        /// 9.
        /// </summary>
        protected override void OverrideArgsOptions(ref List<LongOpt> options)
        {
            options.Add(new LongOpt("file-meta", Argument.Required, null, 1));
            options.Add(new LongOpt("file-details", Argument.Required, null, 2));
            options.Add(new LongOpt("file", Argument.Required, null, 'f'));
            options.Add(new LongOpt("firmware", Argument.Required, null, 'f'));
            options.Add(new LongOpt("reflash", Argument.None, null, 7));
            options.Add(new LongOpt("readback", Argument.Required, null, 6));
            options.Add(new LongOpt("begin", Argument.Required, null, 9));
            options.Add(new LongOpt("begin-addr", Argument.Required, null, 9));            
            options.Add(new LongOpt("end", Argument.Required, null, 'e'));
            options.Add(new LongOpt("end-addr", Argument.Required, null, 'e'));            
            options.Add(new LongOpt("context", Argument.None, null, 'c'));
            options.Add(new LongOpt("single", Argument.None, null, 'S'));
            options.Add(new LongOpt("escape", Argument.None, null, 'E'));
            options.Add(new LongOpt("filename", Argument.None, null, 'F'));
            options.Add(new LongOpt("old-protocol", Argument.None, null, 'O'));
            options.Add(new LongOpt("reset-dfu", Argument.None, null, 'r'));
            options.Add(new LongOpt("force-reset", Argument.None, null, 'R'));
            options.Add(new LongOpt("no-force-reset", Argument.None, null, 8));
            options.Add(new LongOpt("dont-force-reset", Argument.None, null, 8));
        }

        /// <summary>
        /// Appends this program's short options to the common option string.
        /// </summary>
        protected override void OverrideArgsString(ref string optstring)
        {
            // A colon after a letter means that option takes an argument: f and e do, the
            // others are flags (-b is the common --bench, so --begin has no short letter).
            optstring += "f:crOSEFe:RN";
        }

        /// <summary>
        /// Prints the ASCII-art title. The verbatim strings keep the backslash-free art exactly as
        /// written.
        /// </summary>
        protected override void Banner()
        {
            Console.WriteLine(@" _____         _         _____             _____ _         _   ");
            Console.WriteLine(@"|   __|___ ___|_|___ ___|     |___ ___ ___|   __| |___ ___| |_ ");
            Console.WriteLine(@"|__   | . |  _| |   | . |   --| . |  _| -_|   __| | .'|_ -|   |");
            Console.WriteLine(@"|_____|  _|_| |_|_|_|_  |_____|___|_| |___|__|  |_|__,|___|_|_|");
            Console.WriteLine(@"      |_|           |___|                                      ");
        }

        /// <summary>
        /// Lists the usual flashing command, then the file inspection and readback forms. It ends
        /// by adding the shared options text.
        /// </summary>
        protected override void Usage()
        {
            Console.WriteLine();
            Console.WriteLine("  " + AppInfo.Name + " --file <FIRMWARE FILE> [OPTIONS]");
            Console.WriteLine();
            Console.WriteLine("  <FILE> must be a valid firmware file (.bin) provided by Northwind");
            Console.WriteLine();

            ConsoleTitle("Advanced uses:");
            Console.WriteLine();
            Console.WriteLine("Show the file's meta-data");
            Console.WriteLine("  " + AppInfo.Name + " --file-meta <FIRMWARE FILE>");
            Console.WriteLine();
            Console.WriteLine("Show the file's details");
            Console.WriteLine("  " + AppInfo.Name + " --file-details <FIRMWARE FILE>");
            Console.WriteLine();
            Console.WriteLine("Read back the device's memory into a file");
            Console.WriteLine("  " + AppInfo.Name + " --readback <FILE> --begin <ADDRESS> --end <ADDRESS>");
            Console.WriteLine();

            Usage_Common(true);
        }
    }
}
