/*
 * Command-line tool that runs one action per invocation against a SpringCore device. The actions
 * read information, statistics, registers, battery and bootloader data; manage authentication
 * keys, the date and time, fuses and the factory configuration; and create or verify the
 * authenticity Seal with a local key file, a REST signature server or a SAM in a PC/SC reader.
 * Main builds a Program and calls main, which first needs StartupCommon from the base class to
 * succeed. The overridden option hooks fill the instance fields that main later reads. main then
 * opens the SAM if needed, derives and diversifies the secret key, and runs one switch on the
 * chosen action. Finally it closes the device and exits with Success or DeviceSEOperationFailed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

using SpringCard.LibCs;
using SpringCard.PCSC;
using SpringCard.PCSC.CardHelpers;
using SpringCard.SpringCore.Direct;
namespace SpringCoreDirectCli
{
    /// <summary>
    /// Holds every parsed option as an instance field. OnParseArg fills option values, and
    /// AfterParseArgs reads the positional action word and its parameters. main acts on both.
    /// </summary>
    class Program : SpringCoreProgram
    {
        /// <summary>
        /// Codes for long options that have no short letter. Starting at 512 keeps them apart from
        /// the single-character codes of the letters in OverrideArgsString. IGNORE uses 767, which
        /// is still in the same range.
        /// </summary>
        const int DATE = 512;
        const int TIME = 513;
        const int NO_NAMES = 514;
        const int URL = 515;
        const int LOGIN = 516;
        const int PASSWORD = 517;
        const int FACTORY = 518;
        const int MACHINE = 519;
        const int ORDER = 520;
        const int BATCH = 521;
        const int PRODUCT = 522;
        const int NO_DIV = 523;
        const int IGNORE = 767;

        /// <summary>
        /// One value per dispatchable action. Several command words map to the same value; for
        /// example, auth-key and auth-pass both give AuthenticateAes. Unknown is the value before
        /// AfterParseArgs sets one.
        /// </summary>
        protected enum Action
        {
            Unknown = 0,
            SelfTest,
            SealCreateServerTest,
            SerialNumber,
            Informations,
            Statistics,
            BatteryState,
            BootloaderFlags,
            DumpConsts,
            DumpConfig,
            DumpTemplates,
            SealCreate,
            SealCreateServer,
            SealCreateSam,
            SealVerify,
            SealVerifySam,
            SealCreateFile,
            SealVerifyFile,
            SealSubject,
            SealSet,
            SealGet,
            SealErase,
            DateTimeGet,
            DateTimeSet,
            AuthenticateFactory,
            AuthenticateAes,
            AuthenticateEcdh,
            ChangeKeyAes,
            GenerateKeyEcdh,
            PassToKeyAes,
            ResetAuthentication,
            LoadDefaults,
            SaveDefaults,
            LockFuses,
            UnlockFuses,
            BlankStats,
            Blank,
            BlankSerno,
            BlankAll,
            Wink,
            Apply,
            Reset,
            Shutdown
        }

        protected Action action;
        /// <summary>
        /// Set by -F. In the code here it only changes what Usage prints.
        /// </summary>
        bool weAreInFactory = false;
        /// <summary>
        /// Set by --no-div or its aliases. When true, main uses the secret key exactly as given in
        /// hex, or exactly as hashed from the passphrase.
        /// </summary>
        bool dontDiversicateSecrets = false;
        bool forceFileOverWrite = false;
        /// <summary>
        /// Switches keyForJson, quoteForJson and DumpOutput between key=value lines and a JSON
        /// object.
        /// </summary>
        bool jsonOutput = false;
        /// <summary>
        /// Set by -d. When true, AfterParseArgs collects no output file names, so actions that
        /// accept an OUTPUT print to the console instead.
        /// </summary>
        bool dumpOutput = false;
        /// <summary>
        /// When set, the register and data read loops skip a failing index instead of stopping or
        /// reporting it.
        /// </summary>
        bool ignoreErrors = false;
        /// <summary>
        /// Bit mask built by the lock-* action words and passed to LockFuses. It starts at zero.
        /// </summary>
        byte lockFusesParameter = 0;
        /// <summary>
        /// PEM key file for Seal creation or verification, and also the argument to
        /// AuthenticateFactory. The Seal actions fall back to a config-file entry when it is null
        /// or empty.
        /// </summary>
        string keyFileName = null;

        /// <summary>
        /// PC/SC reader that holds the SAM. Null means main uses its default wildcard pattern.
        /// OnParseArg limits the key index to 0 or 1.
        /// </summary>
        string samReaderName = null;
        int samKeyIndex = 1;

        /// <summary>
        /// Manufacturing details copied into the Seal server request. An empty productCode is
        /// replaced by the device hardware reference.
        /// </summary>
        int factoryId = 0;
        int machineId = 0;
        string productCode = "";
        string orderCode = "";
        string batchNumber = "";

        /// <summary>
        /// Seal server endpoint and credentials. Each one left null or empty is read from the
        /// config file before use.
        /// </summary>
        string serverUrl = null;
        string serverLogin = null;
        string serverPassword = null;

        /// <summary>
        /// User or admin selector set by AfterParseArgs. Its byte value is also the last byte of
        /// the diversification input in main.
        /// </summary>
        DirectDevice.KeySelect authKeySelect = 0;
        /// <summary>
        /// 16-byte AES key, given in hex or derived from secretPassPhrase in main. Once main has
        /// run its derivation steps, this field holds the key that is actually used.
        /// </summary>
        byte[] secretKey = null;
        string secretPassPhrase = null;
        /// <summary>
        /// 32-byte ECDH private key for auth-ecdh. The word BLANK produces a random one.
        /// </summary>
        byte[] privateKey = null;

        /// <summary>
        /// Filled by AfterParseArgs with exactly the number of names the action needs. outputFiles
        /// stays null when the action has no output or --dump is set.
        /// </summary>
        string[] inputFiles;
        string[] outputFiles;

        /// <summary>
        /// showNames (-n) turns names on for the constants, configuration and template dumps.
        /// hideNames (--no-names) turns them off for statistics, where names are the default.
        /// </summary>
        bool showNames = false;
        bool hideNames = false;

        /// <summary>
        /// Set by --utc. When false, datetime-get converts the device clock to local time, and
        /// datetime-set converts the entered local time to UTC before writing.
        /// </summary>
        bool useUtcNotLocal = false;

        /// <summary>
        /// Year, month and day from --date, and hour, minute and second from --time. Each stays
        /// null when its option was not given.
        /// </summary>
        int[] inputDate = null;
        int[] inputTime = null;

        /// <summary>
        /// Entry point. All the work happens in the instance method main.
        /// </summary>
        public static void Main(string[] args)
        {
            Program prog = new Program();

            prog.main(args);
        }

        /// <summary>
        /// In JSON mode the text is wrapped in double quotes; in text mode it is returned
        /// unchanged. This lets the same formatting code serve both outputs.
        /// </summary>
        private string quoteForJson(string n)
        {
            if (jsonOutput)
            {
                return string.Format("\"{0}\"", n);
            }
            else
                return n;
        }

        /// <summary>
        /// The key of an output line with its separator: "key": in JSON mode, key= in text mode.
        /// </summary>
        private string keyForJson(string k)
        {
            return quoteForJson(k) + (jsonOutput ? ": " : "=");
        }

        /// <summary>
        /// Runs the selected action once StartupCommon has accepted the arguments. Each action case
        /// prints its own failure message and breaks with success still false. Any such failure
        /// therefore ends with exit code DeviceSEOperationFailed.
        /// </summary>
        protected void main(string[] args)
        {
            // StartupCommon returns false when startup cannot go on. In that case nothing else in
            // this method runs.
            if (!StartupCommon(args))
                return;

            bool success = false;

            // ---
            // ---
            // Common preparations when we will interact with the Direct device

            // --- SAM
            SamAV sam = null;
            // Only the two SAM actions open a PC/SC reader. seal-create-sam-test also reaches this
            // block, because it maps to SealCreateSam.
            if ((action == Action.SealCreateSam) || (action == Action.SealVerifySam))
            {
                // Without --reader, a wildcard pattern is used and resolved to a real reader name
                // just below.
                if (samReaderName == null)
                {
                    samReaderName = "SpringCard*Contact *";
                }

                // A name containing * is a pattern: SCARD.ReaderLike returns a matching reader
                // name, or null when none matches. A plain name must exist exactly as given.
                if (samReaderName.Contains("*"))
                {
                    string found = SCARD.ReaderLike(samReaderName);
                    if (found == null)
                    {
                        Console.WriteLine("No PC/SC reader matching \"{0}\"", samReaderName);
                        // Each SAM setup failure exits at once with a SAM-specific exit code,
                        // without reaching the action switch.
                        CleanupCommon(ExitCode.SamReaderNotFound);
                        return;
                    }
                    samReaderName = found;
                }
                else
                {
                    if (!SCARD.ReaderExists(samReaderName))
                    {
                        Console.WriteLine("PC/SC reader \"{0}\" not found", samReaderName);
                        CleanupCommon(ExitCode.SamReaderNotFound);
                        return;
                    }
                }

                SCardChannel samChannel;

                logger.trace("Opening PC/SC reader \"{0}\" for SAM", samReaderName);
                // The channel is opened by reader name first and only then checked for a card.
                samChannel = new SCardChannel(samReaderName);

                if (!samChannel.CardPresent)
                {
                    Console.WriteLine("No SAM in reader \"{0}\"", samReaderName);
                    CleanupCommon(ExitCode.SamNotFound);
                    return;
                }

                // An exclusive connection keeps other PC/SC clients off the SAM while it hashes,
                // signs or verifies.
                if (!samChannel.ConnectExclusive())
                {
                    Console.WriteLine("Failed to connect to the SAM");
                    CleanupCommon(ExitCode.SamNotFound);
                    return;
                }

                sam = new SamAV(samChannel);

                logger.debug("Reading SAM version");
                // ReadVersion serves as the compliance check. A card that does not answer it is
                // rejected with SamNotFound.
                if (!sam.ReadVersion())
                {
                    Console.WriteLine("The card in the reader \"{0}\" does not appear to be a compliant SAM", samReaderName);
                    CleanupCommon(ExitCode.SamNotFound);
                    return;
                }
            }

            // --- Secret passphrase
            if ((secretKey == null) && (secretPassPhrase != null))
            {
                // The passphrase becomes a key by taking the first 16 bytes of its SHA-256 hash.
                // This runs only while secretKey is still null, so a hex key from auth-key or
                // change-key takes precedence. The passphrase is then dropped, so only the key
                // remains.
                secretKey = BinUtils.Copy(SHA256.Hash(secretPassPhrase), 0, 16);
                secretPassPhrase = null;

                logger.debug("PassPhrase->SecretKey computed");
            }

            // --- Secret diversication
            if ((secretKey != null) && (!dontDiversicateSecrets))
            {
                // Diversification runs after the passphrase step, so a passphrase-derived key is
                // diversified as well. It reads the device serial number, so it needs an open
                // device.
                logger.trace("Diversicate secret");

                string serno = device.GetSerialNumber();

                // Input layout: the byte 0x01, then the serial number decoded from hex, then the
                // key selector byte. For a serial number of 8 hex digits this is 1 + 4 + 1 = 6
                // bytes.
                byte[] diversification = new byte[0];
                diversification = BinUtils.Concat(diversification, (byte)0x01);
                diversification = BinUtils.Concat(diversification, BinConvert.HexToBytes(serno));
                diversification = BinUtils.Concat(diversification, (byte)authKeySelect);

                logger.debug("Diversification input={0}", BinConvert.ToHex(diversification));

                // The diversified key is an HMAC-SHA256 over that input, keyed with the base key
                // and cut to 16 bytes. Because the selector byte differs, user and admin keys
                // derived from the same secret differ too.
                secretKey = BinUtils.Copy(SHA256.HMAC(secretKey, diversification), 0, 16);

                logger.debug("Diversified SecretKey computed");
            }

            // ---
            // ---
            // ACTIONS

            switch (action)
            {
                case Action.SelfTest:

                    // Runs only the library self-test. AfterParseArgs sets dontDetectDevice for
                    // this action, so no device is read here.
                    if (!Library.SelfTest())
                    {
                        Console.WriteLine("Failed!");
                        break;
                    }
                    success = true;
                    break;

                case Action.SerialNumber:

                    string serno = device.GetSerialNumber();
                    // In quiet mode only the bare serial number is printed; otherwise the line
                    // reads serno= followed by the number.
                    if (quiet)
                        Console.WriteLine(serno);
                    else
                        Console.WriteLine(string.Format("serno={0}", serno));
                    // quiet is set to true together with success, as in the other read actions
                    // that print their own output.
                    success = quiet = true;
                    break;

                case Action.Informations:

                    logger.trace("Reading informations...");

                    List<string> info_lines = new List<string>();
                    // The counter is 16-bit so the loop can pass 0xFF and end; a byte counter
                    // would wrap to 0 and never stop. Each id is cast to a byte for the request.
                    for (UInt16 id = 0x00; id <= 0xFF; id++)
                    {
                        byte[] info_raw = null;
                        if (!device.Control.GetData((byte)id, out info_raw))
                        {
                            // With --ignore-errors a failing id is skipped silently. Otherwise a
                            // failure on id 0 is reported and the loop goes on. A failure on any
                            // later id is reported and ends the loop, keeping the lines already
                            // read.
                            if (ignoreErrors)
                                continue;

                            Console.WriteLine("Get data {0:X02} failed", id);
                            if (id > 0)
                                break;
                            continue;
                        }

                        // Ids that answer with no data are left out of the output.
                        if ((info_raw == null) || (info_raw.Length == 0))
                            continue;

                        string k = null, v = null;
                        UInt64 i = 0;
                        // FormatEntry turns the raw bytes into a name k and either a text value v
                        // or a numeric value i.
                        DirectDevice.GetData.FormatEntry((byte)id, info_raw, out k, out v, out i);

                        // An empty text value means the entry is numeric, and i is printed
                        // unquoted. Otherwise v is printed, quoted in JSON mode; in text mode a
                        // line reads like Name=text.
                        if (string.IsNullOrEmpty(v))
                            info_lines.Add(string.Format("{0}{1}", keyForJson(k), i));
                        else
                            info_lines.Add(string.Format("{0}{1}", keyForJson(k), quoteForJson(v)));
                    }

                    // DumpOutput prints whatever lines were collected, so a loop ended early by an
                    // error still prints its partial list.
                    DumpOutput(info_lines);

                    success = quiet = true;
                    break;

                case Action.Statistics:

                    logger.trace("Reading statistics...");

                    List<string> stats_lines = new List<string>();
                    // Statistics are registers 0x400 to 0x4FF. Unlike the info loop, any read
                    // error without --ignore-errors stops this loop at once.
                    for (UInt16 reg = 0x400; reg <= 0x4FF; reg++)
                    {
                        byte[] value_raw = null;
                        if (!device.Control.ReadRegister(reg, out value_raw))
                        {
                            if (ignoreErrors)
                                continue;

                            Console.WriteLine("Read register {0:X04} failed", reg);
                            break;
                        }

                        // Only 4-byte values are reported; values of any other length are skipped.
                        if ((value_raw == null) || (value_raw.Length != 4))
                            continue;

                        // The default key is the low byte of the address in hex; for example,
                        // register 0x41A gives 1A. It is replaced by the register name unless
                        // --no-names was given.
                        string k = BinConvert.ToHex((byte)(reg & 0xff));
                        if (!hideNames)
                            k = DirectDevice.Statistics.GetRegisterName(reg);

                        // The four bytes become one 32-bit counter through BinUtils.ToDword and
                        // are printed unquoted.
                        UInt32 v = BinUtils.ToDword(value_raw);

                        stats_lines.Add(string.Format("{0}{1}", keyForJson(k), v));
                    }

                    DumpOutput(stats_lines);

                    success = quiet = true;
                    break;

                case Action.BatteryState:

                    logger.trace("Reading battery state...");

                    List<string> batt_lines = new List<string>();

                    // GetBatteryState returns null on failure. In that case only the error is
                    // printed and success stays false.
                    var batt = device.Control.GetBatteryState();
                    if (batt == null)
                    {
                        Console.WriteLine("Get battery state failed");
                        break;
                    }

                    batt_lines.Add(string.Format("{0}{1}", keyForJson("Level"), batt.Level));
                    batt_lines.Add(string.Format("{0}{1}", keyForJson("Accumulator"), batt.Accumulator));
                    batt_lines.Add(string.Format("{0}{1}", keyForJson("Current"), batt.Current));
                    // Voltage and temperature are formatted with the en-US culture, so the decimal
                    // separator is always a point and the JSON numbers stay valid. For example, a
                    // voltage of 3.7 prints as 3.70 and a temperature of 25 prints as 25.0.
                    batt_lines.Add(string.Format(new CultureInfo("en-US"), "{0}{1:##0.00}", keyForJson("Voltage"), batt.Voltage));
                    batt_lines.Add(string.Format(new CultureInfo("en-US"), "{0}{1:##0.0}", keyForJson("Temperature"), batt.Temperature));

                    DumpOutput(batt_lines);

                    success = quiet = true;
                    break;

                case Action.BootloaderFlags:

                    logger.trace("Reading bootloader flags...");

                    List<string> flags_lines = new List<string>();

                    // A null result means the read failed. Boolean flags below are printed as 1 or
                    // 0, so they read the same in text and JSON.
                    var flags = device.Control.GetBootloaderFlags();
                    if (flags == null)
                    {
                        Console.WriteLine("Get bootloader flags failed");
                        break;
                    }

                    flags_lines.Add(string.Format("{0}{1}", keyForJson("Version"), flags.Version));
                    flags_lines.Add(string.Format("{0}{1}", keyForJson("Timeout"), flags.Timeout));
                    flags_lines.Add(string.Format("{0}{1}", keyForJson("Present"), flags.Present ? 1 : 0));
                    flags_lines.Add(string.Format("{0}{1}", keyForJson("ColdReset"), flags.ColdReset ? 1 : 0));
                    flags_lines.Add(string.Format("{0}{1}", keyForJson("JustFlashed"), flags.JustFlashed ? 1 : 0));
                    flags_lines.Add(string.Format("{0}{1}", keyForJson("HasStorage"), flags.HasStorage ? 1 : 0));
                    flags_lines.Add(string.Format("{0}{1}", keyForJson("HasVegas"), flags.HasVegas ? 1 : 0));
                    flags_lines.Add(string.Format("{0}{1}", keyForJson("HasBattery"), flags.HasBattery ? 1 : 0));
                    flags_lines.Add(string.Format("{0}{1}", keyForJson("HasUsb"), flags.HasUsb ? 1 : 0));
                    flags_lines.Add(string.Format("{0}{1}", keyForJson("HasEthernet"), flags.HasEthernet ? 1 : 0));
                    flags_lines.Add(string.Format("{0}{1}", keyForJson("HasAesHW"), flags.HasAesHW ? 1 : 0));
                    // Addresses are printed as 0x plus eight hex digits and quoted in JSON,
                    // because JSON has no hex numbers. For example, 4096 prints as 0x00001000.
                    flags_lines.Add(string.Format("{0}{1}", keyForJson("FirmwareBegin"), quoteForJson(string.Format("0x{0:X08}", flags.FirmwareBegin))));
                    flags_lines.Add(string.Format("{0}{1}", keyForJson("FirmwareEnd"), quoteForJson(string.Format("0x{0:X08}", flags.FirmwareEnd))));
                    flags_lines.Add(string.Format("{0}{1}", keyForJson("RFU"), quoteForJson(string.Format("0x{0:X08}", flags.Rfu))));

                    DumpOutput(flags_lines);

                    success = quiet = true;
                    break;

                case Action.DumpConsts:

                    logger.trace("Reading constants...");

                    List<string> consts_lines = new List<string>();

                    // Constants are registers 0x100 to 0x1FF. Values of any non-zero length are
                    // printed as hex strings, quoted in JSON mode. A register name replaces the
                    // hex address only when -n is given.
                    for (UInt16 reg = 0x100; reg <= 0x1FF; reg++)
                    {
                        byte[] value_raw = null;
                        if (!device.Control.ReadRegister(reg, out value_raw))
                        {
                            if (ignoreErrors)
                                continue;

                            Console.WriteLine("Read register {0:X04} failed", reg);
                            break;
                        }

                        if ((value_raw == null) || (value_raw.Length == 0))
                            continue;

                        string k = BinConvert.ToHex((byte)(reg & 0xff));
                        if (showNames)
                            k = DirectDevice.Constants.GetRegisterName(reg);

                        string v = BinConvert.ToHex(value_raw);

                        consts_lines.Add(string.Format("{0}{1}", keyForJson(k), quoteForJson(v)));
                    }

                    DumpOutput(consts_lines);

                    success = quiet = true;
                    break;

                case Action.DumpConfig:

                    logger.trace("Reading configuration...");

                    List<string> conf_lines = new List<string>();

                    // Same loop as the constants dump, but over 0x200 to 0x2FF and using the
                    // configuration register names.
                    for (UInt16 reg = 0x200; reg <= 0x2FF; reg++)
                    {
                        byte[] value_raw = null;
                        if (!device.Control.ReadRegister(reg, out value_raw))
                        {
                            if (ignoreErrors)
                                continue;

                            Console.WriteLine("Read register {0:X04} failed", reg);
                            break;
                        }

                        if ((value_raw == null) || (value_raw.Length == 0))
                            continue;

                        string k = BinConvert.ToHex((byte)(reg & 0xff));
                        if (showNames)
                            k = DirectDevice.Configuration.GetRegisterName(reg);

                        string v = BinConvert.ToHex(value_raw);

                        conf_lines.Add(string.Format("{0}{1}", keyForJson(k), quoteForJson(v)));
                    }

                    DumpOutput(conf_lines);

                    success = quiet = true;
                    break;

                case Action.DumpTemplates:

                    logger.trace("Reading templates...");

                    List<string> templates_lines = new List<string>();
                    // Same loop again, over 0x300 to 0x3FF and using the template register names.
                    for (UInt16 reg = 0x300; reg <= 0x3FF; reg++)
                    {
                        byte[] value_raw = null;
                        if (!device.Control.ReadRegister(reg, out value_raw))
                        {
                            if (ignoreErrors)
                                continue;

                            Console.WriteLine("Read register {0:X04} failed", reg);
                            break;
                        }

                        if ((value_raw == null) || (value_raw.Length == 0))
                            continue;

                        string k = BinConvert.ToHex((byte)(reg & 0xff));
                        if (showNames)
                            k = DirectDevice.Templates.GetRegisterName(reg);

                        string v = BinConvert.ToHex(value_raw);

                        templates_lines.Add(string.Format("{0}{1}", keyForJson(k), quoteForJson(v)));
                    }

                    DumpOutput(templates_lines);

                    success = quiet = true;
                    break;

                case Action.BlankStats:

                    // LoadFactoryConfigEx takes a bit mask. blank-stats passes bit 0 alone, which
                    // is the value 1.
                    if (!device.Control.LoadFactoryConfigEx((1 << 0)))
                    {
                        Console.WriteLine("Failed!");
                        break;
                    }
                    success = true;
                    break;

                case Action.Blank:

                    // 0xFFDF is 0xFFFF with bit 5 cleared. Bit 5 is the single bit that
                    // blank-serno passes, so blank sends every bit except that one.
                    if (!device.Control.LoadFactoryConfigEx(0xFFDF))
                    {
                        Console.WriteLine("Failed!");
                        break;
                    }
                    success = true;
                    break;

                case Action.BlankSerno:

                    // (1 << 5) is 0x20, the only bit that blank leaves out of its mask.
                    if (!device.Control.LoadFactoryConfigEx((1 << 5)))
                    {
                        Console.WriteLine("Failed!");
                        break;
                    }
                    success = true;
                    break;

                case Action.BlankAll:

                    // All sixteen mask bits are set, so this sends everything that blank sends
                    // plus bit 5.
                    if (!device.Control.LoadFactoryConfigEx(0xFFFF))
                    {
                        Console.WriteLine("Failed!");
                        break;
                    }
                    success = true;
                    break;

                case Action.SealCreate:
                    // Without --key-file, the private key path comes from the config entry
                    // seal-create-private-key, which has a default file name.
                    if (String.IsNullOrEmpty(keyFileName))
                    {
                        keyFileName = configFile.ReadString("seal-create-private-key", "SpringCoreAuthenticitySeal.private.pem");
                    }

                    byte[] subject1;
                    // The subject is read from the device and then signed with the private key
                    // from the PEM file.
                    if (!device.Control.GetSealSubject(out subject1))
                    {
                        Console.WriteLine("Failed to get the subject of the Seal from the device");
                        break;
                    }

                    byte[] signature1 = DirectDevice.CreateSeal_PrivateFile(keyFileName, subject1);
                    if (signature1 == null)
                    {
                        Console.WriteLine("Failed to compute the signature of the Seal");
                        break;
                    }

                    // The new signature is checked with IsSealValid before writing, so a signature
                    // that does not verify is never written into the device.
                    if (!DirectDevice.IsSealValid(subject1, signature1))
                    {
                        Console.WriteLine("The computed Seal is invalid");
                        break;
                    }

                    if (!device.Control.WriteSealSignature(signature1))
                    {
                        Console.WriteLine("Failed to write the Seal into the device");
                        break;
                    }

                    success = true;
                    break;

                case Action.SealCreateServer:

                    // The URL, login and password each fall back to their config entry only when
                    // not given on the command line. An empty result is passed on unchanged.
                    if (String.IsNullOrEmpty(serverUrl))
                    {
                        serverUrl = configFile.ReadString("seal-create-server-url", "");
                    }

                    if (String.IsNullOrEmpty(serverLogin))
                    {
                        serverLogin = configFile.ReadString("seal-create-server-login", "");
                    }

                    if (String.IsNullOrEmpty(serverPassword))
                    {
                        serverPassword = configFile.ReadString("seal-create-server-password", "");
                    }

                    if (String.IsNullOrEmpty(productCode))
                    {
                        // Without --product-code, the device's hardware reference is sent as the
                        // product code.
                        productCode = device.GetHardwareReference();
                    }

                    byte[] subject2;
                    if (!device.Control.GetSealSubject(out subject2))
                    {
                        Console.WriteLine("Failed to get the subject of the Seal from the device");
                        break;
                    }

                    // The JSON request is built by hand. It carries the serial number, the subject
                    // as text, the product name and version from the device, and the factory and
                    // machine ids sent as strings. It also carries this computer's user domain,
                    // machine and user names, the batch, the order and the tool name.
                    string request = "";

                    request += "{";

                    request += String.Format("\"serno\":\"{0}\",", device.GetSerialNumber());
                    request += String.Format("\"subject\":\"{0}\",", StrUtils.ToStr(subject2));
                    request += String.Format("\"product_name\":\"{0}\",", device.GetProductName());
                    request += String.Format("\"product_code\":\"{0}\",", productCode);
                    request += String.Format("\"product_version\":\"{0}\",", device.GetVersion());
                    request += String.Format("\"factory_code\":\"{0}\",", factoryId);
                    request += String.Format("\"machine_code\":\"{0}\",", machineId);
                    request += String.Format("\"factory_name\":\"{0}\",", Environment.UserDomainName);
                    request += String.Format("\"machine_name\":\"{0}\",", Environment.MachineName);
                    request += String.Format("\"user_name\":\"{0}\",", Environment.UserName);
                    request += String.Format("\"batch_num\":\"{0}\",", batchNumber);
                    request += String.Format("\"order_code\":\"{0}\",", orderCode);
                    request += String.Format("\"software\":\"{0}\"", AppInfo.Name);

                    request += "}";

                    logger.trace("Invoking remote service at {0}", serverUrl);
                    logger.debug("login={0}", serverLogin);
                    // The password itself is never logged; when one is set, only eight asterisks
                    // appear.
                    logger.debug("password={0}", String.IsNullOrEmpty(serverPassword) ? "" : "********");
                    logger.trace("request={0}", request);

                    JSONObject json_response;
                    // Any exception from the REST call is logged and turned into a null response,
                    // so network errors take the same failure path as an empty reply.
                    try
                    {
                        var rest = new RestClient(serverUrl, serverLogin, serverPassword);
                        json_response = rest.POST_Json(null, request, "application/json");
                        logger.trace("response={0}", json_response.ToString());
                    }
                    catch (Exception e)
                    {
                        logger.error("Failed to contact remote server, URL={0}", serverUrl);
                        logger.error(e.Message);
                        json_response = null;
                    }

                    if (json_response == null)
                    {
                        Console.WriteLine("Failed to invoke the remote Seal signature service");
                        break;
                    }

                    // The service must return a signature field holding hex. A missing or empty
                    // field is treated as a failure.
                    string sealStr = json_response.GetString("signature");
                    if (String.IsNullOrEmpty(sealStr))
                    {
                        Console.WriteLine("The remote Seal signature service failed to compute the Seal");
                        break;
                    }

                    logger.trace("seal={0}", sealStr);

                    // The hex string is decoded, and those bytes are written to the device as the
                    // Seal.
                    byte[] signature2 = BinConvert.HexToBytes(sealStr);
                    if (!device.Control.WriteSealSignature(signature2))
                    {
                        Console.WriteLine("Failed to write the Seal into the device");
                        break;
                    }

                    success = true;
                    break;

                case Action.SealCreateServerTest:

                    // Tests the signature server with no device involved, because AfterParseArgs
                    // set dontDetectDevice for this word. The same config fallbacks apply as for
                    // seal-create-server.
                    if (String.IsNullOrEmpty(serverUrl))
                    {
                        serverUrl = configFile.ReadString("seal-create-server-url", "");
                    }

                    if (String.IsNullOrEmpty(serverLogin))
                    {
                        serverLogin = configFile.ReadString("seal-create-server-login", "");
                    }

                    if (String.IsNullOrEmpty(serverPassword))
                    {
                        serverPassword = configFile.ReadString("seal-create-server-password", "");
                    }

                    // The subject uses a fresh upper-case GUID as its common name, so each test
                    // run asks for a new signature. The fields that would come from the device are
                    // fixed test values below.
                    byte[] subject3 = StrUtils.ToBytes(String.Format("C=FR,ST=Ile-de-France,O=SpringCard,OU=SpringCore,CN={0}", Guid.NewGuid().ToString().ToUpper()), false);

                    string request2 = "";

                    request2 += "{";

                    request2 += String.Format("\"serno\":\"{0}\",", "00000000");
                    request2 += String.Format("\"subject\":\"{0}\",", StrUtils.ToStr(subject3));
                    request2 += String.Format("\"product_name\":\"{0}\",", "TEST");
                    request2 += String.Format("\"product_code\":\"{0}\",", "TEST");
                    request2 += String.Format("\"product_version\":\"{0}\",", "1.00");
                    request2 += String.Format("\"factory_code\":\"{0}\",", factoryId);
                    request2 += String.Format("\"machine_code\":\"{0}\",", machineId);
                    request2 += String.Format("\"factory_name\":\"{0}\",", Environment.UserDomainName);
                    request2 += String.Format("\"machine_name\":\"{0}\",", Environment.MachineName);
                    request2 += String.Format("\"user_name\":\"{0}\",", Environment.UserName);
                    request2 += String.Format("\"batch_num\":\"{0}\",", batchNumber);
                    request2 += String.Format("\"order_code\":\"{0}\",", orderCode);
                    request2 += String.Format("\"software\":\"{0}\"", AppInfo.Name);

                    request2 += "}";

                    logger.trace("Invoking remote service at {0}", serverUrl);
                    logger.debug("login={0}", serverLogin);
                    logger.debug("password={0}", String.IsNullOrEmpty(serverPassword) ? "" : "********");
                    logger.trace("request={0}", request2);

                    JSONObject json_response2;
                    try
                    {
                        var rest = new RestClient(serverUrl, serverLogin, serverPassword);
                        json_response2 = rest.POST_Json(null, request2, "application/json");
                        logger.trace("response={0}", json_response2.ToString());
                    }
                    catch (Exception e)
                    {
                        logger.error("Failed to contact remote server, URL={0}", serverUrl);
                        logger.error(e.Message);
                        json_response2 = null;
                    }

                    if (json_response2 == null)
                    {
                        Console.WriteLine("Failed to invoke the remote Seal signature service");
                        break;
                    }

                    string sealStr2 = json_response2.GetString("signature");
                    if (String.IsNullOrEmpty(sealStr2))
                    {
                        Console.WriteLine("The remote Seal signature service failed to compute the Seal");
                        break;
                    }

                    // The returned hex signature is printed for inspection instead of being
                    // written anywhere.
                    Console.WriteLine(sealStr2);
                    success = true;
                    break;

                case Action.SealVerify:

                    // Without --key-file, the public key path comes from the config entry
                    // seal-verify-public-key, which has a default file name.
                    if (String.IsNullOrEmpty(keyFileName))
                    {
                        keyFileName = configFile.ReadString("seal-verify-public-key", "SpringCoreAuthenticitySeal.pem");
                    }

                    byte[] subject4;
                    if (!device.Control.GetSealSubject(out subject4))
                    {
                        Console.WriteLine("Failed to get the subject of the Seal from the device");
                        break;
                    }

                    byte[] signature4;
                    // There are two failure cases here. The read itself can fail, or a successful
                    // read can return no signature. The second case is reported as a device that
                    // is not genuine.
                    if (!device.Control.ReadSealSignature(out signature4))
                    {
                        Console.WriteLine("Failed to get the Seal");
                        break;
                    }
                    if (signature4 == null)
                    {
                        Console.WriteLine("Seal missing -- the device is not genuine");
                        break;
                    }

                    // sealOK becomes true only when the signature verifies against the subject
                    // read from this same device.
                    bool sealOK = false;
                    if (keyFileName != null)
                    {
                        sealOK = DirectDevice.IsSealValid_PublicFile(keyFileName, subject4, signature4);
                    }
                    else
                    {
                        sealOK = DirectDevice.IsSealValid(subject4, signature4);
                    }

                    if (!sealOK)
                    {
                        Console.WriteLine("Seal is invalid -- the device is not genuine");
                        break;
                    }

                    SuccessMessage = "Seal OK -- The device is genuine";
                    success = true;
                    break;

                case Action.SealSubject:

                    byte[] subject8;
                    if (!device.Control.GetSealSubject(out subject8))
                    {
                        Console.WriteLine("Failed to get subject");
                        break;
                    }
                    // With no OUTPUT file, or with --dump, the subject is printed as UTF-8 text.
                    // Otherwise its raw bytes are written to the file.
                    if (outputFiles == null)
                    {
                        Console.WriteLine("{0}={1}", "subject", StrUtils.ToStr_UTF8(subject8));
                    }
                    else
                    {
                        WriteRawFile(outputFiles[0], subject8);
                    }
                    success = true;
                    break;

                case Action.SealGet:

                    byte[] signature10;
                    // The signature is printed as hex, or written raw to the OUTPUT file when one
                    // was collected.
                    if (!device.Control.ReadSealSignature(out signature10))
                    {
                        Console.WriteLine("Failed to get the Seal from the device");
                        break;
                    }
                    if (outputFiles == null)
                    {
                        Console.WriteLine("{0}={1}", "seal", BinConvert.ToHex(signature10));
                    }
                    else
                    {
                        WriteRawFile(outputFiles[0], signature10);
                    }
                    success = true;
                    break;

                case Action.SealSet:

                    // AfterParseArgs has already required this name and checked that the file
                    // exists. The file's raw bytes become the new signature.
                    byte[] signature9 = ReadRawFile(inputFiles[0]);
                    if (signature9 == null)
                    {
                        Console.WriteLine("Failed to read file {0}", inputFiles[0]);
                        break;
                    }

                    if (!device.Control.WriteSealSignature(signature9))
                    {
                        Console.WriteLine("Failed to write the Seal");
                        break;
                    }

                    success = true;
                    break;

                case Action.SealErase:

                    // Writing a null signature is how this action erases the Seal.
                    if (!device.Control.WriteSealSignature(null))
                    {
                        Console.WriteLine("Failed to erase the Seal");
                        break;
                    }

                    success = true;
                    break;

                case Action.SealCreateSam:

                    // seal-create-sam-test sets dontDetectDevice, which selects this branch. It
                    // hashes and signs a fixed 48-byte buffer with the SAM, which exercises the
                    // SAM and the key index; the resulting signature is then discarded.
                    if (dontDetectDevice)
                    {
                        byte[] testSubject = new byte[48];

                        byte[] hash1;
                        if (!sam.PKIGenerateHash(SamAV.EPKIHash.SHA384, testSubject, out hash1))
                        {
                            Console.WriteLine("Failed to compute the hash of the subject using the SAM");
                            break;
                        }

                        byte[] signature16;
                        if (!sam.PKIGenerateSignature((byte)samKeyIndex, SamAV.EPKIHash.SHA384, hash1, out signature16))
                        {
                            Console.WriteLine("Failed to compute the Seal using the SAM");
                            break;
                        }

                        success = true;
                    }
                    else
                    {
                        // Normal path: read the device subject, have the SAM compute its SHA-384
                        // hash, sign with the SAM key at samKeyIndex, then write the result to the
                        // device. Each step stops on failure, and the device is written only by
                        // the last step.
                        byte[] subject15;
                        if (!device.Control.GetSealSubject(out subject15))
                        {
                            Console.WriteLine("Failed to get the subject of the Seal from the device");
                            break;
                        }

                        byte[] subjectHash1;
                        if (!sam.PKIGenerateHash(SamAV.EPKIHash.SHA384, subject15, out subjectHash1))
                        {
                            Console.WriteLine("Failed to compute the hash of the subject using the SAM");
                            break;
                        }

                        byte[] signature15;
                        if (!sam.PKIGenerateSignature((byte)samKeyIndex, SamAV.EPKIHash.SHA384, subjectHash1, out signature15))
                        {
                            Console.WriteLine("Failed to compute the Seal using the SAM");
                            break;
                        }

                        if (!device.Control.WriteSealSignature(signature15))
                        {
                            Console.WriteLine("Failed to write the Seal into the device");
                            break;
                        }

                        success = true;
                    }
                    break;

                case Action.SealVerifySam:

                    // Verification is done by the SAM. It hashes the device subject, then
                    // PKIVerifySignature reports the outcome in sealOK1. A false return means the
                    // SAM call itself failed; a true return with sealOK1 false means the Seal does
                    // not match.
                    byte[] subject16;
                    if (!device.Control.GetSealSubject(out subject16))
                    {
                        Console.WriteLine("Failed to get the subject of the Seal from the device");
                        break;
                    }

                    byte[] subjectHash2;
                    if (!sam.PKIGenerateHash(SamAV.EPKIHash.SHA384, subject16, out subjectHash2))
                    {
                        Console.WriteLine("Failed to compute the hash of the subject using the SAM");
                        break;
                    }

                    byte[] signature18;
                    if (!device.Control.ReadSealSignature(out signature18))
                    {
                        Console.WriteLine("Failed to get the Seal from the device");
                        break;
                    }

                    bool sealOK1 = false;
                    if (!sam.PKIVerifySignature((byte)samKeyIndex, SamAV.EPKIHash.SHA384, subjectHash2, signature18, ref sealOK1))
                    {
                        Console.WriteLine("Failed to verify the Seal using the SAM");
                        break;
                    }

                    if (!sealOK1)
                    {
                        Console.WriteLine("The Seal is invalid");
                        break;
                    }

                    SuccessMessage = "Seal OK -- The device is genuine";
                    success = true;
                    break;

                case Action.SealCreateFile:

                    // Offline signing uses the same config fallback for the private key as
                    // seal-create.
                    if (String.IsNullOrEmpty(keyFileName))
                    {
                        keyFileName = configFile.ReadString("seal-create-private-key", "SpringCoreAuthenticitySeal.private.pem");
                    }

                    byte[] subject;
                    // The subject comes from the INPUT file. The signature goes to the OUTPUT file
                    // or, with --dump, to the console as hex.
                    subject = ReadRawFile(inputFiles[0]);
                    if (subject == null)
                    {
                        Console.WriteLine("Failed to read file {0}", inputFiles[0]);
                        break;
                    }

                    byte[] signature;
                    signature = DirectDevice.CreateSeal_PrivateFile(keyFileName, subject);
                    if (signature == null)
                    {
                        Console.WriteLine("Failed to compute the signature of the Seal");
                        break;
                    }

                    if (outputFiles == null)
                    {
                        Console.WriteLine("{0}={1}", "seal", BinConvert.ToHex(signature));
                    }
                    else
                    {
                        WriteRawFile(outputFiles[0], signature);
                    }
                    success = true;
                    break;

                case Action.SealVerifyFile:

                    if (String.IsNullOrEmpty(keyFileName))
                    {
                        keyFileName = configFile.ReadString("seal-verify-public-key", "SpringCoreAuthenticitySeal.pem");
                    }

                    // Both files are read before either result is checked. The order of the checks
                    // decides which unreadable file name is reported first.
                    byte[] subject7 = ReadRawFile(inputFiles[0]);
                    byte[] signature7 = ReadRawFile(inputFiles[1]);
                    if (subject7 == null)
                    {
                        Console.WriteLine("Failed to read file {0}", inputFiles[0]);
                        break;
                    }

                    if (signature7 == null)
                    {
                        Console.WriteLine("Failed to read file {0}", inputFiles[1]);
                        break;
                    }

                    // This action always verifies with the public key file named here.
                    if (!DirectDevice.IsSealValid_PublicFile(keyFileName, subject7, signature7))
                    {
                        Console.WriteLine("Seal is invalid");
                        break;
                    }

                    SuccessMessage = "Seal OK";
                    success = true;
                    break;

                case Action.AuthenticateFactory:

                    // keyFileName is passed to AuthenticateFactory as it stands; it is still null
                    // when --key-file was not given.
                    if (!device.AuthenticateFactory(keyFileName))
                    {
                        Console.WriteLine("Authentication failed");
                        break;
                    }

                    SuccessMessage = "Authenticated OK";
                    success = true;
                    break;

                case Action.AuthenticateAes:

                    // secretKey is already the final key at this point: given in hex or derived
                    // from the passphrase, and diversified unless --no-div was set.
                    if (!device.AuthenticateAES(authKeySelect, secretKey))
                    {
                        Console.WriteLine("Authentication failed");
                        break;
                    }

                    SuccessMessage = "Authenticated OK";
                    success = true;
                    break;

                case Action.ChangeKeyAes:

                    // The new key goes through the same derivation as authentication. A later
                    // auth-key or auth-pass with the same input, selector and device therefore
                    // produces the same key.
                    if (!device.ChangeKeyAES(authKeySelect, secretKey))
                    {
                        Console.WriteLine("Change key failed");
                        break;
                    }

                    SuccessMessage = "Change key OK";
                    success = true;
                    break;

                // pass-to-key prints the key after the same passphrase hashing and diversification
                // used by auth-pass and change-pass. That is why it also needs the user or admin
                // selector.
                case Action.PassToKeyAes:

                    // A key printed without --no-div is already diversified. Giving it to auth-key
                    // together with --no-div reproduces the key that auth-pass would use with the
                    // same passphrase and selector.
                    Console.WriteLine(BinConvert.ToHex(secretKey));
                    success = true;
                    break;

                case Action.AuthenticateEcdh:

                    // privateKey is either the 32-byte hex value given, or 32 random bytes when
                    // BLANK was given.
                    if (!device.AuthenticateECDH(authKeySelect, privateKey, null))
                    {
                        Console.WriteLine("Authentication failed");
                        break;
                    }

                    SuccessMessage = "Authenticated OK";
                    success = true;
                    break;

                case Action.ResetAuthentication:

                    if (!device.ResetAuthentication())
                    {
                        Console.WriteLine("Reset authentication failed");
                        break;
                    }

                    success = true;
                    break;

                case Action.DateTimeGet:
                    
                    DateTime date = default(DateTime);
                    // Unless --utc is set, ToLocalTime shifts the device value to this computer's
                    // time zone. The result is then printed as YYYY-MM-DD HH:MM:SS.
                    if (!device.Control.GetDateTime(ref date))
                    {
                        Console.WriteLine("Get datetime failed");
                        break;
                    }

                    if (!useUtcNotLocal)
                        date=date.ToLocalTime();

                    Console.WriteLine("{0}={1:D4}-{2:D2}-{3:D2} {4:D2}:{5:D2}:{6:D2}", "datetime", date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second);

                    SuccessMessage = null;
                    success = true;
                    break;

                case Action.DateTimeSet:

                    // The value to write is assembled in local time, or in UTC with --utc, and
                    // converted to UTC at the end.
                    DateTime dateTime = default(DateTime);

                    if ((inputDate!=null) && (inputTime!=null))
                    {
                        // When both --date and --time are given, the value is taken entirely from
                        // them.
                        dateTime = new DateTime(inputDate[0], inputDate[1], inputDate[2], inputTime[0], inputTime[1], inputTime[2], DateTimeKind.Unspecified);
                    }
                    else if (inputDate != null)
                    {
                        // With only --date, the time of day is kept from the device clock, or from
                        // this computer's UTC clock when the device cannot be read. The same local
                        // conversion as in datetime-get is applied first.
                        if (!device.Control.GetDateTime(ref dateTime))
                            dateTime = DateTime.UtcNow;

                        if (!useUtcNotLocal)
                            dateTime = dateTime.ToLocalTime();

                        dateTime = new DateTime(inputDate[0], inputDate[1], inputDate[2], dateTime.Hour, dateTime.Minute, dateTime.Second, DateTimeKind.Unspecified);
                    }
                    else if (inputTime != null)
                    {
                        // With only --time, the calendar day is kept in the same way and the hour,
                        // minute and second are replaced. For example, --time=9:30 gives 09:30:00
                        // on the current day.
                        if (!device.Control.GetDateTime(ref dateTime))
                            dateTime = DateTime.UtcNow;

                        if (!useUtcNotLocal)
                            dateTime = dateTime.ToLocalTime();

                        dateTime = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, inputTime[0], inputTime[1], inputTime[2], DateTimeKind.Unspecified);
                    }
                    else
                    {
                        // With neither option, this computer's current UTC time is written.
                        dateTime = DateTime.UtcNow;
                    }

                    // ToUniversalTime treats values of Kind Unspecified as local, so the entered
                    // time is converted from this computer's zone. UtcNow already has Kind Utc and
                    // is left unchanged.
                    if (!useUtcNotLocal)
                        dateTime=dateTime.ToUniversalTime();

                    // success takes the result of the write directly, so a failed write falls
                    // through to the failure exit.
                    success = device.Control.SetDateTime(dateTime);
                    if (!success)
                    {
                        Console.WriteLine("Set datetime failed");
                        break;
                    }

                    break;

                case Action.LockFuses:

                    // lockFusesParameter holds the mask chosen by the lock word: 0x01, 0x02, 0x08,
                    // or 0xFF for lock-all.
                    if (!device.Control.LockFuses(lockFusesParameter))
                    {
                        Console.WriteLine("Failed!");

                        break;
                    }
                    success = true;
                    break;

                case Action.UnlockFuses:

                    // Unlock always sends 0xFF.
                    if (!device.Control.UnlockFuses(0xff))
                    {
                        Console.WriteLine("Failed!");

                        break;
                    }
                    success = true;
                    break;
            
                // This action and the ones after it are single device calls that print Failed!
                // when the call returns false.
                case Action.SaveDefaults:

                    if (!device.Control.SaveFactoryConfig())
                    {
                        Console.WriteLine("Failed!");

                        break;
                    }
                    success = true;
                    break;

                case Action.LoadDefaults:

                    if (!device.Control.LoadFactoryConfig())
                    {
                        Console.WriteLine("Failed!");

                        break;
                    }
                    success = true;
                    break;

                case Action.Apply:

                    if (!device.Control.ReloadConfig())
                    {
                        Console.WriteLine("Failed!");

                        break;
                    }
                    success = true;
                    break;

                case Action.Reset:

                    if (!device.Control.Reset())
                    {
                        Console.WriteLine("Failed!");

                        break;
                    }
                    success = true;
                    break;

                case Action.Shutdown:

                    if (!device.Control.Shutdown())
                    {
                        Console.WriteLine("Failed!");

                        break;
                    }
                    success = true;
                    break;

                case Action.Wink:

                    if (!device.Control.Wink())
                    {
                        Console.WriteLine("Failed!");

                        break;
                    }
                    success = true;
                    break;
            }

            // ---
            // ---
            // Common cleanup when we will interact with the Direct device

            device.Close();

            // ---
            // ---
            // Ending

            if (success)
            {
                // The exit code is Success only when the action set success. Every failure inside
                // the switch ends with DeviceSEOperationFailed instead.
                CleanupCommon(ExitCode.Success);
                return;
            }

            CleanupCommon(ExitCode.DeviceSEOperationFailed);
        }

        /// <summary>
        /// In JSON mode the lines are wrapped in braces and separated by commas, with no comma
        /// after the last line. An empty list gives "{" and "}" only. Each line must already be a
        /// valid "key": value pair, which keyForJson and quoteForJson provide.
        /// </summary>
        protected void DumpOutput(List<string> lines)
        {
            if (jsonOutput)
                ConsoleWriteLine("{");

            for (int i = 0; i < lines.Count; i++)
            {
                string l = lines[i];

                if (jsonOutput)
                {
                    // The last line gets no trailing comma. For example, three lines print as two
                    // lines ending in a comma followed by one line without.
                    if (i == (lines.Count - 1))
                        Console.WriteLine("\t{0}", l);
                    else
                        Console.WriteLine("\t{0},", l);
                }
                else
                    Console.WriteLine(l);
            }

            if (jsonOutput)
                ConsoleWriteLine("}");
        }

        /// <summary>
        /// Prints the ASCII-art program title.
        /// </summary>
        protected override void Banner()
        {
            Console.WriteLine(" _____         _         _____             _____         _ ");
            Console.WriteLine("|   __|___ ___|_|___ ___|     |___ ___ ___|_   _|___ ___| |");
            Console.WriteLine("|__   | . |  _| |   | . |   --| . |  _| -_| | | | . | . | |");
            Console.WriteLine("|_____|  _|_| |_|_|_|_  |_____|___|_| |___| |_| |___|___|_|");
            Console.WriteLine("      |_|           |___|                              ");
        }

        /// <summary>
        /// Prints the command and option help. The factory-only section appears only when
        /// weAreInFactory is already true at the time this runs.
        /// </summary>
        protected override void Usage()
        {
            Console.WriteLine("  " + AppInfo.Name + " ACTION [PARAMETERS] [[OPTIONS]]");
            Console.WriteLine();
            Console.WriteLine("Main functions of the SpringCore device");
            Console.WriteLine();

            ConsoleTitle("ACTIONs and PARAMETERS:");

            Console.WriteLine();
            Console.WriteLine("  infos                   Display the information data");
            Console.WriteLine("");

            Console.WriteLine("  stats                   Display the usage statistics");
            Console.WriteLine("");

            Console.WriteLine("  dump-consts [--names|n]");
            Console.WriteLine("                          Dump the constants registers");
            Console.WriteLine("");

            Console.WriteLine("  dump-config [--names|n]");
            Console.WriteLine("                          Dump the configuration registers");
            Console.WriteLine("");

            Console.WriteLine("  dump-templates [--names|-n]");
            Console.WriteLine("                          Dump the templates registers");
            Console.WriteLine("");

            Console.WriteLine("  battery                 Show battery-related data");
            Console.WriteLine("");

            Console.WriteLine("  bootloader              Show the bootloader data");
            Console.WriteLine();

            Console.WriteLine("  auth-key <admin|user> <SECRET KEY> [--no-div]");
            Console.WriteLine("                          Get authenticated using a secret key (provided in hex)");
            Console.WriteLine("  auth-pass <admin|user> \"<SECRET PASSPHRASE>\" [--no-div]");
            Console.WriteLine("                          Get authenticated using a secret passphrase");
            Console.WriteLine("  auth-reset              Clear current authentication state");
            Console.WriteLine("  change-key <admin|user> <NEW SECRET KEY> [--no-div]");
            Console.WriteLine("                          Write a new secret key (provided in hex)");
            Console.WriteLine("  change-pass <admin|user> \"<NEW SECRET PASSPHRASE>\" [--no-div]");
            Console.WriteLine("                          Write a new secret key derived from the passphrase");
            Console.WriteLine("  pass-to-key <admin|user> \"<SECRET PASSPHRASE>\" [--no-div]");
            Console.WriteLine("                          Compute a key from a passphrase");
            Console.WriteLine();
            Console.WriteLine("  datetime-get            Display the device's date & time");
            Console.WriteLine("  datetime-set            Set the device's date & time");
            Console.WriteLine();
            Console.WriteLine("  load-defaults           Load out-of-factory configuration");
            Console.WriteLine();
            Console.WriteLine("  reset                   Reset the device");
            Console.WriteLine("  shutdown                Shutdown the device");
            Console.WriteLine("  wink                    Wink the device");

            Console.WriteLine();
            Console.WriteLine("  seal-verify [--key-file=<PUBLIC KEY (PEM)>]");
            Console.WriteLine("                          Verify the device's authenticity Seal");
            Console.WriteLine("  seal-subject <OUTPUT>   Retrieve the device's Seal subject string");
            Console.WriteLine("  seal-get <OUTPUT>       Read the device's authenticity Seal");

            Console.WriteLine();

            if (weAreInFactory)
            {
                ConsoleTitle("MORE ACTIONs and PARAMETERS for SpringCard Factory only:");

                Console.WriteLine("  auth-factory [--key-file=<PRIVATE KEY (PEM)>]");
                Console.WriteLine("                          Get authenticated for factory tests and actions");
                Console.WriteLine();

                Console.WriteLine("  seal-set <INPUT>        Write the new device's authenticity Seal");
                Console.WriteLine("  seal-erase              Remove the authenticity Seal from the device");
                Console.WriteLine("  seal-lock               Same as lock-seal");
                Console.WriteLine("  seal-create [--key-file=<PRIVATE KEY (PEM)>]");
                Console.WriteLine("                          Create a new authenticity Seal knowing the private key");
                Console.WriteLine("  seal-create-server [--url=<SIGNATURE REST API>] [--login=<LOGIN>] [--password=<PASSWORD>]");
                Console.WriteLine("                     [-product-code=<CODE>] [--factory-id=<ID>] [--machine-id=<ID>]");
                Console.WriteLine("                     [--order-code=<CODE>] [--batch-num=<NUM>]");
                Console.WriteLine("                          Create a new authenticity Seal using a remote signature server");
                Console.WriteLine("  seal-create-sam [--reader=<SAM READER>] [--key-index=<0|1>]");
                Console.WriteLine("                          Create a new authenticity Seal using a SAM");
                Console.WriteLine("  seal-verify-sam [--reader=<SAM READER>] [--key-index=<0|1>]");
                Console.WriteLine("                          Verify the authenticity Seal using a SAM");
                Console.WriteLine("  seal-create-file <INPUT SUBJECT> <OUTPUT SIGNATURE> [--key-file=<PRIVATE KEY (PEM)>]");
                Console.WriteLine("  seal-verify-file <INPUT SUBJECT> <INPUT SIGNATURE> [--key-file=<PUBLIC KEY (PEM)>]");
                Console.WriteLine();

                Console.WriteLine("  blank-stats             Blank the statistics");
                Console.WriteLine("  blank-all               Blank the whole non-volatile memory");
                Console.WriteLine("  blank                   Blank the whole non-volatile memory but preserve the serial number");
                Console.WriteLine();

                Console.WriteLine("  save-defaults           Save out-of-factory configuration");
                Console.WriteLine();
                Console.WriteLine("  lock-defaults           Lock the out-of-factory configuration");
                Console.WriteLine("  lock-consts             Lock the constants");
                Console.WriteLine("  lock-seal               Lock the authenticity Seal");
                Console.WriteLine("  lock-all                Lock everything");
                Console.WriteLine("  unlock                  Unlock everything");
                Console.WriteLine("  apply                   Apply the new configuration without resetting the device");

                Console.WriteLine();
            }

            ConsoleTitle("OPTIONS:");
            Console.WriteLine("  -d --dump               Dump output to console (instead of writing to output file)");
            Console.WriteLine("  -j --json               Produce a JSON-compliant output");
            Console.WriteLine("  -n --names              Sho the register names in output (default for information and statistics)");
            Console.WriteLine("  -y --force              Allow to overwrite an existing output file (default is no)");
            Console.WriteLine("     --no-div             Don't diversify the secret key (default is to diversify)");
            Console.WriteLine("     --no-names           Don't show the register names in output (use the address instead)");
            Console.WriteLine("     --ignore-errors      Continue even if the device returns an error");
            Console.WriteLine();

            Usage_Common(true);
        }

        /// <summary>
        /// Registers the long options. Each maps either to the letter of its short form or to one
        /// of the codes from 512 up, and OnParseArg switches on those same values. The three no-div
        /// spellings all map to NO_DIV.
        /// </summary>
        protected override void OverrideArgsOptions(ref List<LongOpt> options)
        {
            options.Add(new LongOpt("reader", Argument.Required, null, 'r'));
            options.Add(new LongOpt("key-index", Argument.Required, null, 'k'));

            options.Add(new LongOpt("key-file", Argument.Required, null, 'K'));

            options.Add(new LongOpt("names", Argument.No, null, 'n'));
            options.Add(new LongOpt("date", Argument.Required, null, DATE));
            options.Add(new LongOpt("time", Argument.Required, null, TIME));
            options.Add(new LongOpt("no-names", Argument.No, null, NO_NAMES));

            options.Add(new LongOpt("url", Argument.Required, null, URL));
            options.Add(new LongOpt("login", Argument.Required, null, LOGIN));
            options.Add(new LongOpt("password", Argument.Required, null, PASSWORD));
            options.Add(new LongOpt("factory-id", Argument.Required, null, FACTORY));
            options.Add(new LongOpt("machine-id", Argument.Required, null, MACHINE));
            options.Add(new LongOpt("order-code", Argument.Required, null, ORDER));
            options.Add(new LongOpt("batch-num", Argument.Required, null, BATCH));
            options.Add(new LongOpt("product-code", Argument.Required, null, PRODUCT));

            options.Add(new LongOpt("no-div", Argument.No, null, NO_DIV));
            options.Add(new LongOpt("no-diversify", Argument.No, null, NO_DIV));
            options.Add(new LongOpt("no-diversification", Argument.No, null, NO_DIV));

            options.Add(new LongOpt("utc", Argument.No, null, 'u'));
            options.Add(new LongOpt("json", Argument.No, null, 'j'));
            options.Add(new LongOpt("force", Argument.No, null, 'y'));
            options.Add(new LongOpt("dump", Argument.No, null, 'd'));
            options.Add(new LongOpt("ignore-errors", Argument.No, null, IGNORE));
            options.Add(new LongOpt("factory", Argument.No, null, 'F'));
        }

        /// <summary>
        /// 'N' is listed here but has no case in OnParseArg.
        /// </summary>
        protected override void OverrideArgsString(ref string optstring)
        {
            // A colon after a letter marks an option that takes an argument: r, k and K take one,
            // and the other letters are flags.
            optstring += "r:k:K:nNujydF";
        }

        /// <summary>
        /// Stores one parsed option. Returning false rejects the command line; this happens for a
        /// bad value or for any code with no case here.
        /// </summary>
        protected override bool OnParseArg(int c, string arg)
        {
            switch (c)
            {
                case 'r':
                    samReaderName = arg;
                    break;
                case 'k':
                    // The key index must parse as an integer and be 0 or 1; for example, 2 is
                    // rejected.
                    if (!Int32.TryParse(arg, out samKeyIndex))
                    {
                        Console.WriteLine("Key index is invalid");
                        return false;
                    }
                    if ((samKeyIndex < 0) || (samKeyIndex > 1))
                    {
                        Console.WriteLine("Key index shall be either 0 or 1");
                        return false;
                    }
                    break;

                case 'K':
                    keyFileName = arg;
                    break;

                case URL:
                    serverUrl = arg;
                    break;

                case LOGIN:
                    serverLogin = arg;
                    break;

                case PASSWORD:
                    serverPassword = arg;
                    break;

                case FACTORY:
                    // Factory and machine ids must be integers. They are later sent as strings in
                    // the Seal server request.
                    if (!Int32.TryParse(arg, out factoryId))
                    {
                        Console.WriteLine("Factory ID shall be a number");
                        return false;
                    }
                    break;

                case MACHINE:
                    if (!Int32.TryParse(arg, out machineId))
                    {
                        Console.WriteLine("Machine ID shall be a number");
                        return false;
                    }
                    break;

                case ORDER:
                    orderCode = arg;
                    break;

                case BATCH:
                    batchNumber = arg;
                    break;

                case PRODUCT:
                    productCode = arg;
                    break;

                case DATE:
                    DateTime dateParsed;
                    // The date must match yyyy-MM-dd exactly, using the invariant culture. Only
                    // the year, month and day are kept from the parsed value.
                    if (!DateTime.TryParseExact(arg, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out dateParsed))
                    {
                        Console.WriteLine("The specified date is invalid. Format shall be YYYY-MM-DD");
                        return false;
                    }

                    inputDate = new int[3];
                    inputDate[0] = dateParsed.Year;
                    inputDate[1] = dateParsed.Month;
                    inputDate[2] = dateParsed.Day;

                    break;

                case TIME:
                    DateTime timeParsed;
                    // H:m:s is tried first, then H:m. Single digits are accepted, and with H:m the
                    // seconds are 0. Only the hour, minute and second are kept.
                    if ((!DateTime.TryParseExact(arg, "H:m:s", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out timeParsed))
                        && (!DateTime.TryParseExact(arg, "H:m", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out timeParsed)))
                    {
                        Console.WriteLine("The specified time is invalid. Format shall be HH:MM:SS (or HH:MM)");
                        return false;
                    }

                    inputTime = new int[3];
                    inputTime[0] = timeParsed.Hour;
                    inputTime[1] = timeParsed.Minute;
                    inputTime[2] = timeParsed.Second;

                    break;

                case 'u':
                    useUtcNotLocal = true;
                    break;

                case 'n':
                    showNames = true;
                    break;

                case NO_NAMES:
                    hideNames = true;
                    break;

                case NO_DIV:
                    dontDiversicateSecrets = true;
                    break;

                case 'j':
                    jsonOutput = true;
                    break;

                case 'y':
                    forceFileOverWrite = true;
                    break;

                case 'd':
                    dumpOutput = true;
                    break;

                case IGNORE:
                    ignoreErrors = true;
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
        /// Reads the action word at optind. Then, in a fixed order, it reads the selector, secret
        /// key, private key, passphrase, input files and output files that the action requires. It
        /// returns false with a message on the first value that is missing or invalid.
        /// </summary>
        protected override bool AfterParseArgs(string[] args, int optind)
        {
            bool hasKey = false;
            bool hasSecretKey = false;
            bool hasSecretPass = false;
            bool hasPrivateKey = false;

            int inputFilesCount = 0;
            int outputFilesCount = 0;

            // Listing devices needs no action word, so all the remaining checks are skipped.
            if (showDeviceList)
                return true;

            // ---
            // ---
            // First parameter is the action requested
            // Next are parameters specific of the action

            switch (args[optind])
            {
                // Several spellings map to one action. self-test, seal-create-server-test and
                // seal-create-sam-test set dontDetectDevice because they work without a device.
                case "self-test":
                    action = Action.SelfTest;
                    dontDetectDevice = true;
                    break;

                case "serno":
                case "serial-number":
                    action = Action.SerialNumber;
                    break;

                case "data":
                case "info":
                case "infos":
                case "information":
                case "informations":
                    action = Action.Informations;
                    break;

                case "stat":
                case "stats":
                case "statistic":
                case "statistics":
                    action = Action.Statistics;
                    break;

                case "batt":
                case "battery":
                    action = Action.BatteryState;
                    break;

                case "flags":
                case "boot-flags":
                case "bootloader-flags":
                case "bootloader":
                    action = Action.BootloaderFlags;
                    break;

                case "dump-consts":
                case "dump-constants":
                    action = Action.DumpConsts;
                    break;

                case "dump-cfg":
                case "dump-config":
                case "dump-configuration":
                    action = Action.DumpConfig;
                    break;

                case "dump-tpl":
                case "dump-templ":
                case "dump-templates":
                    action = Action.DumpTemplates;
                    break;

                case "blank":
                    action = Action.Blank;
                    break;

                case "blank-stat":
                case "blank-stats":
                    action = Action.BlankStats;
                    break;

                case "blank-serno":
                    action = Action.BlankSerno;
                    break;

                case "blank-all":
                    action = Action.BlankAll;
                    break;

                case "seal-create":
                    action = Action.SealCreate;
                    break;

                case "seal-create-server":
                    action = Action.SealCreateServer;
                    break;

                case "seal-create-server-test":
                    action = Action.SealCreateServerTest;
                    dontDetectDevice = true;
                    break;

                case "seal-verify":
                    action = Action.SealVerify;
                    break;

                // Actions that take files only record here how many names to read. The names
                // themselves are collected after the key parameters below.
                case "seal-subject":
                    action = Action.SealSubject;
                    outputFilesCount = 1;
                    break;

                case "seal-set":
                    action = Action.SealSet;
                    inputFilesCount = 1;
                    break;

                case "seal-get":
                    action = Action.SealGet;
                    outputFilesCount = 1;
                    break;

                case "seal-erase":
                    action = Action.SealErase;
                    break;

                // The -test spellings share SealCreateSam with the real ones and differ only in
                // dontDetectDevice, which selects the test branch in main.
                case "seal-create-sam-test":
                case "seal-create-with-sam-test":
                    action = Action.SealCreateSam;
                    dontDetectDevice = true;
                    break;

                case "seal-create-sam":
                case "seal-create-with-sam":
                    action = Action.SealCreateSam;
                    break;

                case "seal-verify-sam":
                case "seal-verify-with-sam":
                    action = Action.SealVerifySam;
                    break;

                case "seal-create-file":
                    action = Action.SealCreateFile;
                    inputFilesCount = 1;
                    outputFilesCount = 1;
                    break;

                case "seal-verify-file":
                    action = Action.SealVerifyFile;
                    inputFilesCount = 2;
                    break;

                case "datetime":
                case "datetime-get":
                    action = Action.DateTimeGet;
                    break;

                case "datetime-set":
                    action = Action.DateTimeSet;
                    break;

                case "auth-factory":
                    action = Action.AuthenticateFactory;
                    break;

                // hasKey asks for a user or admin word next. hasSecretKey, hasSecretPass and
                // hasPrivateKey ask for the value that follows that word.
                case "auth-key":
                    action = Action.AuthenticateAes;
                    hasKey = true;
                    hasSecretKey = true;
                    break;

                case "auth-pass":
                    action = Action.AuthenticateAes;
                    hasKey = true;
                    hasSecretPass = true;
                    break;

                // pass-to-key is parsed exactly like auth-pass, but main only prints the derived
                // key.
                case "pass-to-key":
                    action = Action.PassToKeyAes;
                    hasKey = true;
                    hasSecretPass = true;
                    break;

                case "auth-reset":
                    action = Action.ResetAuthentication;
                    break;

                case "change-key":
                    action = Action.ChangeKeyAes;
                    hasKey = true;
                    hasSecretKey = true;
                    break;

                case "change-pass":
                    action = Action.ChangeKeyAes;
                    hasKey = true;
                    hasSecretPass = true;
                    break;

                case "auth-ecdh":
                    action = Action.AuthenticateEcdh;
                    hasKey = true;
                    hasPrivateKey = true;
                    break;

                case "load-default":
                case "load-defaults":
                    action = Action.LoadDefaults;
                    break;

                case "save-default":
                case "save-defaults":
                    action = Action.SaveDefaults;
                    break;

                // Each lock word ORs a bit into lockFusesParameter. Since there is one action word
                // per run, the mask ends up as exactly one of 0xFF, 0x01, 0x02 or 0x08.
                case "lock-all":
                    action = Action.LockFuses;
                    lockFusesParameter |= 0xFF;
                    break;

                case "lock-consts":
                case "lock-constants":
                    action = Action.LockFuses;
                    lockFusesParameter |= 0x01;
                    break;

                case "lock-defaults":
                    action = Action.LockFuses;
                    lockFusesParameter |= 0x02;
                    break;

                case "seal-lock":
                case "lock-seal":
                    action = Action.LockFuses;
                    lockFusesParameter |= 0x08;
                    break;

                case "unlock":
                    action = Action.UnlockFuses;
                    break;

                case "apply":
                    action = Action.Apply;
                    break;

                case "reset":
                    action = Action.Reset;
                    break;

                case "shutdown":
                    action = Action.Shutdown;
                    break;

                case "wink":
                    action = Action.Wink;
                    break;

                default:
                    Console.WriteLine("Unknown action {0}", args[optind]);
                    return false;
            }

            // Move past the action word to its parameters.
            optind++;

            if (action == Action.Unknown)
            {
                Console.WriteLine("Unknown action");
                return false;
            }

            if (hasKey)
            {
                if (optind >= args.Length)
                {
                    Console.WriteLine("Please select the type of the key or passphrase (user or admin)");
                    return false;
                }

                // The selector is case-insensitive, so User or ADMIN are also accepted.
                switch (args[optind].ToLower())
                {
                    case "user":
                        authKeySelect = DirectDevice.KeySelect.KEY_SELECT_USER;
                        break;

                    case "admin":
                        authKeySelect = DirectDevice.KeySelect.KEY_SELECT_ADMIN;
                        break;

                    default:
                        Console.WriteLine("Please specify either user or admin {0}", args[optind]);
                        return false;
                }

                optind++;
            }

            if (hasSecretKey)
            {
                if (optind >= args.Length)
                {
                    Console.WriteLine("Please specify the authentication key (16 bytes)");
                    return false;
                }

                // BLANK, in any case, gives an all-zero 16-byte key. Any other value must decode
                // from hex to exactly 16 bytes, which is 32 hex digits.
                if (args[optind].ToUpper() == "BLANK")
                {
                    secretKey = new byte[16];
                }
                else
                {
                    secretKey = BinConvert.HexToBytes(args[optind]);
                    if ((secretKey == null) || (secretKey.Length != 16))
                    {
                        Console.WriteLine("The key shall be a 16-byte value (32 hex chars)");
                        return false;
                    }
                }

                optind++;
            }

            if (hasPrivateKey)
            {
                if (optind >= args.Length)
                {
                    Console.WriteLine("Please specify the private key (32 bytes)");
                    return false;
                }

                // BLANK here means a fresh random 32-byte key rather than zeros. Any other value
                // must be 64 hex digits.
                if (args[optind].ToUpper() == "BLANK")
                {
                    privateKey = DirectDevice.GetRandom(32);
                }
                else
                {
                    privateKey = BinConvert.HexToBytes(args[optind]);
                    if ((privateKey == null) || (privateKey.Length != 32))
                    {
                        Console.WriteLine("The key shall be a 32-byte value (64 hex chars)");
                        return false;
                    }
                }

                optind++;
            }

            if (hasSecretPass)
            {
                if (optind >= args.Length)
                {
                    Console.WriteLine("Please specify the passphrase");
                    return false;
                }

                // The passphrase is kept as text; main hashes it into secretKey later.
                secretPassPhrase = args[optind];
                optind++;
            }

            if (inputFilesCount > 0)
            {
                inputFiles = new string[inputFilesCount];
                // The counter advances only when a name is taken, so arguments starting with - are
                // skipped without using a slot. For example, seal-verify-file a -x b takes a and
                // b.
                for (int i = 0; i < inputFilesCount; )
                {
                    if (optind >= args.Length)
                    {
                        Console.WriteLine("Missing input file name");
                        return false;
                    }

                    if (!args[optind].StartsWith("-"))
                    {
                        if (inputFilesCount > 1)
                        {
                            logger.trace("input file {0}/{1}={2}", i, inputFilesCount, args[optind]);
                        }
                        else
                        {
                            logger.trace("input file={0}", args[optind]);
                        }
                        inputFiles[i++] = args[optind];
                    }
                    optind++;
                }
            }

            // With --dump no output names are read at all. outputFiles stays null, so the action
            // prints instead.
            if ((outputFilesCount > 0) && (!dumpOutput))
            {
                outputFiles = new string[outputFilesCount];
                for (int i = 0; i < outputFilesCount; )
                {
                    if (optind >= args.Length)
                    {
                        Console.WriteLine("Missing output file name");
                        return false;
                    }

                    if (!args[optind].StartsWith("-"))
                    {
                        if (outputFilesCount > 1)
                        {
                            logger.trace("output file {0}/{1}={2}", i, outputFilesCount, args[optind]);
                        }
                        else
                        {
                            logger.trace("output file={0}", args[optind]);
                        }
                        outputFiles[i++] = args[optind];
                    }

                    optind++;
                }
            }

            // Every input file must already exist before any action runs.
            if (inputFiles != null)
            {
                foreach (string f in inputFiles)
                {
                    if (!File.Exists(f))
                    {
                        Console.WriteLine("File {0} does not exists (or is not readable)", f);
                        return false;
                    }
                }
            }

            if (outputFiles != null)
            {
                foreach (string f in outputFiles)
                {
                    // An existing output file is refused unless --force was given.
                    if ((File.Exists(f)) && (!forceFileOverWrite))
                    {
                        Console.WriteLine("File {0} already exists", f);
                        Console.WriteLine("Use flag --force if you want to overwrite it.");
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
