using Newtonsoft.Json;
using SpringCard.LibCs;
using SpringCard.SpringCore.Direct;
using System;
using System.IO;
using System.Net;
using System.Text;

namespace CompanionService.Rest
{
	public static class CompanionRestCommands
	{
		/// <summary>
		/// Shape of the JSON body; Newtonsoft binds the keys File and Blob to these fields by name.
		/// </summary>
		private class _FirmwareCommand
		{
			public string File;
			public string Blob;
		}

		/// <summary>
		/// A loaded image: Content holds the bytes, FileName the path they came from, and
		/// IsTemporary marks a temp file that this object owns.
		/// </summary>
		public class Firmware
		{
			public string FileName;
			public byte[] Content;
			public bool IsTemporary;

			/// <summary>
			/// Deletes the file only when it is temporary, so a local file named by the caller is
			/// left alone. Errors are logged, not thrown, and FileName is cleared so repeat calls
			/// do nothing.
			/// </summary>
			public void Release()
			{
				if (IsTemporary && !string.IsNullOrEmpty(FileName))
				{
					try
					{
						Logger.Trace("Deleting the file {0}", FileName);
						File.Delete(FileName);
					}
					catch (Exception ex)
					{
						Logger.Trace("Failed to delete file {0}", FileName);
						Logger.Trace(ex.Message);
					}
					FileName = null;
				}
			}

			/// <summary>
			/// Fallback, so a temp file is still removed when Release was never called.
			/// </summary>
			~Firmware()
			{
				Release();
			}
		}

		/// <summary>
		/// Reads the whole body as UTF-8 and disposes the input stream, so the body can be read
		/// only once per request.
		/// </summary>
		public static string RequestToString(HttpListenerRequest request)
		{
			string requestBody;
			using (Stream reqStream = request.InputStream)
			{
				using (StreamReader reqReader = new StreamReader(reqStream, Encoding.UTF8))
				{
					requestBody = reqReader.ReadToEnd();
				}
			}
			return requestBody;
		}

		/// <summary>
		/// Resolves the name to a local path, downloading first for http or https. It then checks
		/// that the file exists, that it can be read, and that it is valid firmware, in that order.
		/// </summary>
		private static Firmware GetFirmwareFromFile(string FileName, out CompanionRestController.RestResponse errorResponse)
		{
			Firmware result = new Firmware();
			
			Logger.Trace("Looking for file {0}", FileName);
			// Any string containing a scheme separator is treated as a URL, and a scheme other
			// than file, http or https is rejected rather than tried as a path.
			if (FileName.Contains("://"))
			{
				if (FileName.StartsWith("file://"))
				{
					result.FileName = FileName.Substring(7);
					if (result.FileName.Length > 2 && result.FileName[0] == '/' && char.IsLetter(result.FileName[1]) && result.FileName[2] == ':')
						result.FileName = result.FileName.Substring(1);
					Logger.Trace("Must be local file {0}", result.FileName);
				}
				else if (FileName.StartsWith("http://") || FileName.StartsWith("https://"))
				{
					// GetTempFileName creates an empty file to serve as the download target, and
					// marking it temporary makes Release delete it.
					result.FileName = Path.GetTempFileName();
					result.IsTemporary = true;
					RestClient client = new RestClient();
					Logger.Trace("Trying to dowload...");
					if (!client.DownloadBinaryFile(FileName, result.FileName))
					{
						errorResponse = CompanionRestController.RestResponse.Error("Download failed");
						result.Release();
						return null;
					}
					Logger.Trace("Download saved to {0}", result.FileName);
				}
				else
				{
					Logger.Trace("Invalid URL scheme");
					errorResponse = CompanionRestController.RestResponse.Error("Scheme not supported");
					return null;
				}
			}
			else
			{
				Logger.Trace("Is it a local file maybe?");
				result.FileName = FileName;
			}

			if (!File.Exists(result.FileName))
			{
				Logger.Trace("The file does not exist");
				errorResponse = CompanionRestController.RestResponse.Error("File not found");
				return null;
			}

			if (!FileUtils.IsReadable(result.FileName))
			{
				Logger.Trace("The file can't be read");
				errorResponse = CompanionRestController.RestResponse.Error("Access denied");
				result.Release();
				return null;
			}

			try
			{
				result.Content = File.ReadAllBytes(result.FileName);
			}
			catch (Exception ex)
			{
				Logger.Trace("Failed to read file {0}", result.FileName);
				Logger.Trace(ex.Message);
				errorResponse = CompanionRestController.RestResponse.Error("Read failed");
				result.Release();
				return null;
			}

			// The bytes must pass the DFUI format check before they are handed back.
			if (!DirectDevice.DFUI.ContentIsValid(result.Content))
			{
				Logger.Trace("The file is not a valid firmware");
				errorResponse = CompanionRestController.RestResponse.Error("Unsupported content");
				result.Release();
				return null;
			}
			
			errorResponse = null;
			return result;
		}

		/// <summary>
		/// Decodes base64 text, optionally preceded by a data URL header, and writes the bytes to a
		/// temp file so callers have a path as well. The content is then validated.
		/// </summary>
		private static Firmware GetFirmwareFromBlob(string BlobStr, out CompanionRestController.RestResponse errorResponse)
		{
			string base64Only = @"data:application/octet-stream;base64,";
			Firmware result = new Firmware();

			Logger.Trace("Processing Blob");
			// The header is optional; without it the whole string is decoded.
			if (BlobStr.StartsWith(base64Only))
			{
				Logger.Trace("Removing header");
				BlobStr = BlobStr.Substring(base64Only.Length);
			}

			if (!StrUtils.Base64TryDecode(BlobStr, out result.Content))
			{
				Logger.Trace("The Blob is invalid");
				errorResponse = CompanionRestController.RestResponse.Error("Invalid base64 string");
				return null;
			}

			result.FileName = Path.GetTempFileName();
			result.IsTemporary = true;
			// The file is written before validation, so the invalid case below must call Release
			// to delete it.
			File.WriteAllBytes(result.FileName, result.Content);

			if (!DirectDevice.DFUI.ContentIsValid(result.Content))
			{
				Logger.Trace("The Blob is not a valid firmware");
				errorResponse = CompanionRestController.RestResponse.Error("Unsupported content");
				result.Release();
				return null;
			}

			errorResponse = null;
			return result;
		}

		/// <summary>
		/// Entry point. The result or error comes from the file or blob helper chosen by the JSON.
		/// </summary>
		public static Firmware GetFirmwareFromRequest(HttpListenerRequest request, out CompanionRestController.RestResponse errorResponse)
		{
			_FirmwareCommand firmwareCommand;

			try
			{
				firmwareCommand = JsonConvert.DeserializeObject<_FirmwareCommand>(RequestToString(request));
			}
			catch (Exception e)
			{
				Logger.Trace("Failed to deserialize JSON");
				Logger.Trace(e.Message);
				errorResponse = CompanionRestController.RestResponse.Error("Invalid data");
				return null;
			}

			// DeserializeObject returns null rather than throwing for an empty body or a JSON
			// null.
			if (firmwareCommand == null)
			{
				errorResponse = CompanionRestController.RestResponse.Error("Invalid data");
				return null;
			}

			// Empty strings count as absent, so a body with File empty and Blob set uses the blob.
			if (!string.IsNullOrEmpty(firmwareCommand.File) && !string.IsNullOrEmpty(firmwareCommand.Blob))
			{
				Logger.Trace("Both File and Blob specified in the received JSON");
				errorResponse = CompanionRestController.RestResponse.Error("Invalid arguments");
				return null;
			}

			if (!string.IsNullOrEmpty(firmwareCommand.File))
				return GetFirmwareFromFile(firmwareCommand.File, out errorResponse);

			if (!string.IsNullOrEmpty(firmwareCommand.Blob))
				return GetFirmwareFromBlob(firmwareCommand.Blob, out errorResponse);
			
			Logger.Trace("Neither File or Blob specified in the received JSON");
			errorResponse = CompanionRestController.RestResponse.Error("Invalid arguments");
			return null;
		}

		/// <summary>
		/// Gets the metadata bytes through DFUI.GetMetas and turns them into a string with
		/// StrUtils.ToStr. Null with an error means the content gave no metadata.
		/// </summary>
		public static string GetFirmwareInfo(byte[] Content, out CompanionRestController.RestResponse errorResponse)
		{
			byte[] Metas;
			if (!DirectDevice.DFUI.GetMetas(Content, out Metas))
			{
				errorResponse = CompanionRestController.RestResponse.Error("Unsupported file");
				return null;
			}

			errorResponse = null;
			return StrUtils.ToStr(Metas);
		}

	}
}
