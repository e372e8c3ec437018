/*
 * Exposes device and keyboard-wedge options as properties that read and write through the owning
 * CompanionServiceConfig on every access. Values therefore land in the branch that config's
 * install flavour selects, and nothing is cached here. The ShouldSerialize methods follow the
 * Json.NET convention: they leave the wedge options out of JSON output when the wedge is disabled,
 * and leave OvercomeDevicesNotFactoryReady out when it is false.
 */
using CompanionService.Common;

namespace CompanionService.Config
{
    /// <summary>
    /// Holds CompanionService user settings.
    /// </summary>
    public class CompanionServiceSettings : JsonableObject
    {
        /// <summary>
        /// Internal, so only code in this assembly, such as CompanionServiceConfig's constructor,
        /// creates one bound to a config.
        /// </summary>
        internal CompanionServiceSettings(CompanionServiceConfig serviceConfig)
        {
            this.serviceConfig = serviceConfig;
        }

        private CompanionServiceConfig serviceConfig;

        /// <summary>
        /// Defaults apply whenever the key is absent: USB, PC/SC and the keyboard wedge start
        /// enabled, BLE disabled.
        /// </summary>
        public bool UsbEnabled
        {
            get { return serviceConfig.ReadBoolean(UsbEnabledKey, true); }
            set { serviceConfig.WriteBoolean(UsbEnabledKey, value); }
        }

        public bool BleEnabled
        {
            get { return serviceConfig.ReadBoolean(BleEnabledKey, false); }
            set { serviceConfig.WriteBoolean(BleEnabledKey, value); }
        }

        public bool PcscEnabled
        {
            get { return serviceConfig.ReadBoolean(PcscEnabledKey, true); }
            set { serviceConfig.WriteBoolean(PcscEnabledKey, value); }
        }

        public bool KeyboardWedgeEnabled
        {
            get { return serviceConfig.ReadBoolean(KeyboardWedgeEnabledKey, true); }
            set { serviceConfig.WriteBoolean(KeyboardWedgeEnabledKey, value); }
        }

        public string KeyboardWedgePrefix
        {
            get { return serviceConfig.ReadString(KeyboardWedgePrefixKey, "{TAB}"); }
            set { serviceConfig.WriteString(KeyboardWedgePrefixKey, value); }
        }

        /// <summary>
        /// Evaluated at each serialization, so disabling the wedge hides prefix, suffix, reader
        /// field and start-readers together while their stored values are kept.
        /// </summary>
        public bool ShouldSerializeKeyboardWedgePrefix()
        {
            return KeyboardWedgeEnabled;
        }

        public string KeyboardWedgeSuffix
        {
            get { return serviceConfig.ReadString(KeyboardWedgeSuffixKey, "{ENTER}"); }
            set { serviceConfig.WriteString(KeyboardWedgeSuffixKey, value); }
        }

        public bool ShouldSerializeKeyboardWedgeSuffix()
        {
            return KeyboardWedgeEnabled;
        }

        public string KeyboardWedgeReaderField
        {
            get { return serviceConfig.ReadString(KeyboardWedgeReaderFieldKey, "TagId"); }
            set { serviceConfig.WriteString(KeyboardWedgeReaderFieldKey, value); }
        }

        public bool ShouldSerializeKeyboardWedgeReaderField()
        {
            return KeyboardWedgeEnabled;
        }

        public bool KeyboardWedgeStartReaders
        {
            get { return serviceConfig.ReadBoolean(KeyboardWedgeStartReadersKey, true); }
            set { serviceConfig.WriteBoolean(KeyboardWedgeStartReadersKey, value); }
        }

        public bool ShouldSerializeKeyboardWedgeStartReaders()
        {
            return KeyboardWedgeEnabled;
        }

        public bool OvercomeDevicesNotFactoryReady
        {
            get { return serviceConfig.ReadBoolean(OvercomeDevicesNotFactoryReadyKey, true); }
            set { serviceConfig.WriteBoolean(OvercomeDevicesNotFactoryReadyKey, value); }
        }

        /// <summary>
        /// Tied to the property's own value: with its default of true it is serialized, and only a
        /// stored false omits it.
        /// </summary>
        public bool ShouldSerializeOvercomeDevicesNotFactoryReady()
        {
            return OvercomeDevicesNotFactoryReady;
        }

        /// <summary>
        /// These are the stored key names; renaming one orphans values already stored under the old
        /// name.
        /// </summary>
        private const string UsbEnabledKey = "EnableUsb";
        private const string BleEnabledKey = "EnableBle";
        private const string PcscEnabledKey = "EnablePcsc";
        private const string KeyboardWedgeEnabledKey = "EnableKeyboardWedge";
        private const string KeyboardWedgePrefixKey = "KeyboardWedgePrefix";
        private const string KeyboardWedgeSuffixKey = "KeyboardWedgeSuffix";
        private const string KeyboardWedgeReaderFieldKey = "KeyboardWedgeReaderField";
        private const string KeyboardWedgeStartReadersKey = "KeyboardWedgeStartReaders";
        private const string OvercomeDevicesNotFactoryReadyKey = "OvercomeDevicesNotFactoryReady";
    }
}
