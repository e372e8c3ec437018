// Stand-in for the events of SpringCard.SpringCore.Direct.DirectDevice: the frames a device sends by itself, posted
// into the queue given to Create, and their decoding (DeviceEvent). Here a thread watches the simulated reader: its
// reader function (RDR) starting and stopping, the cards presented while it runs, and the reader going away.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using SpringCard.LibCs;
using SpringCard.SpringCore.Direct.Simulator;

namespace SpringCard.SpringCore.Direct
{
	public partial class DirectDevice
	{
		/* RDR event frames: 01 <active> {<interface> <protocol>}, reader state and what it polls for; 02 <interface> <protocol> <uid>,
		   a card seen */
		internal const byte RDR_EVENT_STATE = 0x01;
		internal const byte RDR_EVENT_TAG = 0x02;
		internal const byte RDR_INTERFACE_ISO14443A = 0x01;
		internal const byte RDR_PROTOCOL_ISO14443_4 = 0x01;

		public partial class IncomingEvent
		{
			public string DeviceId;
			public uint Sequence;
			public CLA Class;
			public byte[] Buffer;
		}

		public partial class DeviceEvent
		{
			public string DeviceId;
			public uint Sequence;

			/* The typed event of a raw event, or null when it cannot be decoded */
			public static DeviceEvent Create(IncomingEvent incomingEvent)
			{
				if (incomingEvent == null)
					return null;
				if (incomingEvent.Sequence == UInt32.MaxValue)
					return new DeviceEvent { DeviceId = incomingEvent.DeviceId, Sequence = incomingEvent.Sequence };
				if (incomingEvent.Class == CLA.RDR)
					return ReaderEvent.Decode(incomingEvent);
				return null;
			}

			public override string ToString()
			{
				return "Device removed";
			}
		}

		public partial class ReaderEvent : DeviceEvent
		{
			public partial class ReaderStateEventData
			{
				public bool Active;
				public byte[] Interfaces;
				public ushort[] Protocols;
			}

			public partial class ReaderTagEventData : SpringCard.SmartReader.Data.TagEvent
			{
			}

			public object Data;

			internal static ReaderEvent Decode(IncomingEvent e)
			{
				byte[] b = e.Buffer;
				if ((b == null) || (b.Length < 2))
					return null;
				ReaderEvent result = new ReaderEvent { DeviceId = e.DeviceId, Sequence = e.Sequence };
				switch (b[0])
				{
					case RDR_EVENT_STATE:
						ReaderStateEventData state = new ReaderStateEventData { Active = (b[1] != 0) };
						List<byte> interfaces = new List<byte>();
						List<ushort> protocols = new List<ushort>();
						for (int i = 2; i + 1 < b.Length; i += 2)
						{
							interfaces.Add(b[i]);
							protocols.Add(b[i + 1]);
						}
						state.Interfaces = interfaces.ToArray();
						state.Protocols = protocols.ToArray();
						result.Data = state;
						return result;
					case RDR_EVENT_TAG:
						if (b.Length < 4)
							return null;
						byte[] uid = new byte[b.Length - 3];
						Array.Copy(b, 3, uid, 0, uid.Length);
						result.Data = new ReaderTagEventData { IsInsert = true, Interface = b[1], Protocol = b[2], Uid = uid };
						return result;
					default:
						return null;
				}
			}

			public override string ToString()
			{
				ReaderStateEventData state = Data as ReaderStateEventData;
				if (state != null)
					return string.Format("#{0} Reader {1}", Sequence, state.Active ? "active" : "inactive");
				ReaderTagEventData tag = (ReaderTagEventData)Data;
				return string.Format("#{0} Card inserted, UID={1}", Sequence, BinConvert.ToHex(tag.Uid));
			}
		}

		private Thread eventThread;
		private volatile bool eventStop;
		private uint eventSequence;

		private bool eventRunning;

		private void StartEvents()
		{
			// Opened again after a Release that kept the events going (UsbDirectDevice)
			if ((eventThread != null) && eventThread.IsAlive)
				return;
			eventStop = false;
			eventRunning = SimulatedReader.Read(state => state.RdrRunning);
			eventThread = new Thread(EventLoop);
			eventThread.IsBackground = true;
			eventThread.Name = "DirectDevice.Events";
			eventThread.Start();
		}

		private void StopEvents()
		{
			if (eventThread == null)
				return;
			eventStop = true;
			// Bounded: at process exit (a finalizer closing the device) the thread no longer runs
			if (eventThread != Thread.CurrentThread)
				eventThread.Join(1000);
			eventThread = null;
		}

		private void PostEvent(uint sequence, CLA cla, byte[] buffer)
		{
			eventQueue.Add(new IncomingEvent { DeviceId = deviceId, Sequence = sequence, Class = cla, Buffer = buffer });
		}

		/* Reads the card identifiers written so far; a line being written is left for the next look */
		private static List<string> ReadCards()
		{
			List<string> cards = new List<string>();
			if (!File.Exists(SimulatedReader.CardsFile))
				return cards;
			string text;
			using (FileStream f = new FileStream(SimulatedReader.CardsFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
			using (StreamReader r = new StreamReader(f))
				text = r.ReadToEnd();
			string[] lines = text.Split('\n');
			for (int i = 0; i < lines.Length - 1; i++)
				cards.Add(lines[i].Trim());
			return cards;
		}

		private void EventLoop()
		{
			int cardsSeen = 0;

			while (!eventStop)
			{
				if (!SimulatedReader.Present)
				{
					PostEvent(UInt32.MaxValue, CLA.NONE, new byte[0]);
					return;
				}

				bool nowRunning = SimulatedReader.Read(state => state.RdrRunning);
				if (nowRunning != eventRunning)
					PostEvent(eventSequence++, CLA.RDR, nowRunning ? new byte[] { RDR_EVENT_STATE, 1, RDR_INTERFACE_ISO14443A, RDR_PROTOCOL_ISO14443_4 } : new byte[] { RDR_EVENT_STATE, 0 });
				eventRunning = nowRunning;

				if (nowRunning)
				{
					List<string> cards = ReadCards();
					for (; cardsSeen < cards.Count; cardsSeen++)
					{
						if (!BinConvert.IsHex(cards[cardsSeen]))
							continue;
						List<byte> frame = new List<byte> { RDR_EVENT_TAG, RDR_INTERFACE_ISO14443A, RDR_PROTOCOL_ISO14443_4 };
						frame.AddRange(BinConvert.HexToBytes(cards[cardsSeen]));
						PostEvent(eventSequence++, CLA.RDR, frame.ToArray());
					}
				}

				Thread.Sleep(50);
			}
		}
	}
}
