/*
 * Builds the JSON view of the PC/SC readers and keeps it current. PcscReaderListObject.UpdateList
 * lists the readers and calls PcscReader.Instanciate for each one. Instanciate links the reader to
 * a parent in the shared device list, or creates a virtual parent for it, then reads the live slot
 * state through UpdateState. UpdateVirtualReaders probes those virtual parents later to notice
 * connections and disconnections. The reader table and the card-present names are shared by all
 * callers and guarded by one mutex. The timer and owner classes tie an open SCardChannel to a
 * random client token that expires after a period of idleness.
 */
using SpringCard.LibCs;
using SpringCard.PCSC;
using SpringCard.SpringCore.Direct.PCSC;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using CompanionService.DeviceObjects;
using CompanionService.Common;
using Newtonsoft.Json;

namespace CompanionService.Pcsc
{
    /// <summary>
    /// Snapshot of whether a system-scope PC/SC context can be opened; it is taken once, in the
    /// constructor.
    /// </summary>
    public class PcscStatus : JsonableObject
    {
        public bool ServiceAvailable;

        public PcscStatus()
        {
            this.ServiceAvailable = IsServiceAvailable();
        }

        /// <summary>
        /// Only context creation is tested: any status other than success gives false, and a
        /// context that opens is released at once.
        /// </summary>
        static private bool IsServiceAvailable()
        {
            IntPtr hContext;

            uint status = SCARD.EstablishContext(SCARD.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out hContext);
            if (status != SCARD.SCARD_S_SUCCESS)
                return false;

            SCARD.ReleaseContext(hContext);

            return true;
        }
    }

    /// <summary>
    /// One reader as sent to clients; each ShouldSerializeX method follows the Json.NET convention,
    /// so the field X is left out of the JSON whenever it returns false.
    /// </summary>
    public class PcscReader : JsonableObject
    {
        /// <summary>
        /// MD5 hex of the reader name, so the same name keeps the same id across every rebuild of
        /// the table.
        /// </summary>
        public string ReaderId;
        public string ParentDeviceId;
        public string Name;
        public string SerialNumber;
        public string VendorName;
        public string ProductName;
        public string SlotName;
        public string Status;
        public string ATR;
        public bool Error;
        public bool Present;
        public bool InUse;
        public bool Owner;
        public string Remark;
        public string HardwareId;

        /// <summary>
        /// Not serialized: marks the readers whose virtual parent UpdateVirtualReaders probes, and
        /// keeps the last probe result so that only changes are reported.
        /// </summary>
        internal bool MonitorVirtualDevice;
        internal SCardDirectDevice.ProbeResult LastProbeResult;

        public bool ShouldSerializeParentDeviceId()
        {
            return !string.IsNullOrEmpty(ParentDeviceId);
        }

        public bool ShouldSerializeSerialNumber()
        {
            return !string.IsNullOrEmpty(SerialNumber);
        }

        public bool ShouldSerializeVendorName()
        {
            return VendorName != null;
        }

        public bool ShouldSerializeProductName()
        {
            return ProductName != null;
        }

        public bool ShouldSerializeSlotName()
        {
            return SlotName != null;
        }

        public bool ShouldSerializeStatus()
        {
            return Status != null;
        }

        public bool ShouldSerializeATR()
        {
            return ATR != null;
        }

        /// <summary>
        /// Owner is written only while the slot is in use.
        /// </summary>
        public bool ShouldSerializeOwner()
        {
            return InUse;
        }

        public bool ShouldSerializeHardwareId()
        {
            return (!string.IsNullOrEmpty(HardwareId));
        }

        /// <summary>
        /// Finds the parent device in three ways: by the reader name already recorded on a device;
        /// by a serial number read from the hardware id on Windows, or taken from the name when
        /// there is no hardware id; or, for a non-USB SpringCard reader, by a virtual device keyed
        /// on vendor, product and bus. It then fills the parent's blank names and reads the live
        /// state.
        /// </summary>
        public static PcscReader Instanciate(string ReaderName, string HardwareId, DeviceListObject devices)
        {
            Logger logger = new Logger(typeof(PcscReader).Name + ":Instanciate#" + ReaderName);
            Device virtualDevice = null;

            PcscReader o = new PcscReader()
            {
                Name = ReaderName,
                ReaderId = CompanionServiceUtils.ComputeId(ReaderName),
                HardwareId = HardwareId
            };

            if (devices != null)
            {
                virtualDevice = devices.GetFromPcscReader(ReaderName);

                if (virtualDevice != null)
                {
                    logger.debug("PC/SC reader {0} is already associated to device {1}", ReaderName, virtualDevice.DeviceId);
                    o.ParentDeviceId = virtualDevice.DeviceId;
                    o.SerialNumber = virtualDevice.SerialNumber;

                    // Set only when this reader is the first name of a PC/SC-only device, so a
                    // device with several slots is probed through one slot.
                    if (virtualDevice.PcscOnlyDevice
                        && virtualDevice.Pcsc != null
                        && virtualDevice.Pcsc.Names != null
                        && virtualDevice.Pcsc.Names.Length >= 1
                        && virtualDevice.Pcsc.Names[0] == ReaderName)
                        o.MonitorVirtualDevice = true;
                }
            }

            if (o.ParentDeviceId == null)
                logger.debug("PC/SC reader {0} does not have a parent device", ReaderName);

            string bus_type = null;

            if (!string.IsNullOrEmpty(o.HardwareId))
            {
                /*
                 * On Windows, try to know the USB serial number of this reader, by querying its
                 * Hardware ID
                 */

                logger.trace("HardwareID is {0}", o.HardwareId);
                // Only for hardware ids with this prefix and no serial yet; a direct connection to
                // the reader asks it for the number, and the serial stays empty if the connection
                // fails.
                if (o.HardwareId.StartsWith(@"USB\VID_1C34")&& string.IsNullOrEmpty(o.SerialNumber))
                {
                    logger.debug("Connecting to the SpringCard USB reader to get its serial number");
                    SCardChannel channel = new SCardChannel(ReaderName);
                    if (channel.ConnectDirect())
                    {
                        o.SerialNumber = channel.SerialNumber();
                        channel.DisconnectReset();
                    }
                    // Disposed whether or not the connection succeeded.
                    channel.Dispose();
                }
            }
            else if (ReaderName.Contains("(") && ReaderName.Contains(")"))
            {
                /*
                 * On macOS and Ubuntu, the PC/SC Readers contain the serial
                 * number in their name. We use this to connect the virtual parent
                 * device with the PC/SC reader.
                 */

                string[] s = ReaderName.Split(new char[] { '(' });
                // Example: "Reader (1234) 0" splits on '(' into two parts, then "1234) 0" splits
                // on ')' into "1234" and " 0", so "1234" is looked up as a serial; a name with two
                // '(' gives three parts and is skipped.
                if (s.Length == 2)
                {
                    s = s[1].Split(new char[] { ')' });
                    if (s.Length == 2)
                    {
                        if (devices != null)
                            virtualDevice = devices.GetFromSerialNumber(s[0]);
                        if (virtualDevice != null)
                        {
                            logger.debug("PC/SC reader {0} seems to be associated to device {1}", ReaderName, virtualDevice.DeviceId);

                            o.ParentDeviceId = virtualDevice.DeviceId;
                            o.SerialNumber = virtualDevice.SerialNumber;

                            // A matched device may have no PC/SC info yet; it is created before
                            // the reader name is recorded on it.
                            if (virtualDevice.Pcsc == null)
                                virtualDevice.Pcsc = new Device.PcscInfo();

                            virtualDevice.Pcsc.SetReader(ReaderName);
                        }
                    }
                }
            }

            // Guess the VendorName, ProductName and SlotName based on the reader's name
            SCardDirectDevice.ExplainReaderName(ReaderName, ref o.VendorName, ref o.ProductName, ref o.SlotName, ref bus_type);

            // Exception : TWN reader, where it is not possible to get the token's serial number  without connecting to the card 
            if (o.VendorName.ToLower() == "springcard" 
                && virtualDevice == null
                && !String.IsNullOrEmpty(o.HardwareId) 
                && !o.HardwareId.StartsWith("USB\\")
                && devices != null)
            {
                // Vendor, product and bus make the key, so every slot of the same non-USB reader
                // maps to one virtual device; UpdateVirtualReaders builds the same string and must
                // stay in step with this one.
                string SpecialVirtualDeviceId = CompanionServiceUtils.ComputeId("PCSC_" + o.VendorName + "_" + o.ProductName + "_" + bus_type);

                virtualDevice = devices.Get(SpecialVirtualDeviceId);

                // The first slot seen creates the device; later slots only add their name to it.
                if (virtualDevice == null)
                {
                    logger.debug("Creating a virtual parent for a non-USB SpringCard PC/SC Reader");
                    virtualDevice = new Device(SpecialVirtualDeviceId);
                    virtualDevice.Channel = "unknown";
                    virtualDevice.Profile = "pc/sc";
                    virtualDevice.Status = "ok";
                    virtualDevice.Name = o.ProductName;

                    virtualDevice.Pcsc = new Device.PcscInfo();
                    virtualDevice.Pcsc.SetReader(ReaderName);

                    logger.debug("Gathering device data through PC/SC");

                    // Probes the reader and stores the result in LastProbeResult; the device joins
                    // the list and becomes the parent only on success, but MonitorVirtualDevice is
                    // set either way, so later calls of UpdateVirtualReaders keep probing it.
                    if (virtualDevice.AssignPcscOnlyDevice(devices, ReaderName, out o.LastProbeResult))
                    {
                        logger.info("Adding a virtual parent device with Id={0} for this non-USB SpringCard PC/SC Reader", virtualDevice.DeviceId);
                        o.ParentDeviceId = virtualDevice.DeviceId;
                        devices.Add(virtualDevice);
                    }
                    else
                    {
                        logger.debug("Can't create a virtual parent device for this non-USB SpringCard PC/SC Reader");
                    }

                    o.MonitorVirtualDevice = true;
                }
                else
                {
                    // Later slots link to the existing device but are not marked for monitoring,
                    // so only the creating slot is probed.
                    o.ParentDeviceId = virtualDevice.DeviceId;

                    logger.debug("Updating virtual parent for a non-USB SpringCard PC/SC Reader");
                    virtualDevice.Pcsc.SetReader(ReaderName);
                }
            }

            // Only blank fields are filled, so names the device already holds take precedence over
            // those guessed from the reader name.
            if (virtualDevice != null)
            {
                if (string.IsNullOrEmpty(virtualDevice.VendorName))
                    virtualDevice.VendorName = o.VendorName;

                if (string.IsNullOrEmpty(virtualDevice.ProductName))
                    virtualDevice.ProductName = o.ProductName;

                if (string.IsNullOrEmpty(virtualDevice.FriendlyName))
                    virtualDevice.FriendlyName = o.VendorName + " " + o.ProductName;
            }
            // Opens an SCardReader on the name to read the current state and ATR.
            o.UpdateState();

            return o;
        }

        /// <summary>
        /// Lighter build for an event: no hardware id and no parent link, and the state comes from
        /// the values given instead of a fresh query.
        /// </summary>
        public static PcscReader InstanciateForEvent(string ReaderName, uint ReaderState, CardBuffer CardAtr)
        {
            PcscReader o = new PcscReader()
            {
                Name = ReaderName,
                ReaderId = CompanionServiceUtils.ComputeId(ReaderName)
            };

            o.UpdateState(ReaderState, CardAtr);

            return o;
        }

        /// <summary>
        /// Flags are tested in order ignore, unavailable, empty, present, and the first match wins.
        /// For example, PRESENT|INUSE|EXCLUSIVE gives "present,in_use,exclusive" with Present and
        /// InUse true. PRESENT|MUTE gives "present,mute" and leaves InUse false even if INUSE is
        /// also set, and no flag gives a null Status, which is then omitted.
        /// </summary>
        public void UpdateState(uint ReaderState, CardBuffer CardAtr)
        {
            // Cleared first so that flags from an earlier call do not survive.
            Error = Present = InUse = Owner = false;

            if ((ReaderState & SCARD.SCARD_STATE_IGNORE) != 0)
            {
                Status = "error";
                Error = true;
            }
            else if ((ReaderState & SCARD.SCARD_STATE_UNAVAILABLE) != 0)
            {
                Status = "unavailable";
                Error = true;
            }
            else if ((ReaderState & SCARD.SCARD_STATE_EMPTY) != 0)
            {
                Status = "empty";
            }
            else if ((ReaderState & SCARD.SCARD_STATE_PRESENT) != 0)
            {
                Status = "present";
                Present = true;

                if ((ReaderState & SCARD.SCARD_STATE_MUTE) != 0)
                {
                    Status += ",mute";
                }
                else if ((ReaderState & SCARD.SCARD_STATE_INUSE) != 0)
                {
                    Status += ",in_use";
                    InUse = true;

                    if ((ReaderState & SCARD.SCARD_STATE_EXCLUSIVE) != 0)
                        Status += ",exclusive";
                }
            }
            else
                Status = null;

            // A null ATR drops the field from the JSON.
            if (CardAtr != null)
                ATR = BinConvert.ToHex(CardAtr.GetBytes());
            else
                ATR = null;
        }

        public void UpdateState()
        {
            SCardReader r = new SCardReader(this.Name);
            UpdateState(r.Status, r.CardAtr);
        }
    }

    /// <summary>
    /// Reader table keyed by ReaderId, plus the names of the readers holding a card; mutexProtect
    /// guards both, and the tables are replaced as a whole on each rebuild.
    /// </summary>
    public class PcscReaderListObject : JsonableObject
    {
        private int instanceCount = 0;
        private Logger logger;

        private Dictionary<string, PcscReader> readerList = new Dictionary<string, PcscReader>();
        private List<string> readerCardPresentList = new List<string>();
        private System.Threading.Mutex mutexProtect = new System.Threading.Mutex();

        /// <summary>
        /// Fills the table at once, so Globals.Devices is read as it stands at construction.
        /// </summary>
        public PcscReaderListObject()
        {
            this.logger = new SpringCard.LibCs.Logger(this.GetType().FullName, (this.instanceCount++).ToString());

            UpdateList();
        }

        ~PcscReaderListObject()
        {
            Cleanup();
        }

        public void Cleanup()
        {
            mutexProtect.WaitOne();
            readerList.Clear();
            readerCardPresentList.Clear();
            mutexProtect.ReleaseMutex();
        }

        /// <summary>
        /// Returns null for an unknown id. The object returned is the one held in the table, and a
        /// later UpdateList replaces it instead of updating it.
        /// </summary>
        public PcscReader Get(string Id)
        {
            mutexProtect.WaitOne();
            if (readerList == null)
            {
                logger.trace("No PC/SC readers");
                mutexProtect.ReleaseMutex();
                return null;
            }
            if (!readerList.ContainsKey(Id))
            {
                logger.trace("No PC/SC reader with ID={0}", Id);
                mutexProtect.ReleaseMutex();
                return null;
            }
 
            PcscReader o = readerList[Id];
            mutexProtect.ReleaseMutex();

            logger.debug("PC/SC reader ID={0}->{1}", Id, o.Name);

            if (string.IsNullOrEmpty(o.ParentDeviceId))
                logger.debug("Warning: PC/SC reader {0} has no parent device", o.Name);

            return o;
        }

        /// <summary>
        /// Keyed by reader name, not id; a name is kept at most once.
        /// </summary>
        public void SetCardPresent(string ReaderName)
        {
            mutexProtect.WaitOne();
            if (!readerCardPresentList.Contains(ReaderName))
                readerCardPresentList.Add(ReaderName);
            mutexProtect.ReleaseMutex();
        }

        public void SetCardAbsent(string ReaderName)
        {
            mutexProtect.WaitOne();
            if (readerCardPresentList.Contains(ReaderName))
                readerCardPresentList.Remove(ReaderName);
            mutexProtect.ReleaseMutex();
        }

        /// <summary>
        /// Rebuilds the table from scratch under the mutex, keeping card-present marks only for
        /// readers still listed; the mutex is released even when a reader fails to list.
        /// </summary>
        public void UpdateList()
        {
            // Windows lists readers with their hardware ids, while the Unix branch passes a null
            // hardware id, so Instanciate falls back to the serial number in the reader name.
            if (SystemInfo.GetRuntimeSystem() == SystemInfo.RuntimeSystem.Windows)
            {
                mutexProtect.WaitOne();

                try
                {
                    logger.trace("Listing PC/SC readers (Windows)...");

                    Dictionary<string, string> readerList = SCARD.ListReadersWithInstanceId();

                    // Virtual devices of readers that have gone are removed before the new readers
                    // are matched, so no reader links to a stale parent.
                    if (Common.Globals.Devices != null)
                        Common.Globals.Devices.RemoveMissingPcscVirtuals(readerList.Keys.ToList());

                    Dictionary<string, PcscReader> new_readerList = new Dictionary<string, PcscReader>();
                    List<string> new_readerCardPresentList = new List<string>();

                    foreach (var kv in readerList)
                    {
                        logger.debug("Processing PC/SC reader {0}", kv.Key);

                        // Card-present marks are carried over only for names that are still
                        // listed.
                        if (readerCardPresentList.Contains(kv.Key))
                            new_readerCardPresentList.Add(kv.Key);

                        // Instanciate may connect to the reader and add devices to
                        // Globals.Devices, all while the mutex is held.
                        PcscReader o = PcscReader.Instanciate(kv.Key, kv.Value, Common.Globals.Devices);
                        // Add throws on a repeated ReaderId; the finally block still releases the
                        // mutex.
                        new_readerList.Add(o.ReaderId, o);
                    }

                    // Swapped in only after every reader has been built, so an exception part way
                    // leaves the old table and list in place.
                    readerCardPresentList = new_readerCardPresentList;
                    this.readerList = new_readerList;
                }
                finally
                {
                    mutexProtect.ReleaseMutex();
                }
            }
            else
            {
                mutexProtect.WaitOne();

                try
                {
                    logger.trace("Listing PC/SC readers (Unix)...");

                    string[] readers = SCARD.ListReaders();

                    if (Common.Globals.Devices != null)
                        Common.Globals.Devices.RemoveMissingPcscVirtuals(new List<string>(readers));

                    Dictionary<string, PcscReader> new_readerList = new Dictionary<string, PcscReader>();
                    List <string>  new_readerCardPresentList = new List<string>();

                    foreach (string s in readers)
                    {
                        logger.debug("Processing PC/SC reader {0}", s);

                        if (readerCardPresentList.Contains(s))
                            new_readerCardPresentList.Add(s);

                        PcscReader o = PcscReader.Instanciate(s, null, Common.Globals.Devices);
                        new_readerList.Add(o.ReaderId, o);
                    }

                    readerCardPresentList = new_readerCardPresentList;
                    this.readerList = new_readerList;
                }
                finally
                {
                    mutexProtect.ReleaseMutex();
                }
            }

            
        }

        /// <summary>
        /// Probes one virtual reader by a direct open. It is skipped, with readerConnected left
        /// false, when a card is present in this reader or in another slot of the same device.
        /// readerConnected means the open succeeded. readerUpdated means the probe changed to
        /// Found, or to NotFound, which also removes the virtual device.
        /// </summary>
        private void UpdateVirtualReader(DeviceListObject devices, PcscReader reader, out bool readerConnected, out bool readerUpdated)
        {
            readerConnected = false;
            readerUpdated = false;

            if (this.readerCardPresentList.Contains(reader.Name))
            {
                this.logger.trace("No need to watch (virtual) PC/SC reader {0} (card present)", reader.Name);
                return;
            }

            Device device = devices.GetFromPcscReader(reader.Name);
            // The check of the other slots applies only to devices with more than one reader name.
            if (device != null && device.Pcsc != null && device.Pcsc.Names != null && device.Pcsc.Names.Length > 1)
            {
                foreach  (string s in device.Pcsc.Names)
                {
                    if ((s != reader.Name) && (this.readerCardPresentList.Contains(s)))
                    {
                        this.logger.trace("No need to watch (virtual) PC/SC reader {0} (card present in {1})", reader.Name, s);
                        return;
                    }
                }
            }

            this.logger.trace("Watching virtual PC/SC reader {0}", reader.Name);

            SCardDirectDevice direct = new SCardDirectDevice(reader.Name);

            if (direct.Open())
            {
                readerConnected = true;

                SCardDirectDevice.ProbeResult result = direct.Probe();
                if (result == reader.LastProbeResult)
                {
                    this.logger.debug("Status of PC/SC device is still {0}", result.ToString());
                }
                else
                {
                    this.logger.trace("Status of PC/SC device has changed from {0} to {1}", reader.LastProbeResult.ToString(), result.ToString());
                    if (result == SCardDirectDevice.ProbeResult.NotFound)
                    {
                        this.logger.info("The PC/SC device has been disconnected!");
                        devices.RemovePcscVirtual(reader.Name);
                        readerUpdated = true;
                    }
                    else if (result == SCardDirectDevice.ProbeResult.Found)
                    {
                        this.logger.info("The PC/SC device has been connected!");
                        readerUpdated = true;
                    }
                    // Any change is remembered, including results other than Found and NotFound,
                    // which change nothing else.
                    reader.LastProbeResult = result;
                }

                direct.Close();
            }

            this.logger.debug("Disposing object for virtual PC/SC reader {0}", reader.Name);
            // Disposed whether or not Open succeeded.
            direct.Dispose();
        }

        /// <summary>
        /// Holds the mutex for the whole pass, so the probes block Get, UpdateList and the other
        /// table users. It returns true when any probe added or removed a device, and lists the
        /// readers whose direct open succeeded.
        /// </summary>
        public bool UpdateVirtualReaders(DeviceListObject devices, out List<string> connectedReaderNames)
        {
            bool deviceListUpdated = false;
            List<string> virtualDevicesIds = new List<string>();
            connectedReaderNames = new List<string>();

            this.mutexProtect.WaitOne();
            string VendorName = null, ProductName = null, SlotName = null, BusName = null;
            foreach (var kv in this.readerList)
            {
                PcscReader reader = kv.Value;

                if (reader.MonitorVirtualDevice)
                {
                    SCardDirectDevice.ExplainReaderName(reader.Name, ref VendorName, ref ProductName, ref SlotName, ref BusName);
                    // Same key as the one Instanciate gives a non-USB virtual parent.
                    string virtualId = CompanionServiceUtils.ComputeId("PCSC_" + VendorName + "_" + ProductName + "_" + BusName);
  
                    // Two slots of one reader yield the same key, so only the first met in the
                    // dictionary's order is probed during a pass.
                    if (!virtualDevicesIds.Contains(virtualId))
                    {
                        virtualDevicesIds.Add(virtualId);

                        bool readerConnected;
                        bool readerUpdated;

                        this.UpdateVirtualReader(devices, reader, out readerConnected, out readerUpdated);

                        if (readerUpdated)
                            deviceListUpdated = true;

                        if (readerConnected)
                            connectedReaderNames.Add(reader.Name);
                    }
                }
            }
            this.mutexProtect.ReleaseMutex();

            return deviceListUpdated;
        }

        /// <summary>
        /// Copies the table under the mutex and builds the arrays outside it; Names[i] and
        /// ReaderIds[i] always describe the same reader.
        /// </summary>
        public void GetNamesAndIds(out string[] Names, out string[] ReaderIds)
        {
            PcscReader[] copy = null;

            this.mutexProtect.WaitOne();
            copy = this.readerList.Values.ToArray();
            this.mutexProtect.ReleaseMutex();

            Names = new string[copy.Length];
            ReaderIds = new string[copy.Length];
            for (int i = 0; i < copy.Length; i++)
            {
                Names[i] = copy[i].Name;
                ReaderIds[i] = copy[i].ReaderId;
            }
        }

        /// <summary>
        /// Serializes a snapshot as a JSON array, so the ShouldSerialize rules decide which fields
        /// appear.
        /// </summary>
        public override string ToString()
        {
            PcscReader[] copy = null;

            this.mutexProtect.WaitOne();
            copy = readerList.Values.ToArray();
            this.mutexProtect.ReleaseMutex();

            string jsonString = JsonConvert.SerializeObject(copy, Newtonsoft.Json.Formatting.None);

            logger.debug("PcscReaders.ToString -> {0}", jsonString);

            return jsonString;
        }
    }

    /// <summary>
    /// One-shot idle timer for a persistent client: when 10 s pass without ResetTimer, the client
    /// of the token is removed from PcscCommon.
    /// </summary>
    public class PcscPersistentTimer
    {
        /// <summary>
        /// Milliseconds; the log message divides by 1000 and prints 10 s.
        /// </summary>
        private const int CHANNEL_TIMEOUT = 10000;
        private readonly Timer timer;
        private string associatedToken = "";

        public PcscPersistentTimer(string token)
        {
            this.timer = new Timer(CHANNEL_TIMEOUT);
            this.timer.Elapsed += this.OnTimedEvent;
            // Fires once per start instead of repeating.
            this.timer.AutoReset = false;
            this.timer.Enabled = true;
            this.timer.Start();

            // Set after the timer starts; the handler reads it only when the full period has
            // elapsed.
            this.associatedToken = token;
        }

        /// <summary>
        /// Restarts the full period: a reset at 8 s moves the expiry from 10 s to 18 s.
        /// </summary>
        public void ResetTimer()
        {
            this.timer.Stop();
            this.timer.Interval = CHANNEL_TIMEOUT;
            this.timer.Start();
        }

        public void Remove()
        {
            this.timer.Close();
        }

        /// <summary>
        /// System.Timers raises this on a thread-pool thread; it logs the reader of the client's
        /// channel, then removes the client by its token.
        /// </summary>
        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            SCardChannel channel = PcscCommon.GetClient(this.associatedToken).GetChannel();
            Logger.Info(string.Format("PCSC:{0} not used by client {1} since {2}s -> disconnecting", channel.ReaderName, this.associatedToken, CHANNEL_TIMEOUT / 1000));
            PcscCommon.RemoveClient(PcscCommon.GetClient(this.associatedToken).GetToken());
        }
    }

    /// <summary>
    /// Pairs an open channel with a random token that clients use to reach it again.
    /// </summary>
    public class PcscPersistentOwner
    {
        private SCardChannel channel;
        private readonly string token = "";

        public PcscPersistentOwner(SCardChannel _channel)
        {
            // MD5 hex of a random file name, giving a 32-character token.
            this.token = CompanionServiceUtils.ComputeId(System.IO.Path.GetRandomFileName());
            this.channel = _channel;
        }

        public string GetToken()
        {
            return this.token;
        }

        public SCardChannel GetChannel()
        {
            return this.channel;
        }

        public void RemoveChannel()
        {
            this.channel.DisconnectReset();
        }

        /// <summary>
        /// string.Equals is ordinal and case-sensitive, so the name must match exactly.
        /// </summary>
        public bool IsOwner(string readerName)
        {
            return this.channel.ReaderName.Equals(readerName);
        }
    }
}
