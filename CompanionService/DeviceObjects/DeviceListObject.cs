/*
 * Keeps an in-memory registry of readers found on the host (USB devices with vendor ID 0x1C34 and
 * BLE devices) and one long-lived low-level controller per reader, and serves them by ID, serial
 * number or PC/SC reader name. UpdateList rebuilds the registry from a fresh platform-specific
 * enumeration, closes the controllers of readers that vanished, then binds, opens and interrogates
 * a controller for every reader still present. Identity data read from a reader goes into two
 * caches keyed "DeviceId/Entry", so a reader that stays attached across rescans is asked again
 * only for entries that were never stored. The public methods that touch the lists hold one lock
 * object. Cleanup closes everything and leaves both lists null, after which the lookups return
 * null. GetDeviceListHash gives a fingerprint of what is attached without opening anything.
 */
using Newtonsoft.Json;
using SpringCard.LibCs;
using SpringCard.LibCs.Windows;
using SpringCard.LibCs.Windows.WMI;
using SpringCard.SpringCore.Direct;
using SpringCard.SpringCore.Direct.Ble;
using SpringCard.SpringCore.Direct.PCSC;
using SpringCard.SpringCore.Direct.Usb;
using System;
using System.Collections.Generic;
using System.Linq;

using LibUsbDotNet;
using LibUsbDotNet.Main;

using PCSC = SpringCard.PCSC;

using CompanionService.Common;
using SpringCard.LibCs.Translations;

namespace CompanionService.DeviceObjects
{
    /// <summary>
    /// ToString serializes the current devices as an indented JSON array, taken from a snapshot
    /// made under the lock.
    /// </summary>
    public class DeviceListObject : JsonableObject
    {
        // ==============================================================================================
        // List(s) of device(s)
        // ==============================================================================================

        object listsLocker = new object();
        /// <summary>
        /// Devices of the latest enumeration, keyed by DeviceId (the ComputeId hash of a path,
        /// parent PnP ID or BLE address). Every UpdateList clears and refills it, so its Device
        /// objects are new after each scan.
        /// </summary>
        private Dictionary<string, Device> deviceList = new Dictionary<string, Device>();
        /// <summary>
        /// Low-level controllers keyed by the same DeviceId. Unlike deviceList, this map survives
        /// UpdateList, so open handles are kept across rescans; only entries whose ID is no longer
        /// enumerated are dropped.
        /// </summary>
        private Dictionary<string, DirectDevice> directDeviceList = new Dictionary<string, DirectDevice>();

        // ==============================================================================================
        // Cache system for device info
        // ==============================================================================================

        private Dictionary<string, byte[]> cacheRawEntries = new Dictionary<string, byte[]>();
        /// <summary>
        /// Together with cacheRawEntries above, maps "DeviceId/Entry" paths to values read from a
        /// device: byte[] values go in the raw map and strings here, so the same entry name in both
        /// never collides. A stored null counts as present: Fetch returns true for it, and the
        /// device is not asked again until Forget drops that device's prefix.
        /// </summary>
        private Dictionary<string, string> cacheStringEntries = new Dictionary<string, string>();

        // ==============================================================================================
        // Constructors
        // ==============================================================================================

        private Logger logger;
        /// <summary>
        /// Counter used only for the logger suffix. The post-increment in the constructor passes
        /// its current value, which is 0 on a new object.
        /// </summary>
        private int instance;
        /// <summary>
        /// Construction is not passive: UpdateList runs at once, so devices are enumerated,
        /// controllers created and opened, and identity data read before the constructor returns.
        /// </summary>
        public DeviceListObject()
        {
            logger = new Logger(this, "" + (instance++));

            // List the devices :
            UpdateList();

        }

        /// <summary>
        /// The finalizer reuses Cleanup, so controllers still in the lists are closed even if
        /// Cleanup was never called explicitly. Because Cleanup nulls both lists, a later run finds
        /// nothing left to close.
        /// </summary>
        ~DeviceListObject()
        {
            Cleanup();
        }

        /// <summary>
        /// Manually cleanup the device list, should be used to close
        /// all devices before exiting the program
        /// </summary>
        public void Cleanup()
        {
            // Holding listsLocker keeps UpdateList and the lookups from working on a list that is
            // half closed.
            lock (listsLocker)
            {
                // This null check lets Cleanup run more than once, since the first run sets both
                // lists to null.
                if (directDeviceList != null)
                {
                    // Close devices
                    foreach (KeyValuePair<string, DirectDevice> pair in directDeviceList)
                    {
                        if (pair.Value != null)
                        {
                            // Close and Dispose errors are swallowed per controller, so one
                            // failing device cannot stop the others from being released.
                            try
                            {
                                pair.Value.Close();
                                pair.Value.Dispose();
                            }
                            catch
                            {
                            }
                        }
                    }
                    directDeviceList.Clear();
                    // Setting the map to null marks the object as cleaned up. Later enumerations
                    // have no controller map to reuse.
                    directDeviceList = null;
                }

                if (deviceList != null)
                {
                    // This pass reaches each device's Direct, including controllers that were not
                    // kept in directDeviceList. A controller that was in both lists gets Close and
                    // Dispose a second time, and any exception is swallowed either way.
                    foreach (KeyValuePair<string, Device> pair in deviceList)
                    {
                        Device device = pair.Value;
                        if (device.Direct != null)
                        {
                            try
                            {
                                device.Direct.Close();
                                device.Direct.Dispose();
                            }
                            catch
                            {
                            }
                        }
                    }
                    deviceList.Clear();
                    // After this, Get, GetIds, GetFromSerialNumber and GetFromPcscReader find the
                    // list null and return null.
                    deviceList = null;
                }
            }
        }


        // ==============================================================================================
        // List Handling
        // ==============================================================================================

        /// <summary>
        /// Check if a device is known by the system, by its serial number, given
        /// by a direct exchange with the device
        /// </summary>
        /// <param name="SerialNumber">The device serial number to search</param>
        /// <returns></returns>
        public Device GetFromSerialNumber(string SerialNumber)
        {
            // Linear scan in the dictionary's enumeration order; the first device whose
            // SerialNumber equals the argument wins. SerialNumber comes from the USB descriptor or
            // from ExploreUnderlyingDevice, so a device that reported none is never matched.
            lock (listsLocker)
            {
                if (deviceList != null)
                {
                    foreach (KeyValuePair<string, Device> entry in deviceList)
                    {
                        // Because of the explicit null test, a null argument never matches a
                        // device that lacks a serial number.
                        if (entry.Value.SerialNumber != null && entry.Value.SerialNumber == SerialNumber)
                        {
                            return entry.Value;
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Check if a specific PC/SC reader belongs to one of the devices we know about
        /// </summary>
        /// <param name="ReaderName">The reader name</param>
        /// <returns></returns>
        public Device GetFromPcscReader(string ReaderName)
        {
            // Compares the reader name against every name in each device's Pcsc.Names; on Windows
            // these names come from the PC/SC reader list grouped by instance ID during
            // enumeration. The string == comparison is ordinal and case-sensitive.
            lock (listsLocker)
            {
                if (deviceList != null)
                {
                    foreach (KeyValuePair<string, Device> entry in deviceList)
                    {
                        if (entry.Value.Pcsc != null && entry.Value.Pcsc.Names != null)
                        {
                            foreach (string name in entry.Value.Pcsc.Names)
                            {
                                if (name == ReaderName)
                                {
                                    return entry.Value;
                                }
                            }
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Return the device with the given ID ("first" and "last" select the first or last entry)
        /// </summary>
        /// <returns>Device information, or NULL if no such device is available</returns>
        public Device Get(string Id)
        {
            // The two keywords are first resolved to a real key, then an ordinary lookup follows,
            // so the result is always the device stored under that key or null.
            lock (listsLocker)
            {
                if (deviceList == null)
                {
                    logger.trace("No devices");
                    return null;
                }

                if (Id != null)
                {
                    switch (Id)
                    {
                        // "first" takes the key of the first entry in enumeration order and leaves
                        // the loop at once.
                        case "first":
                            {
                                foreach (KeyValuePair<string, Device> entry in deviceList)
                                {
                                    Id = entry.Key;
                                    break;
                                }
                                break;
                            }
                        // "last" walks the whole dictionary and keeps the final key it saw. With
                        // an empty list neither keyword is replaced, so the lookup below fails and
                        // null is returned.
                        case "last":
                            {
                                foreach (KeyValuePair<string, Device> entry in deviceList)
                                {
                                    Id = entry.Key;
                                }
                                break;
                            }
                    }
                }

                // Any other string lands here with a trace and null, including an ID that
                // disappeared in the latest UpdateList.
                if (!deviceList.ContainsKey(Id))
                {
                    logger.trace("No device with ID={0}", Id);
                    return null;
                }

                return deviceList[Id];
            }
        }

        /// <summary>
        /// Returns a copy of the keys taken under the lock, so a caller can iterate it while
        /// UpdateList rebuilds the list. Returns null after Cleanup.
        /// </summary>
        public string[] GetIds()
        {
            lock (listsLocker)
            {
                if (deviceList == null)
                    return null;
                return deviceList.Keys.ToArray();
            }
        }

        /// <summary>
        /// Enumerate all devices and compute the hash of the list, without touching the devices
        /// </summary>
        public string GetDeviceListHash()
        {
            // Takes no lock and opens no device: it only asks the platform for identifiers. Two
            // calls give the same value as long as the same identifiers are listed in the same
            // order.
            logger.debug("Enumerating the devices");

            List<string> stringParts = new List<string>();

            // Enumerate USB devices

            if (Globals.ServiceConfig.Settings.UsbEnabled)
            {
                if (SystemInfo.GetRuntimeSystem() == SystemInfo.RuntimeSystem.WIN)
                {
                    // On Windows the parts are PnP device IDs and elsewhere libusb device paths,
                    // so hashes made on the two platforms cannot be compared.
                    stringParts.AddRange(GetUsbDeviceIdsWindows());
                }
                else
                {
                    // Maybe Linux or Macos
                    stringParts.AddRange(GetUsbDeviceIdsUnix());
                }
            }

            // Enumerate BLE devices

            if (Globals.ServiceConfig.Settings.BleEnabled)
            {
                logger.debug("Listing BLE devices (Windows)");
                // BleDirect.EnumDevices may return null; in that case no BLE parts are added.
                List<BleDirectDevice> bleDirectDevices = BleDirect.EnumDevices();
                if (bleDirectDevices != null)
                {
                    foreach (BleDirectDevice device in bleDirectDevices)
                    {
                        // The "BLE_" prefix plus the address is the same text GetBleDeviceList
                        // hashes into a BLE DeviceId.
                        stringParts.Add("BLE_" + device.Address);
                    }
                }
            }


            // Parts are joined with "|" in the order found, USB first and then BLE. For example,
            // two USB IDs A and B and one address C give "A|B|BLE_C" before hashing, so any change
            // in membership or order changes the input.
            return CompanionServiceUtils.ComputeId(String.Join("|", stringParts));
        }

        /// <summary>
        /// Keeps every entry of USB.EnumDevices whose vendor ID is 0x1C34, whatever its
        /// ParentPnpDeviceId, and returns their PnP device IDs.
        /// </summary>
        private List<string> GetUsbDeviceIdsWindows()
        {
            logger.debug("Listing USB devices (Windows)");
            List<string> listOfIds = new List<string>();
            List<DeviceInfo> table = USB.EnumDevices();
            if (table != null)
            {
                foreach (DeviceInfo deviceInfo in table)
                {
                    if (deviceInfo.wVendorID == 0x1C34)
                    {
                        listOfIds.Add(deviceInfo.PnpDeviceID);
                    }
                }
            }
            return listOfIds;
        }

        /// <summary>
        /// Same vendor filter as the Windows variant, applied to LibUsbDotNet's registry list. The
        /// device path is kept because it is the string GetUsbDeviceListUnix hashes into the
        /// DeviceId.
        /// </summary>
        private List<string> GetUsbDeviceIdsUnix()
        {
            logger.debug("Listing USB devices (Unix)");

            List<string> listOfIds = new List<string>();
            foreach (UsbRegistry reg in UsbDevice.AllDevices)
            {
                if (reg.Vid == 0x1C34) // Vendor Id
                {
                    listOfIds.Add(reg.DevicePath);
                }
            }

            return listOfIds;
        }

        /// <summary>
        /// Builds Device entries on non-Windows hosts by opening each vendor-0x1C34 device through
        /// LibUsbDotNet, reading its descriptors and classifying its interfaces. Only devices
        /// classified as "direct" get a DirectPath. No PcscPnpId is ever set here, so
        /// CreateUnderlyingDirectDevice falls back to a DummyDirectDevice for all other devices.
        /// </summary>
        private Dictionary<string, Device> GetUsbDeviceListUnix()
        {
            logger.debug("Enumerating devices (Unix)...");
            Dictionary<string, Device> result = new Dictionary<string, Device>();
            UsbDirect.EnumDevices();
            UsbRegDeviceList allDevices = UsbDevice.AllDevices;

            // Each registry entry is handled on its own, and its LibUsbDotNet handle is closed at
            // the end of the iteration when one was obtained.
            foreach (UsbRegistry usbRegistry in allDevices)
            {
                // ==============================================================================================
                // Filter devices
                // ==============================================================================================
                if (usbRegistry.Vid != 0x1c34)
                    continue;

                // Computing a unique identifier for this hardware
                Device device;
                // The ID comes from the device path, so it stays the same across updates.
                string deviceId = CompanionServiceUtils.ComputeId(usbRegistry.DevicePath);

                // Getting the device from the enumeration if it already exists
                if (result.ContainsKey(deviceId))
                {
                    // The ID is derived from the device path, so a second registry entry with the
                    // same path merges into the same Device.
                    device = result[deviceId];
                }
                else
                {
                    device = new Device(deviceId);
                }

                // Opening existing device at the given index
                UsbDevice usbDevice;
                // Open is used here only to reach the descriptors. If it fails, the Device keeps
                // only its ID and no profile, and it is still added to the result.
                if (usbRegistry.Open(out usbDevice))
                {
                    // We have direct access to the device. We can get the needed parameters.
                    device.Channel = "usb";
                    device.Status = "ok";
                    device.VendorId = usbRegistry.Vid;
                    device.ProductId = usbRegistry.Pid;
                    // Rev is printed with at least three digits and split before the last two. Rev
                    // 123 gives "123" and version "1.23"; Rev 5 gives "005" and "0.05"; Rev 1234
                    // gives "12.34".
                    string revStr = usbRegistry.Rev.ToString("000");
                    device.Version = revStr.Substring(0, revStr.Length - 2) + "." + revStr.Substring(revStr.Length - 2, 2);
                    // PnpId is "02", then VID and PID as four hex digits each, then Rev as four
                    // decimal digits. For example, VID 0x1C34, PID 0x0001 and Rev 123 give
                    // "021C3400010123".
                    device.PnpId = "02" + usbRegistry.Vid.ToString("X4") + usbRegistry.Pid.ToString("X4") + usbRegistry.Rev.ToString("0000");
                    device.SerialNumber = usbDevice.Info.SerialString;
                    device.Name = usbRegistry.Name;
                    // Manufacturer and product strings are joined with a space.
                    // ExploreUnderlyingDevice may later replace this with names read through the
                    // controller.
                    device.FriendlyName = usbDevice.Info.ManufacturerString + " " + usbDevice.Info.ProductString;

                    // Analyzing interface description, we are searching for the following ones :
                    // Descriptor | Class | Subclass | Protocol | Service
                    // ---------- | ----- | -------- | -------- | -------
                    // 1          | 0x02  |     —    |    —     | CDC (COMM)
                    // 2          | 0xFF  |     —    |    —     | VENDOR DEFINED (DIRECT)
                    // 3          | 0x03  | 0x00     | 0x00     | HID REPORT
                    // 4          | 0x0B  | 0x00     | —        | USB-CCID (PC/SC)

                    if (usbDevice.Configs.Count > 0)
                    {
                        logger.debug(string.Format("The device has {0} interfaces(s)", usbDevice.Configs[0].InterfaceInfoList.Count));

                        // Only the first configuration is inspected. Profile is overwritten by
                        // each recognised interface, so the last matching interface in descriptor
                        // order decides it. Mode is set only while still empty, so the first
                        // matching interface decides that.
                        for (int i = 0; i < usbDevice.Configs[0].InterfaceInfoList.Count; i++)
                        {
                            var interfaceDescriptor = usbDevice.Configs[0].InterfaceInfoList[i].Descriptor;

                            // The class enum is turned into its numeric class code through
                            // GetHashCode and a byte cast, so the switch below can compare raw
                            // values.
                            byte classDescriptor = (byte)interfaceDescriptor.Class.GetHashCode();
                            logger.debug("USB CLass = 0x" + classDescriptor.ToString("X02"));
                            switch (classDescriptor)
                            {
                                // Classes 0x00 and 0x01 are only logged or skipped and leave
                                // Profile and Mode unchanged.
                                case 0x00:
                                    logger.debug("USB CLass descritor = 0x" + interfaceDescriptor.Class.ToString("X02"));
                                    break;

                                case 0x01:
                                    // AUDIO
                                    break;

                                // A CDC interface sets the comm profile but leaves Mode alone.
                                case 0x02:
                                    // CDC
                                    device.Profile = "comm";
                                    break;

                                case 0x03:
                                    // HID
                                    device.Profile = "hid";
                                    if (String.IsNullOrEmpty(device.Mode))
                                    {
                                        device.Mode = "reader";
                                    }
                                    break;

                                // A CCID interface gives the pc/sc profile. On this platform no
                                // reader names or PcscPnpId are attached, so the controller will
                                // not use PC/SC for it.
                                case 0x0b:
                                    // USB-CCID = PC/SC
                                    device.Profile = "pc/sc";
                                    if (String.IsNullOrEmpty(device.Mode))
                                    {
                                        device.Mode = "coupler";
                                    }
                                    break;

                                case 0xff:
                                    // Vendor specific = Direct exchanges
                                    device.Profile = "direct";
                                    if (String.IsNullOrEmpty(device.Mode))
                                    {
                                        device.Mode = "direct";
                                    }
                                    break;

                                default:
                                    break;
                            }
                        }
                    }
                    else
                    {
                        logger.debug("usbDevice.Configs is empty");
                    }
                }
                else
                {
                    logger.warning("Failed to get a direct access to the device");
                }

                logger.debug(string.Format("Device {0}, VID = {1}, PID = {2}", allDevices.IndexOf(usbRegistry), usbRegistry.Vid.ToString("X4"), usbRegistry.Pid.ToString("X4")));

                if (!String.IsNullOrEmpty(device.Profile))
                {
                    logger.debug("Service={0}", device.Profile);
                }

                // After classification, only "direct" devices get a path. SymbolicName is what
                // CreateUnderlyingDirectDevice later hands to UsbDirectDevice.
                switch (device.Profile)
                {
                    case "direct":
                        device.DirectPath = usbRegistry.SymbolicName;
                        break;

                    default:
                        // As for Linux, we use libusb and we cannot open CDC and HID interfaces (hence know
                        // the underlying PC/SC reader name), we cannot support CDC or HID on this platform.
                        logger.warning("On Linux Only USB direct and PC/SC are supported for the moment");
                        break;
                }

                // The device is stored even when it could not be opened or has no supported
                // profile, so it still shows in the list with whatever fields were set.
                result[deviceId] = device;

                // Releases the handle used for descriptor reading. The controller created later
                // does its own Open in OpenUnderlyingDevice.
                if (usbDevice != null)
                {
                    usbDevice.Close();
                }
            }

            logger.debug(string.Format("{0} USB device(s) found", result.Count));
            return result;
        }

        /// <summary>
        /// pcscDevices maps a device instance ID to its reader names joined with '|'; for example
        /// "R0|R1" becomes two names. An unknown ID gives an empty array, never null.
        /// </summary>
        private string[] GetPcscReaderNamesForDevice(string deviceId, Dictionary<string, string> pcscDevices)
        {
            if (pcscDevices.ContainsKey(deviceId))
            {
                return pcscDevices[deviceId].Split('|');
            }

            return new string[] { };
        }

        /// <summary>
        /// On Windows a reader can appear as one parent USB entry plus one entry per interface.
        /// Every entry with vendor ID 0x1C34 is folded into one Device keyed by the hash of the
        /// parent's PnP ID. Each interface's driver service decides which details are attached:
        /// WinUSB path, HID instance, COM port or PC/SC reader names. The helper tables are fetched
        /// once, up front, and matched by string comparison.
        /// </summary>
        private Dictionary<string, Device> GetUsbDeviceListWindows()
        {
            logger.debug("Enumerating devices (Windows)...");
            Dictionary<string, Device> result = new Dictionary<string, Device>();

            // ==============================================================================================
            // Enumerating Direct-compliant USB devices
            // ==============================================================================================
            logger.debug("Looking for WinUsb devices...");
            List<string> winUsbDevices = UsbDirect.EnumDevices();

            // ==============================================================================================
            // Enumerating HID devices
            // ==============================================================================================
            logger.debug("Looking for HID devices...");
            List<DeviceInfo> hidTable = HID.EnumDevices();

            // ==============================================================================================
            // Enumerating CDC devices
            // ==============================================================================================
            logger.debug("Looking for CDC devices...");
            List<DeviceInfo> cdcTable = Serial.EnumDevices();

            // ==============================================================================================
            // Enumerating PC/SC readers
            // ==============================================================================================
            logger.debug("Looking for PC/SC readers...");
            // Readers are grouped by device instance ID; the PC/SC branch below looks them up with
            // deviceInfo.DeviceID.
            Dictionary<string, string> pcscDevices = PCSC.SCARD.ListReadersByInstanceId(null);

            // ==============================================================================================
            // Enumerating on the whole set of USB devices
            // ==============================================================================================
            logger.debug("Reading the table of USB devices...");
            // This full table drives the main loop. The earlier tables only supply details matched
            // against its entries.
            List<DeviceInfo> usbTable = USB.EnumDevices();

            // Debug table
            foreach (DeviceInfo deviceInfo in usbTable)
            {
                if (deviceInfo.wVendorID == 0x1C34)
                {
                    logger.debug("\t{0:X04}:{1:X04} {2} {3} {4}",
                        deviceInfo.wVendorID,
                        deviceInfo.wProductID,
                        deviceInfo.HardwareID,
                        deviceInfo.PnpDeviceID,
                        deviceInfo.ParentPnpDeviceId);
                }
            }

            foreach (DeviceInfo deviceInfo in usbTable)
            {
                // ==============================================================================================
                // Filter devices
                // ==============================================================================================
                if (deviceInfo.wVendorID != 0x1C34)
                {
                    continue;
                }

                // Computing a unique identifier for this hardware
                Device device;
                string deviceId;

                // For CDC/HID devices, the interface must take the place of the parent device
                if (!String.IsNullOrEmpty(deviceInfo.ParentPnpDeviceId))
                {
                    logger.debug("Processing {0} (child of {1})", deviceInfo.PnpDeviceID, deviceInfo.ParentPnpDeviceId);
                    // When a child's ParentPnpDeviceId equals the parent's own PnpDeviceID, both
                    // hash to the same DeviceId. All interfaces of one reader then merge into one
                    // Device, whichever entry comes first.
                    deviceId = CompanionServiceUtils.ComputeId(deviceInfo.ParentPnpDeviceId);
                }
                else
                {
                    logger.debug("Processing {0}", deviceInfo.PnpDeviceID);
                    deviceId = CompanionServiceUtils.ComputeId(deviceInfo.PnpDeviceID);
                }

                logger.debug("DeviceId set to {0}", deviceId);

                // Getting the device from the enumeration if it already exists
                if (result.ContainsKey(deviceId))
                {
                    // A Device may already exist because another entry of the same reader, parent
                    // or interface, was processed earlier in this loop.
                    device = result[deviceId];
                }
                else
                {
                    device = new Device(deviceId);
                }

                // Identity fields come only from the parent entry; interface entries never
                // overwrite them.
                if (String.IsNullOrEmpty(deviceInfo.ParentPnpDeviceId))
                {
                    device.Channel = "usb";
                    device.Status = deviceInfo.Status.ToLower();
                    device.VendorId = BinConvert.ParseHexInt32(deviceInfo.VendorID);
                    device.ProductId = BinConvert.ParseHexInt32(deviceInfo.ProductID);
                    // Unlike the Unix branch, this PnpId is "02" followed by the VendorID,
                    // ProductID and VersionID strings exactly as enumerated, with no reformatting.
                    device.PnpId = "02" + deviceInfo.VendorID + deviceInfo.ProductID + deviceInfo.VersionID;
                    device.Version = deviceInfo.Version;

                    // A serial number containing '&' is not copied. ExploreUnderlyingDevice sets
                    // SerialNumber anyway once the device is opened, from its cache or from the
                    // device itself.
                    if (!deviceInfo.SerialNumber.Contains("&"))
                    {
                        device.SerialNumber = deviceInfo.SerialNumber;
                    }

                    device.Name = deviceInfo.Name;
                    device.FriendlyName = deviceInfo.FriendlyName;
                }

                // The switch keys on the lower-cased driver service of the entry, which selects
                // the kind of interface detail to attach.
                switch (deviceInfo.Service.ToLower())
                {
                    case "winusb":
                        {
                            logger.debug("\tThis is a direct device");
                            if (String.IsNullOrEmpty(device.Mode))
                            {
                                device.Mode = "direct";
                            }
                            // Converting from WMI string format to SetupDiGetInterfaceDeviceDetail format
                            // @see http://stackoverflow.com/questions/18896057/identifying-if-a-usb-device-is-winusb-or-hidusb
                            string deviceIdInterfaceFormat = deviceInfo.PnpDeviceID;
                            deviceIdInterfaceFormat = deviceIdInterfaceFormat.ToLower();
                            deviceIdInterfaceFormat = deviceIdInterfaceFormat.Replace('\\', '#');
                            deviceIdInterfaceFormat = @"\\?\" + deviceIdInterfaceFormat;
                            deviceIdInterfaceFormat += "#{c3b50bd1-8d68-4196-8fcc-04b8a3b4837e}";
                            // Each path is lower-cased before the comparison, so case differences
                            // don't prevent a match. Without a match the device gets the direct
                            // Mode but no DirectPath and no direct profile.
                            foreach (string path in winUsbDevices)
                            {
                                if (path.ToLower().Equals(deviceIdInterfaceFormat))
                                {
                                    device.DirectPath = path;
                                    // Profile becomes "direct" only when the WinUSB path was
                                    // actually found.
                                    device.Profile = "direct";
                                    break;
                                }
                            }

                            break;
                        }
                    case "hidusb":
                        {
                            logger.debug("\tThis is an HID device");
                            device.HidPnpId = deviceInfo.PnpDeviceID;
                            device.Profile = "hid";
                            // HID and PC/SC entries force their Mode, while the WinUSB branch sets
                            // it only when empty. An HID or PC/SC interface processed later
                            // therefore wins.
                            device.Mode = "reader";

                            // The HID table lists the same hardware with an HID prefix, so
                            // USB\VID_1C34&PID_0001 is looked for as HID\VID_1C34&PID_0001.
                            // Replace changes every "USB" in the string.
                            string matchingHardwareId = deviceInfo.HardwareID.Replace("USB", "HID");
                            for (int j = 0; j < hidTable.Count; j++)
                            {
                                DeviceInfo hidDevice = hidTable[j];
                                if (hidDevice.HardwareID == matchingHardwareId)
                                {
                                    device.HidInstance = hidDevice.HidInstance;
                                    // Removing the matched entry stops another interface with the
                                    // same hardware ID from taking the same HID instance. The loop
                                    // exits right after, so RemoveAt does not disturb the
                                    // iteration.
                                    hidTable.RemoveAt(j);
                                    break;
                                }
                            }

                            break;
                        }
                    case "usbser":
                        {
                            logger.debug("\tThis is a CDC device");
                            // Each interface kind keeps its own PnP ID field (CdcPnpId, HidPnpId,
                            // PcscPnpId). CreateUnderlyingDirectDevice checks them in a fixed
                            // order after DirectPath.
                            device.CdcPnpId = deviceInfo.PnpDeviceID;
                            device.Profile = "comm";
                            foreach (DeviceInfo cdcDevice in cdcTable)
                            {
                                // CDC entries are matched on the exact PnP device ID, and the
                                // serial entry's DeviceID becomes CommPort.
                                if (cdcDevice.PnpDeviceID == deviceInfo.PnpDeviceID)
                                {
                                    device.CommPort = cdcDevice.DeviceID;
                                    break;
                                }
                            }
                            break;
                        }
                    default:
                        {
                            logger.debug("\tService is {0}, type is {1}", deviceInfo.Service.ToLower(), deviceInfo.Type);
                            // Entries with any other service are used only when their Type is
                            // "PC/SC". Anything else is just logged, though the Device is still
                            // stored below.
                            if (deviceInfo.Type == "PC/SC")
                            {
                                device.PcscPnpId = deviceInfo.PnpDeviceID;
                                device.Profile = "pc/sc";
                                device.Mode = "coupler";
                                // Reader names are resolved only the first time a PC/SC entry is
                                // seen for this Device. If none are found, Pcsc is reset to null,
                                // so a later PC/SC entry of the same Device tries again.
                                if (device.Pcsc == null)
                                {
                                    device.Pcsc = new Device.PcscInfo();
                                    string[] pcscReaderNames = GetPcscReaderNamesForDevice(deviceInfo.DeviceID, pcscDevices);
                                    if (pcscReaderNames != null && pcscReaderNames.Length > 0)
                                    {
                                        logger.debug("Found {0} PC/SC reader name(s) for device {1}", pcscReaderNames.Length, deviceInfo.DeviceID);
                                        device.Pcsc.SetReaders(pcscReaderNames);
                                    }
                                    else
                                    {
                                        logger.debug("No PC/SC reader names associated to device {0}", deviceInfo.DeviceID);
                                        device.Pcsc = null;
                                    }
                                }
                            }
                            break;
                        }
                }

                // Storing the same object again is harmless for merged entries and adds new ones.
                result[deviceId] = device;
            }

            logger.debug(string.Format("{0} USB device(s) found", result.Count));
            return result;
        }

        /// <summary>
        /// Chooses by runtime platform: Windows uses the WMI-based enumeration, and any other
        /// system takes the LibUsbDotNet path.
        /// </summary>
        private Dictionary<string, Device> GetUsbDeviceList()
        {
            if (SpringCard.LibCs.SystemInfo.GetRuntimeSystem() == SystemInfo.RuntimeSystem.WIN)
            {
                return GetUsbDeviceListWindows();
            }

            return GetUsbDeviceListUnix();
        }

        private Dictionary<string, Device> GetBleDeviceList()
        {
            Dictionary<string, Device> result = new Dictionary<string, Device>();
            List<BleDirectDevice> directDevices = BleDirect.EnumDevices();
            if (directDevices != null)
            {
                foreach (BleDirectDevice directDevice in directDevices)
                {
                    // The ID hashes "BLE_" plus the address string, the same text
                    // GetDeviceListHash uses, so both see the same identity for a BLE reader.
                    Device device = new Device(CompanionServiceUtils.ComputeId("BLE_" + directDevice.Address.ToString()));

                    device.Channel = "ble";
                    device.Status = directDevice.Status.ToLower();
                    device.PhysAddress = directDevice.Address.ToString();

                    device.VendorId = BinConvert.ParseHexInt32(directDevice.VendorID);
                    device.ProductId = BinConvert.ParseHexInt32(directDevice.ProductID);
                    device.PnpId = directDevice.PnpId;
                    device.Version = directDevice.Version;
                    device.SerialNumber = directDevice.SerialNumber;

                    device.Name = directDevice.Name;
                    device.FriendlyName = directDevice.FriendlyName;

                    // Keyed by the computed ID, so two entries with the same address collapse into
                    // one, and the last one wins.
                    result[device.DeviceId] = device;
                }
            }

            logger.debug(string.Format("{0} BLE device(s) found", result.Count));
            return result;
        }

        // ==============================================================================================
        // Opening and Closing of an internal device handle
        // ==============================================================================================

        // Create the low-level driver's instance, depending on what is considered the best way to
        // establish the communication with this device, on the current system.
        private DirectDevice CreateUnderlyingDirectDevice(Device device)
        {
            // Picks one transport for USB devices in a fixed order: a DirectPath first, then PC/SC
            // if reader names are known. HID, CDC and BLE get no real driver. Every unhandled case
            // ends with a DummyDirectDevice, so this never returns null and callers use
            // device.Direct without a null check.
            logger.trace("{0}: Creating a controller for {0}", device.DeviceId);
            logger.debug("{0}\tChannel={1}", device.DeviceId, device.Channel);
            logger.debug("{0}\tDirectPath={1}", device.DeviceId, device.DirectPath);
            logger.debug("{0}\tPcscPnpId={1}", device.DeviceId, device.PcscPnpId);
            logger.debug("{0}\tHidPnpId={1}", device.DeviceId, device.HidPnpId);
            logger.debug("{0}\tCdcPnpId={1}", device.DeviceId, device.CdcPnpId);

            DirectDevice result = null;

            if (device.Channel == "usb")
            {
                // A DirectPath takes priority over every other interface, even when PcscPnpId is
                // also set.
                if (device.DirectPath != null)
                {
                    // Direct USB access (only on Windows/WinUSB)
                    logger.trace("{0}: Creating USB Direct device", device.DeviceId);
                    result = new UsbDirectDevice(device.DirectPath, Globals.eventQueue, device.DeviceId);
                }
                else if (device.PcscPnpId != null)
                {
                    // PC/SC access
                    if (device.Pcsc == null)
                    {
                        // PcscPnpId alone is not enough: the Pcsc names must have been resolved
                        // during enumeration, otherwise this branch yields nothing and the dummy
                        // is used.
                        logger.trace("{0}: No associated PC/SC device", device.DeviceId);
                    }
                    else if (device.Pcsc.Names == null || device.Pcsc.Names.Length == 0)
                    {
                        logger.trace("{0}: No associated PC/SC readers", device.DeviceId);
                    }
                    else
                    {
                        logger.trace("{0}: Creating PC/SC device", device.DeviceId);
                        // SCardDirectDevice receives every reader name of the device, not just the
                        // first.
                        result = new SCardDirectDevice(device.Pcsc.Names);
                    }
                }
                else if (device.HidPnpId != null)
                {
                    logger.trace("{0}: HID devices not supported yet", device.DeviceId);
                }
                else if (device.CdcPnpId != null)
                {
                    logger.trace("{0}: CDC devices not supported yet", device.DeviceId);
                }
            }
            else if (device.Channel == "ble")
            {
                logger.trace("{0}: BLE devices not supported yet", device.DeviceId);
            }

            if (result == null)
            {
                logger.trace("{0}: No internal driver for this device", device.DeviceId);
                // The dummy keeps the later steps uniform: it is stored in directDeviceList and
                // opened like any other controller.
                result = new DummyDirectDevice(device.DeviceId);
            }

            return result;
        }

        // Performs an open of the device with the underlying DirectDriver, read the meta-information
        // like Serial Number, Genuiness status, ...
        private bool OpenUnderlyingDevice(Device device)
        {
            // AssociateControllers calls this for every device after binding a controller, even
            // one that was already active or was just re-opened. A false result skips
            // ExploreUnderlyingDevice, so that device keeps only its enumeration data.
            if (!device.Direct.Open())
            {
                // On failure the controller stays bound and stored in directDeviceList, and the
                // next scan takes it through the reuse path again.
                logger.debug("{0}: Failed to open (or re-open) the device for {0}", device.DeviceId);
                return false;
            }

            // The reader is started only for the direct profile, and only when both keyboard wedge
            // settings are enabled.
            if (device.Profile == "direct" && Globals.ServiceConfig.Settings.KeyboardWedgeEnabled && Globals.ServiceConfig.Settings.KeyboardWedgeStartReaders)
            {
                logger.debug("{0}: Starting reader", device.DeviceId);
                device.Direct.Control.ReaderStart();
            }

            return true;
        }

        /// <summary>
        /// Fills identity fields with a cache-or-ask pattern: each Fetch that misses falls back to
        /// a call on device.Direct and stores the answer. Because Store keeps null too, most values
        /// are read from hardware once per DeviceId until Forget drops them. The controller is
        /// expected to be open, as OpenUnderlyingDevice ensures before AssociateControllers calls
        /// this. The controller is released before the genuineness check, which uses only the seal
        /// data already read.
        /// </summary>
        internal void ExploreUnderlyingDevice(Device device)
        {
            // Fetch sets SerialNumber to null on a miss, so any serial taken from the USB
            // descriptor is replaced by the cached value or by the device's own answer.
            if (!Fetch(device.DeviceId, "SerialNumber", out device.SerialNumber))
            {
                device.SerialNumber = device.Direct.GetSerialNumber();
                Store(device.DeviceId, "SerialNumber", device.SerialNumber);
            }

            // Set FriendlyName from info got from device.
            // If not available, set it from Pcsc info.

            string vendorName;
            if (!Fetch(device.DeviceId, "VendorName", out vendorName))
            {
                vendorName = device.Direct.GetVendorName();
                Store(device.DeviceId, "VendorName", vendorName);
            }
            string productName;

            if (!Fetch(device.DeviceId, "ProductName", out productName))
            {
                productName = device.Direct.GetProductName();
                Store(device.DeviceId, "ProductName", productName);
            }

            // Vendor and product names from the controller take priority. Otherwise, if the first
            // PC/SC reader name has more than two words, its first two are used: "Vendor Model
            // Slot 0" gives "Vendor Model". A one- or two-word name leaves the FriendlyName from
            // enumeration.
            if (vendorName != null && productName != null)
            {
                device.FriendlyName = String.Format("{0} {1}", vendorName, productName);
                logger.debug("{0}: Set FriendlyName (Direct): {1}", device.DeviceId, device.FriendlyName);
            }
            else if (device.Pcsc != null && device.Pcsc.Names != null && device.Pcsc.Names.Length > 0)
            {
                string pcscName = device.Pcsc.Names[0];
                logger.debug("{0}: Set FriendlyName (PC/SC): {1}", device.DeviceId, pcscName);
                string[] fields = pcscName.Split(' ');
                if (fields.Length > 2)
                {
                    device.FriendlyName = String.Format("{0} {1}", fields[0], fields[1]);
                }
            }

            // These are separate cache entries from VendorName and ProductName above, read through
            // the GetOriginal calls. They feed the device's VendorName and ProductName and the
            // Name selection below.
            if (!Fetch(device.DeviceId, "OriginalVendorName", out device.VendorName))
            {
                device.VendorName = device.Direct.GetOriginalVendorName();
                logger.debug("{0}: VendorName: {1}", device.DeviceId, device.VendorName);
                Store(device.DeviceId, "OriginalVendorName", device.VendorName);
            }
            if (!Fetch(device.DeviceId, "OriginalProductName", out device.ProductName))
            {
                device.ProductName = device.Direct.GetOriginalProductName();
                logger.debug("{0}: ProductName: {1}", device.DeviceId, device.ProductName);
                Store(device.DeviceId, "OriginalProductName", device.ProductName);
            }
            if (!Fetch(device.DeviceId, "ProductVariant", out device.ProductVariant))
            {
                device.ProductVariant = device.Direct.GetDetectedProductVariant();
                logger.debug("{0}: ProductVariant: {1}", device.DeviceId, device.ProductVariant);
                Store(device.DeviceId, "ProductVariant", device.ProductVariant);
            }

            // Name : Select the most significant one for Rest API "device/name" field
            if (!String.IsNullOrEmpty(device.ProductName) || !String.IsNullOrEmpty(productName))
            {
                // Name prefers the original product name, then the plain product name. If both are
                // empty, the Name from enumeration stays.
                if (!String.IsNullOrEmpty(device.ProductName))
                {
                    device.Name = device.ProductName;
                }
                else if (!String.IsNullOrEmpty(productName))
                {
                    device.Name = productName;
                }
            }
            // A variant is appended to both names; for example, Name "Reader" with variant "X"
            // gives "Reader X". Device objects are rebuilt on every UpdateList, so the suffix does
            // not pile up across scans.
            if (!String.IsNullOrEmpty(device.ProductVariant))
            {
                device.Name = device.Name + " " + device.ProductVariant;
                device.FriendlyName = device.FriendlyName + " " + device.ProductVariant;
            }

            // Firmware / Hardware

            if (!Fetch(device.DeviceId, "Firmware", out device.Firmware))
            {
                device.Firmware = device.Direct.GetFirmwareName();
                logger.debug("{0}: Firmware: {1}", device.DeviceId, device.Firmware);
                Store(device.DeviceId, "Firmware", device.Firmware);
            }
            if (!Fetch(device.DeviceId, "Hardware", out device.Hardware))
            {
                device.Hardware = device.Direct.GetHardwareReference();
                logger.debug("{0}: HardwareReference: {1}", device.DeviceId, device.Hardware);
                Store(device.DeviceId, "Hardware", device.Hardware);
            }

            if (!Fetch(device.DeviceId, "Characteristics", out device.Characteristics))
            {
                device.Characteristics = device.Direct.GetHardwareCharacteristics();
                logger.debug("{0}: HardwareCharacteristics: {1}", device.DeviceId, device.Characteristics);
                Store(device.DeviceId, "Characteristics", device.Characteristics);
            }
            if (!Fetch(device.DeviceId, "UniqueId", out device.UniqueId))
            {
                device.UniqueId = device.Direct.GetUniqueId();
                logger.debug("{0}: UniqueId: {1}", device.DeviceId, device.UniqueId);
                Store(device.DeviceId, "UniqueId", device.UniqueId);
            }
            if (!Fetch(device.DeviceId, "ConfigId", out device.ConfigId))
            {
                device.ConfigId = device.Direct.GetConfigurationId();
                logger.debug("{0}: ConfigId: {1}", device.DeviceId, device.ConfigId);
                Store(device.DeviceId, "ConfigId", device.ConfigId);
            }

            // Free registers

            if (!Fetch(device.DeviceId, "Inventory", out device.Inventory))
            {
                // Inventory is cached only when the register read succeeds, so a failed read is
                // retried at the next scan. Location, Application, LicenseKey and
                // LicenseCryptogram below store whatever their field holds after the call, so a
                // failed read is not retried until Forget.
                if (device.Direct.Control.ReadFreeRegister(0x0201, ref device.Inventory))
                {
                    logger.debug("{0}: Inventory: {1}", device.DeviceId, device.Inventory);
                    Store(device.DeviceId, "Inventory", device.Inventory);
                }
            }
            if (!Fetch(device.DeviceId, "Location", out device.Location))
            {
                if (device.Direct.Control.ReadFreeRegister(0x0202, ref device.Location))
                {
                    logger.debug("{0}: Location: {1}", device.DeviceId, device.Location);
                }
                Store(device.DeviceId, "Location", device.Location);
            }
            if (!Fetch(device.DeviceId, "Application", out device.Application))
            {
                if (device.Direct.Control.ReadFreeRegister(0x0208, ref device.Application))
                {
                    logger.debug("{0}: Application: {1}", device.DeviceId, device.Application);
                }
                Store(device.DeviceId, "Application", device.Application);
            }
            if (!Fetch(device.DeviceId, "LicenseKey", out device.LicenseKey))
            {
                if (device.Direct.Control.ReadFreeRegister(0x0209, ref device.LicenseKey))
                {
                    logger.debug("{0}: LicenseKey: {1}", device.DeviceId, device.LicenseKey);
                }
                Store(device.DeviceId, "LicenseKey", device.LicenseKey);
            }
            if (!Fetch(device.DeviceId, "LicenseCryptogram", out device.LicenseCryptogram))
            {
                if (device.Direct.Control.ReadFreeRegister(0x020A, ref device.LicenseCryptogram))
                {
                    logger.debug("{0}: LicenseCryptogram: {1}", device.DeviceId, device.LicenseCryptogram);
                }
                Store(device.DeviceId, "LicenseCryptogram", device.LicenseCryptogram);
            }

            // Seal
            // Mind the cascading cache reads (first read might be faster, and system may
            // store subject and signature in the same file)
            byte[] subject;
            // The subject is cached as raw bytes and only on success, so a failed read is retried
            // at the next scan. The signature below follows the same rule.
            if (!Fetch(device.DeviceId, "SealSubject", out subject))
            {
                if (!device.Direct.Control.GetSealSubject(out subject))
                {
                    logger.debug("{0}: Failed to get the subject of the Seal from the device");
                }
                else
                {
                    Store(device.DeviceId, "SealSubject", subject);
                }
            }
            // subject comes from either the cache or the device. The Device gets it as a string,
            // while the raw bytes are kept for the seal check below.
            if (subject != null)
            {
                device.SealSubject = subject.ToStr();
            }
            if (!Fetch(device.DeviceId, "SealSignature", out device.SealSignature))
            {
                if (!device.Direct.Control.ReadSealSignature(out device.SealSignature))
                {
                    logger.debug("{0}: Failed to get the signature of the Seal from the device");
                }
                else
                {
                    Store(device.DeviceId, "SealSignature", device.SealSignature);
                }
            }

            // The device was opened and interrogated.
            // Let's close it so that we can give it back to the system.
            logger.debug("Releasing the device");
            device.Direct.Release();

            // Checking the Genuiness
            if (subject != null && device.SealSignature != null)
            {
                // The genuineness check runs only when both seal parts exist. Its result is cached
                // as "1" or "0", so IsSealValid runs once per DeviceId; later scans read it back
                // through ReadBoolean without logging.
                string stored;
                if (!Fetch(device.DeviceId, "Genuine", out stored))
                {
                    device.Genuine = DirectDevice.IsSealValid(subject, device.SealSignature);
                    Store(device.DeviceId, "Genuine", device.Genuine ? "1" : "0");

                    if (device.Genuine)
                    {
                        logger.debug("Device is genuine");
                    }
                    else
                    {
                        logger.warning("Device is not genuine");
                    }
                }
                else
                {
                    device.Genuine = stored.ReadBoolean();
                }
            }
        }

        // ==============================================================================================
        // Internal management of devices
        // ==============================================================================================

        private void CleanupRemovedDevices()
        {
            List<string> removed = new List<string>();
            // A controller whose key is no longer in deviceList belongs to a device that
            // disappeared; it is closed and disposed, its cached identity data is dropped with
            // Forget, and it leaves the map. Removal is done in a second loop because the
            // dictionary cannot be modified while being enumerated.
            foreach (var pair in directDeviceList)
            {
                if (!deviceList.ContainsKey(pair.Key))
                {
                    logger.trace("{0}: Device removed, dropping controller", pair.Key);
                    if (pair.Value != null)
                    {
                        pair.Value.Close();
                        pair.Value.Dispose();
                    }
                    removed.Add(pair.Key);
                }
            }
            foreach (var key in removed)
            {
                Forget(key);
                directDeviceList.Remove(key);
            }
        }

        // Associate a controller to each device on the list
        private void AssociateControllers()
        {
            // Runs after CleanupRemovedDevices, so every controller left in directDeviceList
            // belongs to a device in the current list. For a known ID there are three outcomes: an
            // active controller is reused as is, an inactive one is re-opened, and one that won't
            // open is closed, disposed and replaced by a fresh controller under the same key.
            foreach (var pair in deviceList)
            {
                Device device = pair.Value;

                logger.debug("{0}: Processing...", device.DeviceId);

                // Controllers are found by DeviceId, so reuse works only while enumeration derives
                // the same ID for the reader, that is, the same path, parent PnP ID or BLE
                // address.
                if (directDeviceList.ContainsKey(device.DeviceId))
                {
                    /// Reusing existing controller
                    DirectDevice directDevice = directDeviceList[device.DeviceId];
                    if (directDevice.Active())
                    {
                        // Controller already open, trust it
                        logger.debug("{0}: Reusing existing device (already open)", device.DeviceId);
                        device.AssignDirectDevice(directDevice);
                    }
                    else
                    {
                        // Controller exists, but is not active, try to re-open it
                        if (directDevice.Open())
                        {
                            logger.debug("{0}: Reusing existing device (successfully open)", device.DeviceId);
                            device.AssignDirectDevice(directDevice);
                        }
                        else
                        {
                            logger.debug("{0}: Re-creating controller", device.DeviceId);
                            directDevice.Close();
                            directDevice.Dispose();
                            device.AssignDirectDevice(CreateUnderlyingDirectDevice(device));
                            // The map must point at the replacement, or the disposed controller
                            // would be handed out again on the next scan.
                            directDeviceList[device.DeviceId] = device.Direct;
                        }
                    }
                }
                else
                {
                    /// Creating the controller and opening a low-level device handle
                    logger.debug("{0}: Creating controller", device.DeviceId);
                    // A new ID gets a new controller, possibly a DummyDirectDevice, which is
                    // registered in the map for later scans.
                    device.AssignDirectDevice(CreateUnderlyingDirectDevice(device));
                    directDeviceList[device.DeviceId] = device.Direct;
                }

                // Open is attempted for every device, including one just reused or re-opened; only
                // a successful open leads to exploration.
                if (OpenUnderlyingDevice(device))
                {
                    ExploreUnderlyingDevice(device);
                }
            }
        }

        // ==============================================================================================
        // Device's cache system
        // ==============================================================================================

        private void Store(string DeviceId, string Entry, byte[] Value)
        {
            // Cache paths are "DeviceId/Entry", for example "ab12/SerialNumber". The "/" separator
            // lets Forget drop every entry of one device by prefix.
            string path = string.Format("{0}/{1}", DeviceId, Entry);
            // Any earlier value is overwritten, and a null Value is stored as a present entry.
            cacheRawEntries[path] = Value;
        }

        private void Store(string DeviceId, string Entry, string Value)
        {
            string path = string.Format("{0}/{1}", DeviceId, Entry);
            cacheStringEntries[path] = Value;
        }

        private bool Fetch(string DeviceId, string Entry, out byte[] Value)
        {
            string path = string.Format("{0}/{1}", DeviceId, Entry);
            // A miss sets Value to null and returns false, which callers use to decide whether to
            // ask the device. A stored null returns true.
            if (!cacheRawEntries.ContainsKey(path))
            {
                Value = null;
                return false;
            }

            Value = cacheRawEntries[path];
            return true;
        }

        private bool Fetch(string DeviceId, string Entry, out string Value)
        {
            string path = string.Format("{0}/{1}", DeviceId, Entry);
            if (!cacheStringEntries.ContainsKey(path))
            {
                Value = null;
                return false;
            }

            Value = cacheStringEntries[path];
            return true;
        }

        /// <summary>
        /// Drops devices and their cached data but leaves their controllers in directDeviceList.
        /// CleanupRemovedDevices closes those controllers during the next UpdateList if the ID is
        /// not enumerated again. IDs not in the list are tolerated and only have their cache
        /// cleared.
        /// </summary>
        private void Remove(List<string> deviceIds)
        {
            foreach (var deviceId in deviceIds)
            {
                logger.trace("Removing device {0}", deviceId);
                if (deviceList.ContainsKey(deviceId))
                {
                    deviceList.Remove(deviceId);
                }
                Forget(deviceId);
            }
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if a device with the same DeviceId is already
        /// listed. The method does not take listsLocker itself.
        /// </summary>
        internal void Add(Device device)
        {
            deviceList.Add(device.DeviceId, device);
        }

        /// <summary>
        /// Remove devices from list, whose PC/SC reader + virtual instance number no longer exists
        /// </summary>
        /// <param name="removeReaderName"></param>
        internal void RemovePcscVirtual(string removeReaderName)
        {
            // Only devices flagged PcscOnlyDevice are considered: any of them that lists
            // removeReaderName among its Pcsc names is removed, along with its cache. IDs are
            // collected first because Remove changes deviceList, which cannot happen while it is
            // being enumerated.
            if (deviceList != null)
            {
                List<string> removingDeviceIds = new List<string>();

                foreach (var pair in deviceList)
                {
                    // Devices without the PcscOnlyDevice flag are never removed here.
                    if (pair.Value.PcscOnlyDevice)
                    {
                        // targetted physical device is pair.Value => mark its PC/SC securityX readers for removal

                        if (pair.Value.Pcsc != null && pair.Value.Pcsc.Names != null)
                        {
                            bool found = false;
                            foreach (var readerName in pair.Value.Pcsc.Names)
                            {
                                if (readerName == removeReaderName)
                                {
                                    found = true;
                                }
                            }
                            if (found)
                            {
                                // The flag is checked only after the name loop, so a device is
                                // queued once even if the name appears twice.
                                removingDeviceIds.Add(pair.Value.DeviceId);
                            }
                        }
                    }
                }

                Remove(removingDeviceIds);
            }
        }

        /// <summary>
        /// The inverse of RemovePcscVirtual: a PcscOnlyDevice stays only if at least one of its
        /// reader names appears in presentReaderNames. A null or empty list removes every such
        /// device that has names, while devices without Pcsc names are kept either way.
        /// </summary>
        internal void RemoveMissingPcscVirtuals(List<string> presentReaderNames)
        {
            if (deviceList != null)
            {
                List<string> removingDeviceIds = new List<string>();

                foreach (var pair in deviceList)
                {
                    if (pair.Value.PcscOnlyDevice)
                    {
                        // targetted physical device is pair.Value => look if its PC/SC securityX readers were found in enumeration

                        if (pair.Value.Pcsc != null && pair.Value.Pcsc.Names != null)
                        {
                            bool found = false;
                            if (presentReaderNames != null)
                            {
                                foreach (var searchedReaderName in presentReaderNames)
                                {
                                    foreach (var readerName in pair.Value.Pcsc.Names)
                                    {
                                        if (readerName == searchedReaderName)
                                        {
                                            found = true;
                                        }
                                    }
                                }
                            }
                            if (!found)
                            {
                                // Did not found its readers, mark them for removing it their device description from list
                                removingDeviceIds.Add(pair.Value.DeviceId);
                            }
                        }
                    }
                }

                Remove(removingDeviceIds);
            }
        }

        private void Forget(string DeviceId)
        {
            // The trailing '/' makes the prefix exact, so forgetting "ab" does not touch
            // "abc/SerialNumber".
            string prefix = string.Format("{0}/", DeviceId);
            List<string> remove = new List<string>();

            remove.Clear();
            // Keys are gathered first and removed afterwards, because a dictionary cannot be
            // changed while its keys are enumerated. The string cache below uses the same two
            // steps.
            foreach (var path in cacheRawEntries.Keys)
            {
                if (path.StartsWith(prefix))
                {
                    remove.Add(path);
                }
            }
            foreach (var path in remove)
            {
                cacheRawEntries.Remove(path);
            }

            remove.Clear();
            foreach (var path in cacheStringEntries.Keys)
            {
                if (path.StartsWith(prefix))
                {
                    remove.Add(path);
                }
            }
            foreach (var path in remove)
            {
                cacheStringEntries.Remove(path);
            }
        }

        /// <summary>
        /// Update the list by scanning the system for devices and (re-)computing the list of devices
        /// </summary>
        public void UpdateList()
        {
            // The whole rebuild runs under listsLocker, so lookups wait for it to finish and never
            // see the cleared list.
            lock (listsLocker)
            {
                logger.debug("Enumerating devices...");

                // Only deviceList is rebuilt from scratch; directDeviceList and the caches are
                // kept, so devices still present keep their controller and cached identity.
                deviceList.Clear();

                // Browse USB devices
                if (Globals.ServiceConfig.Settings.UsbEnabled)
                {
                    foreach (var pair in GetUsbDeviceList())
                    {
                        logger.debug("+ device {0} ({1})", pair.Key, pair.Value.Name);
                        deviceList[pair.Key] = pair.Value;
                    }
                }

                // Browse BLE devices
                if (Globals.ServiceConfig.Settings.BleEnabled)
                {
                    foreach (var pair in GetBleDeviceList())
                    {
                        // BLE entries are added after the USB ones, and an equal key would replace
                        // a USB entry. BLE IDs are hashed from a "BLE_" string.
                        deviceList[pair.Key] = pair.Value;
                    }
                }

                // The order of the next two steps matters. CleanupRemovedDevices compares
                // controllers against this new list, then AssociateControllers reuses the
                // survivors and creates controllers only for new IDs.
                logger.debug("Total {0} device(s) found", deviceList.Count);

                // Old SDD devices and/or Ble, remove them from directDeviceList
                CleanupRemovedDevices();

                // Associate controller objects to devices
                AssociateControllers();
            }
        }


        // ==============================================================================================
        // Data Binding for WebService
        // ==============================================================================================

        public override string ToString()
        {
            Device[] values;
            // Only the copy of the values is taken under the lock. Serialization runs outside it,
            // so UpdateList is not held up by JSON formatting.
            lock (listsLocker)
            {
                values = deviceList.Values.ToArray();
            }
            // Formatting.Indented gives a multi-line JSON array, and an empty list gives "[]".
            return JsonConvert.SerializeObject(values, Formatting.Indented);
        }
    }
}
