/*
 * Runs one chosen action against the connected device: dumping a range of register ids, reading or
 * writing one register, loading a configuration file from disk or from a URL into keys,
 * certificates and registers, or reading, building and writing, or erasing an NVM image through
 * raw SAM-class exchanges. The option overrides fill the instance fields (action, mainStrParam and
 * the flags), and main only reads them after StartupCommon has returned true. The XML-to-image
 * builder lays out a fixed header and two length-prefixed sections before sending them in a single
 * exchange. The successful path ends with CleanupCommon(ExitCode.Success), and the write paths can
 * finish with a device reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;

using SpringCard.LibCs;
using SpringCard.SpringCore.Direct;
using SpringCard.SmartReader.Config;

namespace SpringCoreDirectCli
{
    /// <summary>
    /// Uses device, logger, quiet and the startup, cleanup and console helpers, none of which are
    /// declared in this class, and adds the option handling and the per-action logic.
    /// </summary>
    class Program : SpringCoreProgram
    {
        /// <summary>
        /// Only one action is kept. OnParseArg simply assigns it, so when several action options
        /// are given, the last one wins. Unknown is the default, and AfterParseArgs rejects it.
        /// </summary>
        enum Action
        {
            Unknown = 0,
            WriteFile,
            WriteUrl,
            ReadRegister,
            WriteRegister,
            ReadPnConfigNvm,
            WritePnConfigNvm,
            ErasePnConfigNvm,
            Dump
        };

        private Action action = Action.Unknown;
        /// <summary>
        /// Set by -t. Register values are converted with StrUtils as text instead of as hex, both
        /// when writing and when reading back.
        /// </summary>
        private bool text;
        /// <summary>
        /// Set by -F. It makes both the dump and the single read use ReadFreeRegister instead of
        /// ReadRegister.
        /// </summary>
        private bool useFreeRead;
        /// <summary>
        /// When set, WriteConfigFromFile skips the 0x83 exchange. Besides -k and its long aliases,
        /// -r and -w also set it.
        /// </summary>
        private bool noLoadDefaults;
        /// <summary>
        /// Set by -n. It suppresses Ask_for_reset after a file write or after an NVM write or
        /// erase.
        /// </summary>
        private bool noReset;
        /// <summary>
        /// Holds the argument of the last action option that takes one. It stays null until such an
        /// option appears, and AfterParseArgs relies on that to spot a bare file name.
        /// </summary>
        private string mainStrParam;

        /// <summary>
        /// Saves the console log level, mutes it for the Dfu.Reset call, then puts the saved level
        /// back, so any output produced by the reset does not reach the console.
        /// </summary>
        public void Ask_for_reset()
        {
            var logLevel = Logger.ConsoleLevel;
            Logger.ConsoleLevel = Logger.Level.None;
            device.Dfu.Reset();
            Logger.ConsoleLevel = logLevel;

        }

        /// <summary>
        /// The entry point is static while all state lives in instance fields, so it creates one
        /// Program and hands the arguments to it.
        /// </summary>
        public static void Main(string[] args)
        {
            Program program = new Program();
            program.main(args);
        }

        /// <summary>
        /// When StartupCommon fails, main returns at once, without calling CleanupCommon itself.
        /// </summary>
        private void main(string[] args)
        {
            if (!StartupCommon(args))
            {
                return;
            }

            // The dump parameter is either a positive decimal section number or a keyword. When no
            // parameter is given, it defaults to the config block.
            if (action == Action.Dump)
            {
                if (string.IsNullOrEmpty(mainStrParam))
                {
                    mainStrParam = "config";
                }
                ushort paramid_min, paramid_max;
                int section;

                // A number selects one block of 256 ids, for example "3" gives 0x0300..0x03FF. The
                // ushort cast keeps only 16 bits, so 257 (0x10100) also gives 0x0100..0x01FF. "0"
                // and negative numbers fall through to the keyword switch, where they are
                // rejected.
                if (int.TryParse(mainStrParam, out section) && section > 0)
                {
                    paramid_min = (ushort)(section << 8);
                    paramid_max = (ushort)(paramid_min | 0xFF);
                }
                else
                {
                    // Keywords are matched in lower case, so "CONFIG" works too. Each keyword maps
                    // to one 0x100-wide block, and "all" spans the four blocks from 0x0100 to
                    // 0x04FF.
                    switch (mainStrParam.ToLower())
                    {
                        case "const":
                        case "consts":
                        case "constant":
                        case "constants":
                            paramid_min = 0x0100;
                            paramid_max = 0x01FF;
                            break;

                        case "cfg":
                        case "conf":
                        case "config":
                            paramid_min = 0x0200;
                            paramid_max = 0x02FF;
                            break;

                        case "tpl":
                        case "template":
                        case "templates":
                            paramid_min = 0x0300;
                            paramid_max = 0x03FF;
                            break;
                        
                        case "stat":
                        case "stats":
                        case "statistic":
                        case "statistics":
                            paramid_min = 0x0400;
                            paramid_max = 0x04FF;
                            break;

                        case "all":
                            paramid_min = 0x0100;
                            paramid_max = 0x04FF;
                            break;

                        // An unknown keyword exits with BadArguments before any register is read.
                        default:
                            ConsoleError("Invalid argument");
                            CleanupCommon(ExitCode.BadArguments);
                            return;
                    }
                }

                // The loop counter is an int, so it goes past 0xFFFF (section 255) instead of
                // wrapping to 0.
                for (int i = paramid_min; i <= paramid_max; i++)
                {
                    // Ids whose read fails or returns null or no bytes are skipped without any
                    // message. The output therefore lists only ids that hold data, one per line,
                    // as "ID=HEX", for example "0201=0A0B".
                    if (useFreeRead)
                    {
                        if (device.Control.ReadFreeRegister((ushort)i, out byte[] bytes) && bytes != null && bytes.Length != 0)
                        {
                            Console.WriteLine("{0:X04}={1}", i, BinConvert.ToHex(bytes));
                        }
                    }
                    else
                    {
                        if (device.Control.ReadRegister((ushort)i, out byte[] bytes) && bytes != null && bytes.Length != 0)
                        {
                            Console.WriteLine("{0:X04}={1}", i, BinConvert.ToHex(bytes));
                        }
                    }
                }
            }
            else if (action == Action.WriteRegister)
            {
                // The parameter must contain exactly one '='. For example, "0201=01=02" splits
                // into three parts and is rejected, so a value containing '=' cannot be written
                // even in text mode.
                var split = mainStrParam.Split('=');
                if (split.Length != 2)
                {
                    ConsoleError("Invalid argument");
                    CleanupCommon(ExitCode.BadArguments);
                    return;
                }
                ushort address;
                byte[] value;
                try
                {
                    // Any exception while parsing the hex address or the value is caught by the
                    // bare catch and reported as bad arguments. For example, "0201=0A0B" writes
                    // the two bytes 0x0A 0x0B to 0x0201. With -t, the text after '=' is converted
                    // by StrUtils.ToBytes instead.
                    address = BinConvert.HexToWord(split[0]);
                    if (text)
                    {
                        value = StrUtils.ToBytes(split[1]);
                    }
                    else
                    {
                        value = BinConvert.HexToBytes(split[1]);
                    }

                }
                catch
                {
                    ConsoleError("Invalid argument");
                    CleanupCommon(ExitCode.BadArguments);
                    return;
                }

                logger.info("Writing {0:X04}={1}", address, BinConvert.ToHex(value));
                // A false return maps to DeviceExchangeFailed. A single register write never
                // triggers a reset.
                if (!device.Control.WriteRegister(address, value))
                {
                    ConsoleError("Failed");
                    CleanupCommon(ExitCode.DeviceExchangeFailed);
                    return;
                }
            }
            else if (action == Action.ReadRegister)
            {
                // The address goes through the same HexToWord parsing and the same bare catch as
                // in the write branch.
                ushort address;
                try
                {
                    address = BinConvert.HexToWord(mainStrParam);

                }
                catch
                {
                    ConsoleError("Invalid argument");
                    CleanupCommon(ExitCode.BadArguments);
                    return;
                }

                logger.info("Reading {0:X04}", address);
                byte[] result = null;
                // The -F flag selects the register read call. In both cases a false return ends
                // the program with DeviceExchangeFailed before anything is printed.
                if (useFreeRead)
                {
                    if (!device.Control.ReadFreeRegister(address, out result))
                    {
                        ConsoleError("Failed");
                        CleanupCommon(ExitCode.DeviceExchangeFailed);
                        return;
                    }
                }
                else
                {
                    if (!device.Control.ReadRegister(address, out result))
                    {
                        ConsoleError("Failed");
                        CleanupCommon(ExitCode.DeviceExchangeFailed);
                        return;
                    }
                }
                // The result is printed as "ADDR=value", decoded as text with -t and as hex
                // otherwise.
                if (text)
                {
                    Console.WriteLine("{0:X04}={1}", address, StrUtils.ToStr(result));
                }
                else
                {
                    Console.WriteLine("{0:X04}={1}", address, BinConvert.ToHex(result));
                }
            }

            else if (action == Action.WriteFile)
            {
                // main still ends with CleanupCommon(ExitCode.Success) after this call returns,
                // whichever way the call finished.
                WriteConfigFromFile(mainStrParam);
            }

            else if (action == Action.WriteUrl)
            {
                // Downloads the file to a temporary path and then runs the same file logic on it.
                WriteConfigFromURL(mainStrParam);
            }

            else if (action == Action.ReadPnConfigNvm)
            {
                // The three NVM actions share the command bytes 0x89 0x01 and differ only in the
                // third byte: 0 here, 1 for write (followed by the image) and 2 for erase. All
                // three are sent with the SAM class.
                if (!quiet) Console.WriteLine("Reading PN config stored in NVM");
                DirectDevice.CLA iso_cla = DirectDevice.CLA.SAM;
                byte[] iso_cmd = new byte[] { 0x89, 1, 0 };
                // Each exchange is traced as "<<<" followed by the class byte and the command, and
                // the reply as ">>>". Both traces are suppressed by quiet.
                if (!quiet) Console.WriteLine(String.Format("<<< {0:X02} {1}", (byte)iso_cla, BinConvert.ToHex(iso_cmd)));
                // A failed exchange ends the program with DeviceExchangeFailed without printing an
                // error of its own.
                if (!device.Exchange(iso_cla, iso_cmd, out byte[] iso_resp))
                {
                    CleanupCommon(ExitCode.DeviceExchangeFailed);
                    return;
                }

                if (!quiet) Console.WriteLine(String.Format(">>>    {0}", BinConvert.ToHex(iso_resp)));
                // Success here needs a leading 0x00 and at least one byte after it, so a reply of
                // exactly one 0x00 counts as an error. The whole reply, including the leading
                // status byte, is printed in hex.
                if ((iso_resp.Length > 1) && (iso_resp[0] == 0x00))
                {
                    ConsoleColor(System.ConsoleColor.Yellow);
                    string str = BinConvert.ToHex(iso_resp);
                    if (!quiet) Console.WriteLine("       {0}", str);

                    ConsoleColor();
                }
                else
                {
                    logger.error("Error while communicating with device");
                    CleanupCommon(ExitCode.DeviceExchangeFailed);
                    return;
                }
            }

            else if (action == Action.WritePnConfigNvm)
            {
                // Builds the NVM image from an XML file. nvm_dpc collects single bytes from the
                // SystemConfiguration or DPC regions, nvm_custom collects the RegisterValuePair
                // entries, and nvm receives the header and both sections.
                logger.debug("Reading PN config file " + mainStrParam);
                XmlDocument doc = new XmlDocument();
                XmlNode xml_node;
                List<byte> nvm = new List<byte>();
                List<byte> nvm_dpc = new List<byte>();
                List<byte> nvm_custom = new List<byte>();
                try
                {
                    // An unreadable file or malformed XML ends the program with BadArguments
                    // before anything is sent.
                    doc.Load(mainStrParam);
                }
                catch (Exception ex)
                {
                    logger.error("Could not read file " + mainStrParam + ", error: " + ex.Message);
                    CleanupCommon(ExitCode.BadArguments);
                    return;
                }
                // SelectSingleNode on the document matches only a root element of this name. When
                // it is absent or has no children, nvm stays empty and the length check below
                // reports "Result array is too short".
                xml_node = doc.SelectSingleNode("E2PROMmapping");


                if (xml_node != null && xml_node.HasChildNodes)
                {
                    try
                    {
                        XmlNode child;
                        for (child = xml_node.FirstChild; child != null; child = child.NextSibling)
                        {
                            // Comments are skipped; every other child of the root must carry a
                            // regionName attribute. If one is missing, the null dereference throws
                            // and the exception is reported as a parse error. Regions with other
                            // names are ignored.
                            if (child.NodeType == XmlNodeType.Comment)
                                continue;
                            var regionname = child.Attributes.GetNamedItem("regionName").Value;
                            if (regionname == "ProductionData")
                            {
                                // The ProductionData region contributes nothing to the image.
                                logger.debug("Bypassing ProductionData");
                            }
                            else if (regionname == "SystemConfiguration" || regionname == "DPC")
                            {
                                // Each non-comment child adds exactly one byte, taken from its
                                // dataValue attribute through getByteFromFormattedHex. For
                                // example, "0x1A" adds 0x1A.
                                if (child.HasChildNodes)
                                {
                                    foreach (XmlNode sub_child in child.ChildNodes)
                                    {
                                        if (sub_child.NodeType == XmlNodeType.Comment)
                                            continue;
                                        nvm_dpc.Add(getByteFromFormattedHex(sub_child.Attributes.GetNamedItem("dataValue").Value));
                                    }
                                }
                            }
                            else if (regionname == "RegisterValuePair")
                            {
                                if (child.HasChildNodes)
                                {
                                    foreach (XmlNode sub_child in child.ChildNodes)
                                    {
                                        if (sub_child.NodeType == XmlNodeType.Comment)
                                            continue;
                                        // Each protocol entry is encoded as its protocolIndex
                                        // byte, then the count of its element children, then for
                                        // each register its logical address byte followed by its
                                        // value bytes. For example, index "0x02" with registers
                                        // 0x10="0x0001" and 0x11="0xAB" gives 02 02 10 00 01 11
                                        // AB.
                                        byte protocol = getByteFromFormattedHex(sub_child.Attributes.GetNamedItem("protocolIndex").Value);
                                        // SelectNodes("*") counts only element children, so
                                        // comments do not affect the count. The byte cast keeps
                                        // only the low 8 bits of larger counts.
                                        byte nr_peer = (byte)sub_child.SelectNodes("*").Count;
                                        logger.debug(sub_child.Attributes.GetNamedItem("protocolIndex").Value + " (" + nr_peer + " children) :");

                                        nvm_custom.Add(protocol);
                                        nvm_custom.Add(nr_peer);

                                        if (child.HasChildNodes)
                                        {
                                            foreach (XmlNode sub_sub_child in sub_child.ChildNodes)
                                            {
                                                if (sub_sub_child.NodeType == XmlNodeType.Comment)
                                                    continue;
                                                byte reg = getByteFromFormattedHex(sub_sub_child.Attributes.GetNamedItem("registerLogicalAddress").Value);
                                                // The number of bytes in the value is not written
                                                // into the image. Only the address byte and the raw
                                                // value bytes are appended.
                                                byte[] value = getBytesFromFormattedHex(sub_sub_child.Attributes.GetNamedItem("registerValue").Value);
                                                logger.debug(sub_sub_child.Attributes.GetNamedItem("registerLogicalAddress").Value + "=" + sub_sub_child.Attributes.GetNamedItem("registerValue").Value);
                                                nvm_custom.Add(reg);
                                                nvm_custom.AddRange(value);
                                            }
                                        }
                                        else
                                        {
                                            logger.debug("No children");
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A missing attribute, a short or bad hex string, or any other error
                        // inside the walk aborts with BadArguments before any exchange, so nothing
                        // partial is written.
                        logger.error("Error while parsing file: " + ex.Message);
                        CleanupCommon(ExitCode.BadArguments);
                        return;
                    }

                    // Fill out DPC with zeroes
                    if (nvm_dpc.Count() < 225)
                    {
                        while (nvm_dpc.Count() != 225) nvm_dpc.Add(0x00);
                    }
                    // At this point the DPC section has been padded to 225 bytes, and longer DPC
                    // data is left unchanged. The custom section is then closed with the two bytes
                    // 0xFF 0xFF.
                    nvm_custom.Add(0xFF);
                    nvm_custom.Add(0xFF);

                    nvm.Add(0xC0); // NvM magic
                    nvm.Add(0x51); // NvM magic
                    // The header continues with the local month, day, hour and minute, one byte
                    // each, read from the clock at build time.
                    nvm.Add((byte)DateTime.Now.Month);
                    nvm.Add((byte)DateTime.Now.Day);
                    nvm.Add((byte)DateTime.Now.Hour);
                    nvm.Add((byte)DateTime.Now.Minute);
                    // The total covers both sections plus the 4 bytes of their two length words,
                    // but not the 10-byte header. For example, 225 DPC bytes and 9 custom bytes
                    // give 225 + 9 + 4 = 238, written as EE 00 00 00.
                    uint total_size = (uint)nvm_dpc.Count() + (uint)nvm_custom.Count() + 4;
                    nvm.AddRange(BinUtils.FromDword(total_size, BinUtils.Endianness.Little_Endian));
                    // Each section is preceded by its own little-endian 16-bit length. For
                    // example, the padded DPC section gets E1 00 for 225 bytes.
                    nvm.AddRange(BinUtils.FromWord((ushort)nvm_dpc.Count(), BinUtils.Endianness.Little_Endian));
                    nvm.AddRange(nvm_dpc);
                    nvm.AddRange(BinUtils.FromWord((ushort)nvm_custom.Count(), BinUtils.Endianness.Little_Endian));
                    nvm.AddRange(nvm_custom);
                }
                // The header alone is 10 bytes, so this check passes only when the image was
                // built. Once the root was found, the image is at least 241 bytes long.
                if (nvm.Count() > 10)
                {
                    if (!quiet) Console.WriteLine("Earsing PN config stored in NVM");
                    DirectDevice.CLA iso_cla = DirectDevice.CLA.SAM;
                    List<byte> iso_cmd_list = new List<byte>();

                    // The whole image is appended to the write command and sent in one exchange,
                    // with no splitting.
                    iso_cmd_list.AddRange(new byte[] { 0x89, 1, 1 });
                    iso_cmd_list.AddRange(nvm);
                    byte[] iso_cmd = iso_cmd_list.ToArray();
                    if (!quiet) Console.WriteLine(String.Format("<<< {0:X02} {1}", (byte)iso_cla, BinConvert.ToHex(iso_cmd)));
                    if (!device.Exchange(iso_cla, iso_cmd, out byte[] iso_resp))
                    {
                        CleanupCommon(ExitCode.DeviceExchangeFailed);
                        return;
                    }

                    if (!quiet) Console.WriteLine(String.Format(">>>    {0}", BinConvert.ToHex(iso_resp)));
                    // Unlike the read branch, write success requires a reply of exactly one byte,
                    // 0x00.
                    if ((iso_resp.Length == 1) && (iso_resp[0] == 0x00))
                    {
                        ConsoleColor(System.ConsoleColor.Yellow);
                        string str = StrUtils.ToStr_UTF8(iso_resp, 1);
                        if (!quiet) Console.WriteLine("       {0}", str);

                        ConsoleColor();
                    }
                    else
                    {
                        logger.error("Error while communicating with device");
                        CleanupCommon(ExitCode.DeviceExchangeFailed);
                        return;
                    }

                    // A successful write resets the device unless -n was given.
                    if (!noReset)
                    {
                        Ask_for_reset();
                    }
                }
                else
                {
                    logger.error("Result array is too short");
                    CleanupCommon(ExitCode.BadArguments);
                    return;
                }
            }

            else if (action == Action.ErasePnConfigNvm)
            {
                if (!quiet) Console.WriteLine("Earsing PN config stored in NVM");
                DirectDevice.CLA iso_cla = DirectDevice.CLA.SAM;
                // The erase command carries no payload, only the sub-command byte 2.
                byte[] iso_cmd = new byte[] { 0x89, 1, 2 };
                if (!quiet) Console.WriteLine(String.Format("<<< {0:X02} {1}", (byte)iso_cla, BinConvert.ToHex(iso_cmd)));
                if (!device.Exchange(iso_cla, iso_cmd, out byte[] iso_resp))
                {
                    CleanupCommon(ExitCode.DeviceExchangeFailed);
                    return;
                }
                if (!quiet) Console.WriteLine(String.Format(">>>    {0}", BinConvert.ToHex(iso_resp)));
                // As for write, only a single 0x00 byte in the reply counts as success.
                if ((iso_resp.Length == 1) && (iso_resp[0] == 0x00))
                {
                    ConsoleColor(System.ConsoleColor.Yellow);
                    string str = StrUtils.ToStr_UTF8(iso_resp, 1);
                    if (!quiet) Console.WriteLine("       {0}", str);
                    ConsoleColor();
                }
                else
                {
                    logger.error("Error while communicating with device");
                    CleanupCommon(ExitCode.DeviceExchangeFailed);
                    return;
                }
                // A successful erase also resets the device unless -n was given.
                if (!noReset)
                {
                    Ask_for_reset();
                }
            }
            else
            {
                Console.WriteLine("Invalid action");
                CleanupCommon(ExitCode.BadArguments);
                return;
            }

            CleanupCommon(ExitCode.Success);
        }

        /// <summary>
        /// Drops the first two characters, whatever they are, and parses the rest as one hex byte,
        /// so "0x1A" gives 0x1A. A string shorter than two characters makes Substring throw
        /// ArgumentOutOfRangeException, which the XML walk catches as a parse error.
        /// </summary>
        private byte getByteFromFormattedHex(string hex)
        {
            hex = hex.Substring(2, hex.Length - 2);
            return BinConvert.HexToByte(hex);
        }

        /// <summary>
        /// Same prefix stripping as above, but the rest goes to BinConvert.HexToBytes, so "0x0102"
        /// gives the two bytes 0x01 and 0x02.
        /// </summary>
        private byte[] getBytesFromFormattedHex(string hex)
        {
            hex = hex.Substring(2, hex.Length - 2);
            return BinConvert.HexToBytes(hex);
        }

        /// <summary>
        /// Steps run in a fixed order: check that the file exists, load it, optionally send the
        /// 0x83 defaults command, then write SAM AV keys, SAM AV RSA keys, ATECC keys, PKI
        /// certificates and finally registers. A reset follows if anything was written. Because the
        /// defaults command comes before every write, what the file writes is applied after it.
        /// </summary>
        private void WriteConfigFromFile(string configFile)
        {
            logger.debug("Reading config file {0}", configFile);
            if (!File.Exists(configFile))
            {
                FailedMessage = String.Format("File {0} not found", configFile);
                CleanupCommon(ExitCode.FileNotFound);
                return;
            }

            // A null result from LoadFromFile is treated as invalid content and ends with
            // FileInvalid before the device is touched.
            ConfigData config = ConfigData.LoadFromFile(configFile);
            if (config == null)
            {
                FailedMessage = String.Format("Content of file {0} is invalid", configFile);
                CleanupCommon(ExitCode.FileInvalid);
                return;
            }

            config.Dump(0);

            // This step is skipped by -k, and also by -r and -w.
            if (!noLoadDefaults)
            {
                if (!quiet) Console.WriteLine("Loading default config");
                DirectDevice.CLA iso_cla = DirectDevice.CLA.SAM;
                byte[] iso_cmd = new byte[] { 0x83 };
                if (!quiet) Console.WriteLine(String.Format("<<< {0:X02} {1}", (byte)iso_cla, BinConvert.ToHex(iso_cmd)));
                if (!device.Exchange(iso_cla, iso_cmd, out byte[] iso_resp))
                {
                    CleanupCommon(ExitCode.DeviceExchangeFailed);
                    return;
                }

                if (!quiet) Console.WriteLine(String.Format(">>>    {0}", BinConvert.ToHex(iso_resp)));
                // The reply to the defaults command is only displayed, starting after the status
                // byte and decoded as UTF-8. Any other reply is not treated as an error and the
                // writes go ahead.
                if ((iso_resp.Length > 1) && (iso_resp[0] == 0x00))
                {
                    ConsoleColor(System.ConsoleColor.Yellow);
                    string str = StrUtils.ToStr_UTF8(iso_resp, 1);
                    if (!quiet) Console.WriteLine("       {0}", str);
                    ConsoleColor();
                }
            }

            // Set by any successful write in the loops below, so a file that yields no entries at
            // all causes no reset.
            bool written = false;

            Dictionary<byte, byte[]> entries = config.GetSamAvEntries();
            if (entries.Count > 0)
            {
                if (!quiet) Console.WriteLine("Writing keys in the SAM AV...");
                foreach (KeyValuePair<byte, byte[]> entry in entries)
                {
                    if (!quiet) Console.WriteLine("\t{0:X02}={1}", entry.Key, BinConvert.ToHex(entry.Value));
                    // Key numbers above 0x7F are refused before the write. Entries written before
                    // a refusal or a failure stay written, because nothing is rolled back.
                    if (entry.Key > 0x7F)
                    {
                        Console.WriteLine("Forbidden SAM AV key number {0:X02}", entry.Key);
                        Exit(ExitCode.DeviceExchangeFailed);
                        return;
                    }
                    if (!device.SamAv.SetKeyEntry(entry.Key, entry.Value, true))
                    {
                        Console.WriteLine("Failed to write SAM AV key {0:X02}", entry.Key);
                        Exit(ExitCode.DeviceExchangeFailed);
                        return;
                    }
                    written = true;
                }
            }

            entries = config.GetSamAvRsaEntries();
            if (entries.Count > 0)
            {
                if (!quiet) Console.WriteLine("Writing keys in the SAM AV...");
                foreach (KeyValuePair<byte, byte[]> entry in entries)
                {
                    if (!quiet) Console.WriteLine("\t{0:X02}={1}", entry.Key, BinConvert.ToHex(entry.Value));
                    // RSA key numbers are limited to 0..3.
                    if (entry.Key > 3)
                    {
                        Console.WriteLine("Forbidden SAM AV RSA key number {0:X02}", entry.Key);
                        Exit(ExitCode.DeviceExchangeFailed);
                        return;
                    }
                    if (!device.SamAv.PkiSetPrivateKey(entry.Key, entry.Value))
                    {
                        Console.WriteLine("Failed to write SAM AV RSA key {0:X02}", entry.Key);
                        Exit(ExitCode.DeviceExchangeFailed);
                        return;
                    }
                    written = true;
                }
            }

            entries = config.GetAtEccEntries();
            if (entries.Count > 0)
            {
                if (!quiet) Console.WriteLine("Writing keys in the ATECC...");
                foreach (KeyValuePair<byte, byte[]> entry in entries)
                {
                    if (!quiet) Console.WriteLine("\t{0:X02}={1}", entry.Key, BinConvert.ToHex(entry.Value));
                    // ATECC slot numbers are limited to 0..13. This refusal exits with
                    // FileDataError, while the other range refusals use DeviceExchangeFailed.
                    if (entry.Key > 13)
                    {
                        Console.WriteLine("Forbidden ATECC key number {0:X02}", entry.Key);
                        Exit(ExitCode.FileDataError);
                        return;
                    }
                    if (!device.AtCrypto.SetEccPrivateKey(entry.Key, entry.Value, true))
                    {
                        Console.WriteLine("Failed to write ATECC key {0:X02}", entry.Key);
                        Exit(ExitCode.DeviceExchangeFailed);
                        return;
                    }
                    written = true;
                }
            }

            entries = config.GetPkiCertificatesEntries();
            if (entries.Count > 0)
            {
                if (!quiet) Console.WriteLine("Writing PKI certificates...");
                foreach (KeyValuePair<byte, byte[]> entry in entries)
                {
                    if (!quiet) Console.WriteLine("\t{0:X02}={1}", entry.Key, BinConvert.ToHex(entry.Value));
                    // Certificate numbers get no range check here and are passed straight to
                    // WritePkiCertificate.
                    if (!device.Control.WritePkiCertificate(entry.Key, entry.Value))
                    {
                        Console.WriteLine("Failed to write PKI certificate {0:X02}", entry.Key);
                        Exit(ExitCode.DeviceExchangeFailed);
                        return;
                    }
                    written = true;
                }
            }

            // Registers are written last, one call per id, in the dictionary's enumeration order.
            Dictionary<ushort, byte[]> registers = config.GetRegisters2();
            if (registers.Count > 0)
            {
                if (!quiet) Console.WriteLine("Writing configuration...");
                foreach (KeyValuePair<ushort, byte[]> register in registers)
                {
                    if (!quiet) Console.WriteLine("\t{0:X04}={1}", register.Key, BinConvert.ToHex(register.Value));
                    if (!device.Control.WriteRegister(register.Key, register.Value))
                    {
                        Console.WriteLine("Failed to write register {0:X04}", register.Key);
                        Exit(ExitCode.DeviceExchangeFailed);
                        return;
                    }
                    written = true;
                }
            }

            // The reset happens only when at least one item was written and -n was not given.
            if (written && !noReset)
            {
                Ask_for_reset();
            }
        }

        private void WriteConfigFromURL(string configFileUrl)
        {
            // GetTempFileName creates an empty file; only its name is used, to build the path the
            // download goes to, so the empty file is deleted at once.
            string tempName = Path.GetTempFileName();
            // The temporary path is the temporary name plus "-" and the last path segment of the
            // URL. For example, a URL ending in "/reader.json" gives "<tempname>-reader.json".
            string tempFile = tempName + "-" + Path.GetFileName(configFileUrl);
            File.Delete(tempName);
            logger.trace("Downloading from URL {0}", configFileUrl);
            logger.trace("Downloading to temp file {0}", tempFile);
            // When the download fails, the program ends with FileNotFound and WriteConfigFromFile
            // is never reached.
            if (!new RestClient().DownloadTextFile(configFileUrl, tempFile))
            {
                FailedMessage = String.Format("Failed to download from {0}", configFileUrl);
                CleanupCommon(ExitCode.FileNotFound);
                return;
            }
            WriteConfigFromFile(tempFile);
            // The downloaded copy is deleted once WriteConfigFromFile returns.
            File.Delete(tempFile);
        }

        /// <summary>
        /// Maps each short option code to an action or a flag and returns false for any code it
        /// does not handle. -R and -E ignore arg, so mainStrParam keeps whatever an earlier option
        /// set.
        /// </summary>
        protected override bool OnParseArg(int c, string arg)
        {
            switch (c)
            {
                case 'f':
                    action = Action.WriteFile;
                    mainStrParam = arg;
                    break;
                case 'u':
                    action = Action.WriteUrl;
                    mainStrParam = arg;
                    break;
                case 'r':
                    action = Action.ReadRegister;
                    mainStrParam = arg;
                    // Reading a register forces noLoadDefaults, so a later -f in the same command
                    // line would skip the defaults command.
                    noLoadDefaults = true;
                    break;
                case 'w':
                    action = Action.WriteRegister;
                    mainStrParam = arg;
                    noLoadDefaults = true;
                    break;
                case 't':
                    text = true;
                    break;
                case 'k':
                    noLoadDefaults = true;
                    break;
                case 'n':
                    noReset = true;
                    break;
                case 'F':
                    useFreeRead = true;
                    break;
                case 'R':
                    action = Action.ReadPnConfigNvm;
                    break;
                case 'W':
                    action = Action.WritePnConfigNvm;
                    mainStrParam = arg;
                    break;
                case 'E':
                    action = Action.ErasePnConfigNvm;
                    break;
                case 'd':
                    action = Action.Dump;
                    mainStrParam = arg;
                    break;
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Runs after option parsing and picks up only the first leftover argument. For example,
        /// "tool reader.json" behaves like "--file reader.json". This happens only when no option
        /// has set an action or a parameter.
        /// </summary>
        protected override bool AfterParseArgs(string[] args, int optind)
        {
            // Guess what the user intended when he omitted the option for the config file
            if (action == Action.Unknown && mainStrParam == null && optind < args.Length)
            {
                action = Action.WriteFile;
                mainStrParam = args[optind];
            }

            // When nothing chose an action, the method returns false after printing "Unknown
            // action".
            if (action == Action.Unknown)
            {
                Console.WriteLine("Unknown action");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Long options map onto the short codes: "config" is an alias of 'f', and "keep",
        /// "no-load-default" and "no-load-defaults" all map to 'k'.
        /// </summary>
        protected override void OverrideArgsOptions(ref List<LongOpt> options)
        {
            options.Add(new LongOpt("file", Argument.Required, null, 'f'));
            options.Add(new LongOpt("url", Argument.Required, null, 'u'));
            options.Add(new LongOpt("config", Argument.Required, null, 'f'));
            options.Add(new LongOpt("read", Argument.Required, null, 'r'));
            options.Add(new LongOpt("write", Argument.Required, null, 'w'));
            options.Add(new LongOpt("text", Argument.None, null, 't'));
            options.Add(new LongOpt("keep", Argument.None, null, 'k'));
            options.Add(new LongOpt("free", Argument.None, null, 'F'));
            options.Add(new LongOpt("no-load-default", Argument.None, null, 'k'));
            options.Add(new LongOpt("no-load-defaults", Argument.None, null, 'k'));
            options.Add(new LongOpt("no-reset", Argument.None, null, 'n'));
            options.Add(new LongOpt("read-pn-config-nvm", Argument.None, null, 'R'));
            options.Add(new LongOpt("write-pn-config-nvm", Argument.Required, null, 'W'));
            options.Add(new LongOpt("erase-pn-config-nvm", Argument.None, null, 'E'));
            options.Add(new LongOpt("dump", Argument.Required, null, 'd'));
        }

        protected override void OverrideArgsString(ref string optstring)
        {
            // A colon follows each option that takes an argument (f, u, r, w, d and W), matching
            // the options registered with Argument.Required above.
            optstring += "f:u:r:w:d:tFknRW:E";
        }

        protected override void Banner()
        {
            Console.WriteLine(" _____         _         _____             _____         ___ _     ");
            Console.WriteLine("|   __|___ ___|_|___ ___|     |___ ___ ___|     |___ ___|  _|_|___ ");
            Console.WriteLine("|__   | . |  _| |   | . |   --| . |  _| -_|   --| . |   |  _| | . |");
            Console.WriteLine("|_____|  _|_| |_|_|_|_  |_____|___|_| |___|_____|___|_|_|_| |_|_  |");
            Console.WriteLine("      |_|           |___|                                     |___|");
        }

        protected override void Usage()
        {
            // The usage text describes the file, URL, single-register and NVM actions, then
            // appends the shared text through Usage_Common(true).
            Console.WriteLine("  " + AppInfo.Name + " [PARAMETERS] [[OPTIONS]]");
            Console.WriteLine();
            Console.WriteLine("Write a configuration into from a device:");
            Console.WriteLine("  " + AppInfo.Name + " --file <FILE> [OPTIONS]");
            Console.WriteLine("    <FILE> must be a valid .multiconf or .JSON file");
            Console.WriteLine("  " + AppInfo.Name + " --url <URL> [OPTIONS]");
            Console.WriteLine("    <URL> must target a valid .multiconf or .JSON file");
            Console.WriteLine();
            Console.WriteLine("Change one configuration register:");
            Console.WriteLine("  " + AppInfo.Name + " --write <ADDRESS>=<VALUE> [OPTIONS]");
            Console.WriteLine();
            Console.WriteLine("Read-back one configuration register:");
            Console.WriteLine("  " + AppInfo.Name + " --read <ADDRESS> [OPTIONS]");
            Console.WriteLine();
            Console.WriteLine("Keep registers which are not specified in the file, can only be used with -f option:");
            Console.WriteLine("  " + AppInfo.Name + " --no-load-defaults");
            Console.WriteLine();
            Console.WriteLine("Do not reset product after it has been configured");
            Console.WriteLine("  " + AppInfo.Name + " --no-reset");
            Console.WriteLine();
            Console.WriteLine("Read the PN5180 configuration stored in the NVM");
            Console.WriteLine("  " + AppInfo.Name + " --read-pn-config-nvm");
            Console.WriteLine();
            Console.WriteLine("Write in the NVM the PN5180 configuration");
            Console.WriteLine("  " + AppInfo.Name + " --write-pn-config-nvm <XML FILE>");
            Console.WriteLine();
            Console.WriteLine("Erase the PN5180 configuration stored in the NVM");
            Console.WriteLine("  " + AppInfo.Name + " --erase-pn-config-nvm");
            Console.WriteLine();
            Usage_Common(true);
        }
    }
}
