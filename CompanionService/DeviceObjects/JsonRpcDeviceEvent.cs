/*
 * Converts device events from the SpringCore direct layer into JSON-RPC event objects. Create
 * recognizes only reader events; the nested ReaderEvent looks at the event payload and picks both
 * the event name and a data wrapper, either a tag-read or a state-change form. The wrappers keep
 * the original payload and compute their public properties on each read, turning interface and
 * protocol codes into names and byte arrays into hex or UTF-8 text. ShouldSerialize methods let
 * serializers that honor that pattern leave out fields that are empty or meaningless, such as the
 * interfaces of an inactive reader.
 */
using SpringCard.SpringCore.Direct;
using SpringCard.LibCs;
using CompanionService.Common;

using System.Collections.Generic;
using SpringCard.SmartReader.Data;

namespace CompanionService.DeviceObjects
{
    public class JsonRpcDeviceEvent : JsonRpcEvent
    {
        /// <summary>
        /// Returns null for any event that is not a reader event, so callers must check the result
        /// before using it.
        /// </summary>
        public static JsonRpcDeviceEvent Create(DirectDevice.DeviceEvent deviceEvent)
        {
            JsonRpcDeviceEvent e = null;

            if (deviceEvent is DirectDevice.ReaderEvent)
            {
                e = new ReaderEvent((DirectDevice.ReaderEvent)deviceEvent);
            }

            return e;
        }

        #region ReaderEvent Data Classes

        /// <summary>
        /// Private nested type, so its instances are only reachable through Create.
        /// </summary>
        private class ReaderEvent : JsonRpcDeviceEvent
        {
            /// <summary>
            /// Common header filled in by the ReaderEvent constructor once the concrete wrapper is
            /// chosen; the protected constructor limits creation to the nested subclasses.
            /// </summary>
            internal abstract class ReaderEventData : JsonableObject
            {
                public string DeviceId;
                public uint Sequence;

                protected ReaderEventData()
                {

                }
            }

            internal class StateEventData : ReaderEventData
            {
                /// <summary>
                /// The payload is kept by reference, and each property reads it at call time, so
                /// the values reflect its state when serialized.
                /// </summary>
                private DirectDevice.ReaderEvent.ReaderStateEventData data;

                public string Status
                {
                    get
                    {
                        if (data.Active)
                            return "active";
                        else
                            return "inactive";
                    }
                }

                /// <summary>
                /// Builds a new array on every read, one name per interface code, in the order the
                /// payload lists them.
                /// </summary>
                public string[] Interfaces
                {
                    get
                    {
                        List<string> ret = new List<string>();

                        foreach (byte i in data.Interfaces)
                        {
                            ret.Add(SmartReaderData.TranslateInterface(i));
                        }

                        return ret.ToArray();
                    }
                }

                /// <summary>
                /// Interfaces and Protocols are only emitted for an active reader; an inactive one
                /// reports just its status.
                /// </summary>
                public bool ShouldSerializeInterfaces()
                {
                    return data.Active;
                }

                public string[] Protocols
                {
                    get
                    {
                        List<string> ret = new List<string>();

                        foreach (ushort p in data.Protocols)
                        {
                            ret.Add(SmartReaderData.TranslateProtocol(p));
                        }

                        return ret.ToArray();
                    }
                }

                public bool ShouldSerializeProtocols()
                {
                    return data.Active;
                }

                public StateEventData(DirectDevice.ReaderEvent.ReaderStateEventData data)
                {
                    this.data = data;
                }
            }

            internal class TagReadEventData : ReaderEventData
            {
                /// <summary>
                /// Typed as TagEvent although the constructor receives a ReaderTagEventData, which
                /// must therefore be assignable to it.
                /// </summary>
                private TagEvent data;

                public bool IsInsert
                {
                    get
                    {
                        return data.IsInsert;
                    }
                }

                public bool IsRemove
                {
                    get
                    {
                        return data.IsRemove;
                    }
                }

                public string Interface
                {
                    get
                    {
                        return SmartReaderData.TranslateInterface(data.Interface);
                    }
                }

                /// <summary>
                /// The protocol name is resolved with the interface as context, unlike the state
                /// event, which translates each protocol code on its own.
                /// </summary>
                public string Protocol
                {
                    get
                    {
                        return SmartReaderData.TranslateProtocol(data.Interface, data.Protocol);
                    }
                }

                public int Template
                {
                    get
                    {
                        return data.Template;
                    }
                }

                /// <summary>
                /// A template of 0 is left out of the output.
                /// </summary>
                public bool ShouldSerializeTemplate()
                {
                    return (data.Template != 0);
                }

                public string TagId
                {
                    get
                    {
                        return BinConvert.ToHex(data.Uid);
                    }
                }

                public string TagData
                {
                    get
                    {
                        // Text payloads are decoded as UTF-8, and any other bytes become a hex
                        // string. The empty string is only seen by direct reads, because
                        // ShouldSerializeTagData drops the field when Data is null.
                        if (data.Data != null)
                        {
                            if (data.DataIsText)
                                return StrUtils.ToStr_UTF8(data.Data);
                            else
                                return BinConvert.ToHex(data.Data);
                        }
                        else
                        {
                            return "";
                        }
                    }
                }

                public bool ShouldSerializeTagData()
                {
                    return (data.Data != null);
                }

                public string TagDetails
                {
                    get
                    {
                        // Same text-or-hex rule as TagData, driven by DetailsIsText instead.
                        if (data.Details != null)
                        {
                            if (data.DetailsIsText)
                                return StrUtils.ToStr_UTF8(data.Details);
                            else
                                return BinConvert.ToHex(data.Details);
                        }
                        else
                        {
                            return "";
                        }
                    }
                }

                public bool ShouldSerializeTagDetails()
                {
                    return (data.Details != null);
                }

                public TagReadEventData(DirectDevice.ReaderEvent.ReaderTagEventData data)
                {
                    this.data = data;
                }
            }

            /// <summary>
            /// Sets the inherited Event and Data from the payload type. A null payload or an
            /// unrecognized type leaves Event untouched and Data null.
            /// </summary>
            public ReaderEvent(DirectDevice.ReaderEvent deviceEvent)
            {
                ReaderEventData e = null;

                if (deviceEvent.Data != null)
                {
                    if (deviceEvent.Data is DirectDevice.ReaderEvent.ReaderTagEventData)
                    {
                        Event = "Reader.TagRead";
                        e = new TagReadEventData((DirectDevice.ReaderEvent.ReaderTagEventData)deviceEvent.Data);
                    }
                    else if (deviceEvent.Data is DirectDevice.ReaderEvent.ReaderStateEventData)
                    {
                        Event = "Reader.StateChange";
                        e = new StateEventData((DirectDevice.ReaderEvent.ReaderStateEventData)deviceEvent.Data);
                    }
                }

                // DeviceId and Sequence are copied only when a wrapper was built, so both payload
                // kinds carry the originating device and its sequence number.
                if (e != null)
                {
                    e.DeviceId = deviceEvent.DeviceId;
                    e.Sequence = deviceEvent.Sequence;
                }

                Data = e;
            }
        }
        #endregion

        /// <summary>
        /// Public parameterless constructor; the reader-event instances are produced through Create
        /// instead.
        /// </summary>
        public JsonRpcDeviceEvent()
        {

        }
    }
}
