/*
 * Keeps the PC/SC sessions opened by remote clients and turns each JSON request on a reader into a
 * card or reader operation. The outcome is returned as a serializable success or error object.
 * ProcessConnect opens a channel and wraps it in an owner whose token becomes the session key,
 * then registers the pair with a timer in a static dictionary. Later transmit, reset, disconnect
 * and control requests name that token in their JSON and are refused unless it is registered and
 * owns the addressed reader. Transmit, and control with a registered token, restart the session's
 * timer, while disconnect or a failed exchange removes the session through RemoveClient.
 */
using Newtonsoft.Json;
using SpringCard.LibCs;
using SpringCard.LibCs.Windows;
using SpringCard.PCSC;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CompanionService.Pcsc
{
	class PcscCommon
	{
		/// <summary>
		/// Sessions keyed by the owner's token; each entry pairs the owner holding the open channel
		/// with its timer. Being static, it is shared by every request handled here.
		/// </summary>
		private static Dictionary<string, Tuple<PcscPersistentOwner, PcscPersistentTimer>> ClientsList = new Dictionary<string, Tuple<PcscPersistentOwner, PcscPersistentTimer>>();

		public static void AddClient(PcscPersistentOwner owner, PcscPersistentTimer timer)
		{
			// Dictionary.Add throws ArgumentException if the token is already registered, so one
			// token maps to exactly one session.
			ClientsList.Add(owner.GetToken(), new Tuple<PcscPersistentOwner, PcscPersistentTimer>(owner, timer));
		}

		public static PcscPersistentOwner GetClient(string token)
		{
			// Returns null for an unknown token, which every caller here treats as an invalid or
			// absent session.
			if (ClientsList.Keys.Contains(token))
				return ClientsList[token].Item1;
			else
				return null;
		}

		public static void RemoveClient(string token)
		{
			// Unknown tokens are ignored, so removing the same session twice does nothing.
			if (ClientsList.ContainsKey(token))
			{
				// The owner's channel and the timer are released through the entry before the
				// entry is removed, because these indexer lookups would throw once the key is
				// gone.
				ClientsList[token].Item1.RemoveChannel();
				ClientsList[token].Item2.Remove();
				ClientsList.Remove(token);
			}
		}

		/// <summary>
		/// False for an unknown token; otherwise the owner decides whether it holds this reader.
		/// </summary>
		public static bool IsOwner(string readerName, string token)
		{
			PcscPersistentOwner owner = GetClient(token);

			if (owner == null)
				return false;

			return owner.IsOwner(readerName);
		}

		public class PcscAction
		{
			/// <summary>
			/// Json.NET leaves these defaults when a field is absent, so a missing field reads as
			/// an empty string rather than null.
			/// </summary>
			public string Command = "";
			public string Token = "";
		}

		/// <summary>
		/// Success reply; each ShouldSerializeX method follows the Json.NET convention that omits
		/// field X when it returns false, so only the fields filled in by the chosen factory
		/// appear. The private constructor forces creation through those factories.
		/// </summary>
		public class ResultSuccess : Common.JsonableObject
		{
			public string Result = "success";

			public string[] Names;
			public string[] ReaderIds;

			public string Protocol;
			public string ATR;
			public string Response;
			public string Token;

			public bool ShouldSerializeResult()
			{
				return !string.IsNullOrEmpty(Result);
			}

			public bool ShouldSerializeNames()
			{
				// Names and ReaderIds are written together or not at all, so a reply never carries
				// one list without the other.
				return ((Names != null) && (ReaderIds != null));
			}

			public bool ShouldSerializeReaderIds()
			{
				return ((Names != null) && (ReaderIds != null));
			}

			public bool ShouldSerializeProtocol()
			{
				return !string.IsNullOrEmpty(Protocol);
			}

			public bool ShouldSerializeATR()
			{
				return !string.IsNullOrEmpty(ATR);
			}

			public bool ShouldSerializeResponse()
			{
				return !string.IsNullOrEmpty(Response);
			}

			public bool ShouldSerializeToken()
			{
				return !string.IsNullOrEmpty(Token);
			}

			private ResultSuccess()
			{
			}

			public static ResultSuccess Generic()
			{
				return new ResultSuccess();
			}

			public static ResultSuccess ForConnect(SCardChannel channel)
			{
				// The ATR bytes are sent as a hex string next to the negotiated protocol;
				// ProcessConnect adds the session token afterwards.
				return new ResultSuccess() { Protocol = channel.ProtocolAsString, ATR = BinConvert.ToHex(channel.CardAtr.GetBytes()) };
			}

			public static ResultSuccess ForTransmit(RAPDU rapdu)
			{
				return new ResultSuccess() { Response = rapdu.AsString("") };
			}

			public static ResultSuccess ForControl(CardBuffer response)
			{
				return new ResultSuccess() { Response = response.AsString("") };
			}

			public static ResultSuccess ForReaders(PcscReaderListObject Readers)
			{
				// Result is cleared so the readers reply carries only Names and ReaderIds, without
				// the success field.
				ResultSuccess result = new ResultSuccess() { Result = null };
				// The out parameters fill both arrays directly on the new object.
				Readers.GetNamesAndIds(out result.Names, out result.ReaderIds);
				return result;
			}

		}

		/// <summary>
		/// Error reply; Error and Message are omitted when empty, so Generic replies carry only
		/// Message while ForChannel replies carry both.
		/// </summary>
		public class ResultError : Common.JsonableObject
		{
			public string Result = "error";
			public string Error, Message;

			public bool ShouldSerializeError()
			{
				return !string.IsNullOrEmpty(Error);
			}
			public bool ShouldSerializeMessage()
			{
				return !string.IsNullOrEmpty(Message);
			}

			private ResultError()
			{
			}

			public static ResultError Generic(string Message)
			{
				ResultError result = new ResultError();
				result.Message = Message;

				Logger.Trace("Error {0}", result.Message);

				return result;
			}

			public static ResultError ForChannel(SCardChannel channel)
			{
				ResultError result = new ResultError();
				// Both texts come from the channel's LastError, so this must run before any later
				// call on the channel can replace that code.
				result.Error = SCARD.ErrorCodeToString(channel.LastError);
				result.Message = SCARD.ErrorToString(channel.LastError);

				Logger.Trace("PCSC:Error {0}", result.Error);

				return result;
			}
		}

		public static Common.JsonableObject ProcessReaders()
		{
			Logger.Trace("Reader list: {0}", Common.Globals.PcscReaders.ToString());

			return ResultSuccess.ForReaders(Common.Globals.PcscReaders);
		}

		public static Common.JsonableObject ProcessConnect(PcscReader pcscReader)
		{
			Logger.Trace("PCSC:Connect({0})", pcscReader.Name);
			SCardChannel channel = new SCardChannel(pcscReader.Name);
			if (channel == null)
				return ResultError.Generic("Failed to create a PC/SC channel to this reader.");

			// On success the channel becomes a session: the owner keeps it and issues the token,
			// the timer gets the same token, and the pair is registered once the reply is built.
			// On failure nothing is registered and the reply carries the channel's PC/SC error.
			if (channel.Connect())
			{
				PcscPersistentOwner Owner = new PcscPersistentOwner(channel);
				ResultSuccess result = ResultSuccess.ForConnect(channel);

				PcscPersistentTimer Timer = new PcscPersistentTimer(Owner.GetToken());
				result.Token = Owner.GetToken();

				Logger.Trace("PCSC:Connected, token={0}", result.Token);

				AddClient(Owner, Timer);
				return result;
			}

			Logger.Trace("PCSC:Connect failed");
			return ResultError.ForChannel(channel);
		}

		public static Common.JsonableObject ProcessTransmit(PcscReader pcscReader, string jsonData)
		{
			Logger.Trace("PCSC:Transmit({0})", pcscReader.Name);

			PcscAction action;
			try
			{
				action = JsonConvert.DeserializeObject<PcscAction>(jsonData);
			}
			catch (Exception e)
			{
				Logger.Trace("Failed to deserialize JSON {0}", jsonData);
				Logger.Trace(e.Message);
				action = null;
			}
			if (action == null)
				return ResultError.Generic("Invalid data");

			// A session is usable only when its token is registered and its owner owns this
			// reader; a valid token for another reader is refused.
			PcscPersistentOwner Owner = GetClient(action.Token);
			if (Owner == null)
				return PcscCommon.ResultError.Generic("Invalid Token");
			if (!Owner.IsOwner(pcscReader.Name))
				return PcscCommon.ResultError.Generic("This token does not belong to this reader");

			// Each accepted transmit restarts the session's timer.
			ClientsList[action.Token].Item2.ResetTimer();
			SCardChannel mychannel = Owner.GetChannel();
			if (mychannel == null)
				return ResultError.Generic("Invalid channel");

			Logger.Trace("PCSC:Command={0}", action.Command);

			SpringCard.PCSC.CAPDU capdu = new CAPDU(action.Command);
			if (capdu == null)
				return ResultError.Generic("Field 'Command' must be an hex. value.");

			// PC/SC library logging is switched on only for this exchange and off again right
			// after it.
			SCARD.UseLogger = true;
			RAPDU rapdu = mychannel.Transmit(capdu);
			SCARD.UseLogger = false;

			if (rapdu != null)
			{
				Logger.Trace("PCSC:Response={0}", rapdu.ToString());
				return ResultSuccess.ForTransmit(rapdu);
			}
			else
			{
				// The error is read before DisconnectReset can change the channel's state; the
				// channel is then reset and the session removed, so after a failed transmit the
				// token no longer works.
				ResultError result = ResultError.ForChannel(mychannel);
				Logger.Trace("PCSC:Disconnect({0}) [implicit]", pcscReader.Name);
				mychannel.DisconnectReset();
				RemoveClient(Owner.GetToken());
				return result;
			}
		}

		public static Common.JsonableObject ProcessDisconnect(PcscReader pcscReader, string jsonData)
		{
			Logger.Trace("PCSC:Disconnect({0}) [explicit]", pcscReader.Name);

			PcscAction action;
			try
			{
				action = JsonConvert.DeserializeObject<PcscAction>(jsonData);
			}
			catch (Exception e)
			{
				Logger.Trace("Failed to deserialize JSON {0}", jsonData);
				Logger.Trace(e.Message);
				action = null;
			}
			if (action == null)
				return ResultError.Generic("Invalid data");

			PcscPersistentOwner Owner = GetClient(action.Token);
			if (Owner == null)
				return PcscCommon.ResultError.Generic("Invalid Token");
			if (!Owner.IsOwner(pcscReader.Name))
				return PcscCommon.ResultError.Generic("This token does not belong to this reader");

			SCardChannel mychannel = Owner.GetChannel();
			if (mychannel == null)
				return ResultError.Generic("Invalid channel");

			Common.JsonableObject result;
			// RemoveClient runs whether DisconnectReset succeeds or not, so the token is dropped
			// even when the reply is an error.
			if (!mychannel.DisconnectReset())
				result = ResultError.ForChannel(mychannel);
			else
				result = ResultSuccess.Generic();
			RemoveClient(Owner.GetToken());
			return result;
		}

		public static Common.JsonableObject ProcessReset(PcscReader pcscReader, string jsonData)
		{
			Logger.Trace("PCSC:Reset({0})", pcscReader.Name);

			PcscAction action;
			try
			{
				action = JsonConvert.DeserializeObject<PcscAction>(jsonData);
			}
			catch (Exception e)
			{
				Logger.Trace("Failed to deserialize JSON {0}", jsonData);
				Logger.Trace(e.Message);
				action = null;
			}
			if (action == null)
				return ResultError.Generic("Invalid data");

			PcscPersistentOwner Owner = GetClient(action.Token);
			if (Owner == null)
				return PcscCommon.ResultError.Generic("Invalid Token");
			if (!Owner.IsOwner(pcscReader.Name))
				return PcscCommon.ResultError.Generic("This token does not belong to this reader");

			SCardChannel mychannel = Owner.GetChannel();
			if (mychannel == null)
				return ResultError.Generic("Invalid channel");

			// ReconnectReset keeps the same channel and owner, so the token stays registered and
			// valid after a reset.
			if (!mychannel.ReconnectReset())
				return ResultError.ForChannel(mychannel);

			return ResultSuccess.Generic();
		}

		public static Common.JsonableObject ProcessControl(PcscReader pcscReader, string jsonData)
		{
			PcscAction action;
			try
			{
				action = JsonConvert.DeserializeObject<PcscAction>(jsonData);
			}
			catch (Exception e)
			{
				Logger.Trace("Failed to deserialize JSON {0}", jsonData);
				Logger.Trace(e.Message);
				action = null;
			}
			if (action == null)
				return ResultError.Generic("Invalid data");

			Logger.Trace("PCSC:Control({0},{1})", pcscReader.Name, action.Command);

			byte[] command;
			// The command is parsed before any channel is opened, so malformed hex never reaches
			// the reader.
			if (!BinConvert.TryHexToBytes(action.Command, out command))
				return ResultError.Generic("Field 'Command' must be an hex. value.");

			SCardChannel mychannel;
			bool reused;

			// A token is optional here. A request whose token is not registered gets a temporary
			// channel connected just for this command, with reused = false. A registered token
			// must own the reader, restarts its timer and lends its channel.
			PcscPersistentOwner Owner = GetClient(action.Token);
			if (Owner == null)
			{
				reused = false;
				mychannel = new SCardChannel(pcscReader.Name);
				if (mychannel == null)
					return ResultError.Generic("Failed to create a PC/SC channel to this reader.");
				if (!mychannel.Connect())
					return ResultError.Generic("Failed to connect to the PC/SC channel");
			}
			else
			{
				if (!Owner.IsOwner(pcscReader.Name))
					return PcscCommon.ResultError.Generic("This token does not belong to this reader");
				ClientsList[action.Token].Item2.ResetTimer();
				mychannel = Owner.GetChannel();
				if (mychannel == null)
				{
					reused = false;
					mychannel = new SCardChannel(pcscReader.Name);
					if (mychannel == null)
						return ResultError.Generic("Failed to create a PC/SC channel to this reader.");
					if (!mychannel.Connect())
						return ResultError.Generic("Failed to connect to the PC/SC channel");
				}
				else
					reused = true;
			}

			CAPDU capdu = new CAPDU(command);
			if (capdu == null)
				return ResultError.Generic("Field 'Command' is invalid");

			RAPDU rapdu = mychannel.Control(capdu);

			Common.JsonableObject result;
			if (rapdu != null)
			{
				result = ResultSuccess.ForControl(rapdu);
			}
			else
			{
				result = ResultError.ForChannel(mychannel);
				// On failure only a session's own channel is torn down here, which also removes
				// its token; a temporary channel is closed below instead.
				if (reused)
				{
					Logger.Trace("PCSC:Disconnect({0}) [implicit]", pcscReader.Name);
					mychannel.DisconnectReset();
					RemoveClient(Owner.GetToken());
				}

			}
			// A temporary channel is always closed with a plain Disconnect after the command,
			// whatever the outcome; a session's channel stays open for later requests.
			if (!reused)
				mychannel.Disconnect();

			return result;
		}

		public static Common.JsonableObject ProcessReader(PcscReader pcscReader, string jsonData)
		{
			PcscAction action = null;
			// Status queries may come without params, so an absent, empty or unreadable body falls
			// back to an action with empty fields.
			if (!string.IsNullOrEmpty(jsonData))
			{
				try
				{
					action = JsonConvert.DeserializeObject<PcscAction>(jsonData);
				}
				catch (Exception e)
				{
					Logger.Trace("Failed to deserialize JSON {0}", jsonData);
					Logger.Trace(e.Message);
					action = null;
				}
			}

			if (action == null)
			{
				action = new PcscAction();
				action.Command = "";
				action.Token = "";
			}

			// Owner is set on the shared reader object for this request's token, so the returned
			// state describes the caller; an unknown token gives false.
			pcscReader.Owner = IsOwner(pcscReader.Name, action.Token);
			pcscReader.UpdateState();

			// The reader object itself is the reply body.
			return pcscReader;
		}
	}
}
