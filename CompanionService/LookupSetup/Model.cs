/*
 * Holds discovery results. FoundDevice is the JSON record that Instantiate builds from an NDDU
 * announce. Its ShouldSerialize methods follow the Newtonsoft.Json convention and drop empty or
 * unknown fields from the output. FoundDeviceListObject maps records by TemporaryId and serves as
 * the global list that LookupCore.OnDeviceFound fills. The raw announce is kept but never written
 * out, so SetupNetwork can rebuild the NdduDevice from it.
 */
using System;
using System.Collections.Generic;

namespace CompanionService.LookupSetup
{
    using Common;
    using DeviceObjects;
    using SpringCard.LibCs;
    using SpringCard.LibCs.Nddu;
    using Newtonsoft.Json;

    public class FoundDeviceListObject
    {
        Dictionary<string, FoundDevice> deviceList = new Dictionary<string, FoundDevice>();

        /// <summary>
        /// Returns null, not an exception, for an id never set.
        /// </summary>
        public FoundDevice Get(string temporaryId)
        {
            if (deviceList.ContainsKey(temporaryId))
            {
                return deviceList[temporaryId];
            }
            return null;
        }

        /// <summary>
        /// Overwrites any record with the same TemporaryId; foundDevice must not be null, since it
        /// is dereferenced.
        /// </summary>
        public void Set(FoundDevice foundDevice)
        {
            deviceList[foundDevice.TemporaryId] = foundDevice;
        }
    }

    public class FoundDevice : JsonableObject
    {
        /// <summary>
        /// Set only by Instantiate; it is the list key and is echoed in setup events.
        /// </summary>
        public string TemporaryId { get; private set; }
        public string AssociatedDeviceId;
        public string Name;
        public string Channel;
        public string PnpId;
        public string Mode;
        public string SerialNumber;
        public string Version;
        public string Firmware;
        public string Hardware;
        public string Characteristics;
        public string UniqueId;
        public string Inventory;
        public string Location;
        public string PhysAddress;
        public bool Dhcp;
        public string IpAddress;
        public string IpMask;
        public string IpGateway;
        public string DnsServers;
        public string IpAddress6;
        public string TcpServerPort;
        /// <summary>
        /// -1 means unknown and keeps the field out of the JSON.
        /// </summary>
        public long Uptime = -1;
        public string ConfigurationUrl;
        public bool ConfigurationLocked;
        public string NdduAnnounce;

        public bool ShouldSerializeAssociatedDeviceId()
        {
            return !string.IsNullOrEmpty(AssociatedDeviceId);
        }

        public bool ShouldSerializePnpId()
        {
            return !string.IsNullOrEmpty(PnpId);
        }

        /// <summary>
        /// Mode is tested against null only, so an empty string is still written; TcpServerPort
        /// follows the same rule.
        /// </summary>
        public bool ShouldSerializeMode()
        {
            return Mode != null;
        }

        public bool ShouldSerializeSerialNumber()
        {
            return !string.IsNullOrEmpty(SerialNumber);
        }

        public bool ShouldSerializeVersion()
        {
            return !string.IsNullOrEmpty(Version);
        }

        public bool ShouldSerializeFirmware()
        {
            return !string.IsNullOrEmpty(Firmware);
        }

        public bool ShouldSerializeHardware()
        {
            return !string.IsNullOrEmpty(Hardware);
        }

        public bool ShouldSerializeCharacteristics()
        {
            return !string.IsNullOrEmpty(Characteristics);
        }

        public bool ShouldSerializeUniqueId()
        {
            return !string.IsNullOrEmpty(UniqueId);
        }

        public bool ShouldSerializeInventory()
        {
            return !string.IsNullOrEmpty(Inventory);
        }

        public bool ShouldSerializeLocation()
        {
            return !string.IsNullOrEmpty(Location);
        }

        public bool ShouldSerializePhysAddress()
        {
            return !string.IsNullOrEmpty(PhysAddress);
        }


        /// <summary>
        /// Instantiate always sets Channel to "network", so every record it builds writes Dhcp,
        /// even one with no address.
        /// </summary>
        public bool ShouldSerializeDhcp()
        {
            return ShouldSerializeIpAddress() || ShouldSerializeIpAddress6() || (Channel == "network");
        }

        public bool ShouldSerializeIpAddress()
        {
            return !string.IsNullOrEmpty(IpAddress);
        }

        /// <summary>
        /// The mask follows the address: with IpAddress set, it is written even when empty or null;
        /// the gateway follows the same rule.
        /// </summary>
        public bool ShouldSerializeIpMask()
        {
            return ShouldSerializeIpAddress() || !string.IsNullOrEmpty(IpMask);
        }

        public bool ShouldSerializeIpGateway()
        {
            return ShouldSerializeIpAddress() || !string.IsNullOrEmpty(IpGateway);
        }

        public bool ShouldSerializeDnsServers()
        {
            return !string.IsNullOrEmpty(DnsServers);
        }

        public bool ShouldSerializeIpAddress6()
        {
            return !string.IsNullOrEmpty(IpAddress6);
        }

        public bool ShouldSerializeTcpServerPort()
        {
            return TcpServerPort != null;
        }

        public bool ShouldSerializeConfigurationUrl()
        {
            return !string.IsNullOrEmpty(ConfigurationUrl);
        }

        /// <summary>
        /// Written only when true.
        /// </summary>
        public bool ShouldSerializeConfigurationLocked()
        {
            return ConfigurationLocked;
        }

        public bool ShouldSerializeUptime()
        {
            return Uptime >= 0;
        }

        /// <summary>
        /// Never written; the announce stays in memory for SetupNetwork.Execute.
        /// </summary>
        public bool ShouldSerializeNdduAnnounce()
        {
            return false;
        }

        public static FoundDevice Instantiate(string temporaryId, NdduDevice ndduDevice, DeviceListObject devices)
        {
            var foundDevice = new FoundDevice();

            foundDevice.NdduAnnounce = ndduDevice.Announce;
            foundDevice.TemporaryId = temporaryId;
            // Name is the device type string taken from the announce.
            foundDevice.Name = ndduDevice.Type;
            foundDevice.Channel = "network";
            foundDevice.PhysAddress = ndduDevice.MacAddress;
            foundDevice.Mode = ndduDevice.Mode;
            foundDevice.TcpServerPort = ndduDevice.Port;
            foundDevice.Dhcp = ndduDevice.DhcpEnable;
            foundDevice.IpAddress = ndduDevice.Ipv4Address;
            foundDevice.IpMask = ndduDevice.Ipv4Mask;
            foundDevice.IpGateway = ndduDevice.Ipv4Gateway;
            foundDevice.ConfigurationUrl = ndduDevice.ConfigGotoPage;
            foundDevice.Uptime = ndduDevice.Uptime;

            if (!string.IsNullOrEmpty(ndduDevice.Dns1))
            {
                foundDevice.DnsServers = ndduDevice.Dns1;
            }
            if (!string.IsNullOrEmpty(ndduDevice.Dns2))
            {
                foundDevice.DnsServers += ";" + ndduDevice.Dns2;
            }

            // The MAC address is passed to GetFromSerialNumber; on a match, the record links to
            // that device's DeviceId, otherwise AssociatedDeviceId stays null and is omitted.
            var knownDevice = devices.GetFromSerialNumber(ndduDevice.MacAddress);
            if (knownDevice != null)
            {
                foundDevice.AssociatedDeviceId = knownDevice.DeviceId;
            }

            return foundDevice;
        }
    }
}
