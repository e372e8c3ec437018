/*
 * Exposes the companion service over HTTP as a JSON REST API. Each public method is bound by
 * RESTRoute attributes to verbs and a path pattern, takes an identifier from the URL segments, and
 * looks the target up in the shared Globals registries: service, devices, PC/SC readers and found
 * devices. Device routes follow one sequence: look up by id (410 Gone if absent), Direct.Open (498
 * if it fails), run one operation, then Release or Close before replying. Every reply goes through
 * the SendResponse overloads, which add CORS headers and a JSON content type. Lookup and network
 * setup share one global instance guarded by LookupSetupLock.
 */
using Grapevine;
using Grapevine.Server;
using System;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SpringCard.LibCs;

namespace CompanionService.Rest
{
	/// <summary>
	/// Grapevine resource class. Each route method below writes its own reply through the helpers
	/// in the support region.
	/// </summary>
	public sealed class CompanionRestController : RESTResource
	{
		#region Logger

		/// <summary>
		/// Per-instance logger. Its context string is the instance number, so log lines from
		/// separate controller objects can be told apart.
		/// </summary>
		SpringCard.LibCs.Logger logger;

		/// <summary>
		/// Shared count of constructed controllers. The first one gets tag 0, the next 1, and so
		/// on.
		/// </summary>
		private static int instance = 0;

		public CompanionRestController()
		{
			// Post-increment: the tag uses the current count, then the shared counter moves up by
			// one.
			logger = new SpringCard.LibCs.Logger(this, instance++.ToString());
		}

		#endregion

		#region Support routines

		private void AddCORS(HttpListenerContext context)
		{
			// Browser pages may call the service only from the suite's web application (the ServerUrl setting)
			if (Uri.TryCreate(CompanionService.Common.Globals.ServiceConfig.ServerUrl, UriKind.Absolute, out Uri webApp))
				context.Response.AddHeader("Access-Control-Allow-Origin", webApp.GetLeftPart(UriPartial.Authority));
			// Added whether or not ServerUrl parsed.
			context.Response.AddHeader("Access-Control-Allow-Headers", "Content-Type, Accept, X-Requested-With");
		}

		/// <summary>
		/// Common exit for every reply: CORS headers, then the JSON content type, then the payload
		/// text through Grapevine's SendTextResponse. Status code and description must be set
		/// before calling, as the error and RestResponse overloads do. Callers that set none reply
		/// with HttpListenerResponse's default of 200.
		/// </summary>
		private void SendResponse(HttpListenerContext context, string payload)
		{
			AddCORS(context);
			context.Response.AddHeader("Content-Type", "application/json");
			// All headers must be in place before this call, since the body follows them.
			SendTextResponse(context, payload);
		}

		/// <summary>
		/// Answers CORS preflight requests with 200, the allowed verbs and headers, and an empty
		/// body. It ends in SendResponse, so the Allow-Origin header from AddCORS is added as well.
		/// </summary>
		private void SendResponseOptions(HttpListenerContext context)
		{
			logger.debug("Send OPTIONS");

			context.Response.StatusCode = (int)HttpCode.OK;
			context.Response.StatusDescription = "OK";
			context.Response.AddHeader("Content-Type", "application/json");
			context.Response.AddHeader("Access-Control-Allow-Methods", "OPTIONS, GET, POST, PUT, DELETE");
			context.Response.AddHeader("Access-Control-Allow-Headers", "Origin, X-Requested-With, Content-Type, Accept, Authorization");
			SendResponse(context, "");
		}

		/// <summary>
		/// Sends a JsonableObject rendered by its ToString, with the default status.
		/// </summary>
		private void SendResponse(HttpListenerContext context, CompanionService.Common.JsonableObject payload)
		{
			SendResponse(context, payload.ToString());
		}

		/// <summary>
		/// Replies with body {"Result": "success"}, or with the given text in place of success. For
		/// example, the firmware route passes "success (already up to date)". The status is not set
		/// here, so it stays at the listener default.
		/// </summary>
		private void SendResponseSuccess(HttpListenerContext context, string successMsg = null)
		{
			if (successMsg == null)
				successMsg = "success";

			JObject j_result = new JObject(new JProperty("Result", successMsg));
			SendResponse(context, JsonConvert.SerializeObject(j_result, Formatting.Indented));
		}

		/// <summary>
		/// Sets an error status and a JSON body holding the message. Without a message, the status
		/// description is the enum name with underscores turned to spaces and the body says error:
		/// Device_Not_Ready gives 498 "Device Not Ready" with {"Result": "error"}. With a message,
		/// that message becomes the body Result and, with underscores replaced, also the status
		/// description.
		/// </summary>
		private void SendResponseError(HttpListenerContext context, HttpCode code, string errorMsg = null)
		{
			string statusDescription;
			if (errorMsg == null)
			{
				statusDescription = code.ToString().Replace('_', ' ');
				errorMsg = "error";
			}
			else
			{
				statusDescription = errorMsg.Replace('_', ' ');
			}

			// Logs the enum name and the final message text, which is error when none was given.
			logger.debug("Error response, code {0}, message {1}", code, errorMsg);

			JObject j_result = new JObject(new JProperty("Result", errorMsg));
			context.Response.StatusCode = (int)code;
			context.Response.StatusDescription = statusDescription;
			SendResponse(context, JsonConvert.SerializeObject(j_result, Formatting.Indented));
		}

		/// <summary>
		/// Maps a boolean outcome onto a reply. True sends the plain success body. False always
		/// uses 499 Device_Error, with errorMsg in the body and status line when one is given.
		/// </summary>
		private void SendResponseSuccessOrError(HttpListenerContext context, bool success, string errorMsg = null)
		{
			if (success)
				SendResponseSuccess(context);
			else
				SendResponseError(context, HttpCode.Device_Error, errorMsg);
		}

		/// <summary>
		/// Sends a RestResponse built by a helper such as the firmware or exchange routines. Its
		/// code sets the status and description, and its Content property supplies the JSON body.
		/// </summary>
		private void SendResponse(HttpListenerContext context, RestResponse response)
		{
			HttpCode code = response.Code;

			context.Response.StatusCode = (int)code;
			context.Response.StatusDescription = code.ToString().Replace('_', ' ');
			SendResponse(context, response.Content);
		}

		/// <summary>
		/// Uri.Segments keeps each segment's trailing slash, so /device/abc/config splits into "/",
		/// "device/", "abc/", "config". Removing the slashes turns "abc/" into the bare id abc.
		/// </summary>
		private string StripSlashes(string s)
		{
			return s.Replace("/", "");
		}

		#endregion

		#region Routes

		/// <summary>
		/// This route and the next two send the service's system, version and settings objects with
		/// the default status.
		/// </summary>
		[RESTRoute(Method = HttpMethod.GET, PathInfo = "/service/system")]
		public void GetServiceSystem(HttpListenerContext context)
		{
			logger.trace("GET /service/system");
			SendResponse(context, CompanionService.Common.Globals.Service.GetSystem());
		}

		[RESTRoute(Method = HttpMethod.GET, PathInfo = "/service/versions")]
		public void GetServiceVersions(HttpListenerContext context)
		{
			logger.trace("GET /service/versions");
			SendResponse(context, CompanionService.Common.Globals.Service.GetVersions());
		}

		[RESTRoute(Method = HttpMethod.GET, PathInfo = "/service/settings")]
		public void GetServiceSettings(HttpListenerContext context)
		{
			logger.trace("GET /service/settings");
			SendResponse(context, CompanionService.Common.Globals.Service.GetSettings());
		}

		/// <summary>
		/// Passes the raw request body to Service.Ui. Its boolean result becomes success, or a 499
		/// with no message.
		/// </summary>
		[RESTRoute(Method = HttpMethod.POST, PathInfo = "/service/ui")]
		[RESTRoute(Method = HttpMethod.PUT, PathInfo = "/service/ui")]
		public void PutServiceUi(HttpListenerContext context)
		{
			logger.trace("POST /service/ui");

			SendResponseSuccessOrError(context, CompanionService.Common.Globals.Service.Ui(CompanionRestCommands.RequestToString(context.Request)));
		}

		/// <summary>
		/// Same reply rules as the UI route, with the body passed to Service.Control.
		/// </summary>
		[RESTRoute(Method = HttpMethod.POST, PathInfo = "/service/control")]
		[RESTRoute(Method = HttpMethod.PUT, PathInfo = "/service/control")]
		public void PutServiceControl(HttpListenerContext context)
		{
			logger.trace("PUT /service/control");

			SendResponseSuccessOrError(context, CompanionService.Common.Globals.Service.Control(CompanionRestCommands.RequestToString(context.Request)));
		}

		/// <summary>
		/// The whole service object as rendered by its ToString, for GET or POST.
		/// </summary>
		[RESTRoute(Method = HttpMethod.GET, PathInfo = "/service")]
		[RESTRoute(Method = HttpMethod.POST, PathInfo = "/service")]
		public void GetService(HttpListenerContext context)
		{
			logger.trace("GET /service");
			SendResponse(context, CompanionService.Common.Globals.Service.ToString());
		}

		/// <summary>
		/// Reads a firmware package from the request and describes it without touching any device.
		/// The package is released as soon as GetFirmwareInfo has read it, before any reply is
		/// sent. A null from either step means the helper filled response with the error to send.
		/// </summary>
		[RESTRoute(Method = HttpMethod.POST, PathInfo = "/utilities/firmware-info")]
		[RESTRoute(Method = HttpMethod.PUT, PathInfo = "/utilities/firmware-info")]
		public void GetServiceFirmwareInfo(HttpListenerContext context)
		{
			logger.trace("POST /utilities/firmware-info");

			CompanionRestCommands.Firmware firmware = CompanionRestCommands.GetFirmwareFromRequest(context.Request, out RestResponse response);
			if (firmware == null)
			{
				SendResponse(context, response);
				return;
			}

			string firmwarePkg = CompanionRestCommands.GetFirmwareInfo(firmware.Content, out response);
			firmware.Release();

			if (firmwarePkg == null)
			{
				SendResponse(context, response);
				return;
			}
			SendResponse(context, firmwarePkg);
		}

		/// <summary>
		/// Lists every known device as rendered by the Devices collection's ToString.
		/// </summary>
		[RESTRoute(Method = HttpMethod.GET, PathInfo = "/devices")]
		[RESTRoute(Method = HttpMethod.POST, PathInfo = "/devices")]
		public void GetDevices(HttpListenerContext context)
		{
			logger.trace("GET /devices");
			SendResponse(context, CompanionService.Common.Globals.Devices.ToString());
		}

		/// <summary>
		/// The id is the last path segment, and the pattern allows only letters, digits, dash and
		/// underscore. An id unknown to Devices gets 410 Gone rather than 404.
		/// </summary>
		[RESTRoute(Method = HttpMethod.GET, PathInfo = "^/device/[-_0-9A-Za-z]+$")]
		[RESTRoute(Method = HttpMethod.POST, PathInfo = "^/device/[-_0-9A-Za-z]+$")]
		public void GetDevice(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 1]);
			logger.trace("GET /device/{0}", id);

			CompanionService.DeviceObjects.Device device = CompanionService.Common.Globals.Devices.Get(id);
			if (device == null)
			{
				SendResponseError(context, HttpCode.Gone);
				return;
			}

			SendResponse(context, device.ToString());
		}

		/// <summary>
		/// reader/start sits two segments past the id, hence index Length - 3. For
		/// /device/abc/reader/start the segments are "/", "device/", "abc/", "reader/", "start",
		/// and index 2 holds "abc/".
		/// </summary>
		[RESTRoute(Method = HttpMethod.POST, PathInfo = "^/device/[-_0-9A-Za-z]+/reader/start$")]
		[RESTRoute(Method = HttpMethod.PUT, PathInfo = "^/device/[-_0-9A-Za-z]+/reader/start$")]
		[RESTRoute(Method = HttpMethod.GET, PathInfo = "^/device/[-_0-9A-Za-z]+/reader/start$")]
		public void PostDeviceReaderStart(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 3]);
			logger.trace("POST /device/{0}/reader/start", id);

			CompanionService.DeviceObjects.Device device = CompanionService.Common.Globals.Devices.Get(id);
			if (device == null)
			{
				SendResponseError(context, HttpCode.Gone);
				return;
			}

			// Open must succeed before any Direct call. When it fails the handler answers 498 and
			// does not call Release.
			if (!device.Direct.Open())
			{
				SendResponseError(context, HttpCode.Device_Not_Ready);
				return;
			}
			bool result = device.Direct.Control.ReaderStart();
			// Release follows the operation whether it succeeded or not, and always before the
			// reply is sent.
			device.Direct.Release();

			SendResponseSuccessOrError(context, result);
		}

		/// <summary>
		/// Same sequence as reader/start, calling ReaderStop instead.
		/// </summary>
		[RESTRoute(Method = HttpMethod.POST, PathInfo = "^/device/[-_0-9A-Za-z]+/reader/stop$")]
		[RESTRoute(Method = HttpMethod.PUT, PathInfo = "^/device/[-_0-9A-Za-z]+/reader/stop$")]
		[RESTRoute(Method = HttpMethod.GET, PathInfo = "^/device/[-_0-9A-Za-z]+/reader/stop$")]
		public void PostDeviceReaderStop(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 3]);
			logger.trace("POST /device/{0}/reader/stop", id);

			CompanionService.DeviceObjects.Device device = CompanionService.Common.Globals.Devices.Get(id);
			if (device == null)
			{
				SendResponseError(context, HttpCode.Gone);
				return;
			}

			if (!device.Direct.Open())
			{
				SendResponseError(context, HttpCode.Device_Not_Ready);
				return;
			}
			bool result = device.Direct.Control.ReaderStop();
			device.Direct.Release();

			SendResponseSuccessOrError(context, result);
		}

		/// <summary>
		/// Reads the device-specific configuration. The error text is taken before Release, while
		/// the device is still open, and is used only when the read returned null.
		/// </summary>
		[RESTRoute(Method = HttpMethod.GET, PathInfo = "^/device/[-_0-9A-Za-z]+/config/specific$")]
		public void GetDeviceConfigSpecific(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 3]);
			logger.trace("GET /device/{0}/config/specific", id);

			CompanionService.DeviceObjects.Device device = CompanionService.Common.Globals.Devices.Get(id);
			if (device == null)
			{
				SendResponseError(context, HttpCode.Gone);
				return;
			}

			if (!device.Direct.Open())
			{
				SendResponseError(context, HttpCode.Device_Not_Ready);
				return;
			}

			string result = device.ReadDeviceSpecificConfig();
			string ertxt = device.GuessErrorMessage();
			device.Direct.Release();
			if (result == null)
			{
				SendResponseError(context, HttpCode.Device_Error, ertxt);
				return;
			}

			SendResponse(context, result);
		}

		/// <summary>
		/// Writes only the individual entries from the request body, as selected by
		/// WriteOnlyIndividuals. The ConfigInfo output is discarded and the reply is the plain
		/// success body.
		/// </summary>
		[RESTRoute(Method = HttpMethod.PUT, PathInfo = "^/device/[-_0-9A-Za-z]+/config/specific$")]
		[RESTRoute(Method = HttpMethod.POST, PathInfo = "^/device/[-_0-9A-Za-z]+/config/specific$")]
		public void PutDeviceConfigSpecific(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 3]);
			logger.trace("GET /device/{0}/config/specific", id);

			CompanionService.DeviceObjects.Device device = CompanionService.Common.Globals.Devices.Get(id);
			if (device == null)
			{
				SendResponseError(context, HttpCode.Gone);
				return;
			}

			if (!device.Direct.Open())
			{
				SendResponseError(context, HttpCode.Device_Not_Ready);
				return;
			}

			const CompanionService.DeviceObjects.Device.WriteConfigFlags flags = CompanionService.DeviceObjects.Device.WriteConfigFlags.WriteOnlyIndividuals;
			bool result = device.WriteConfig(CompanionRestCommands.RequestToString(context.Request), flags, out bool reopenNeeded, out _, out string ertxt);
			// Close rather than Release when WriteConfig sets reopenNeeded. Otherwise the handle
			// is released as after any other operation.
			if (reopenNeeded)
				device.Direct.Close();
			else
				device.Direct.Release();

			if (!result)
			{
				SendResponseError(context, HttpCode.Device_Error, ertxt);
				return;
			}

			SendResponseSuccess(context);
		}

		/// <summary>
		/// Parses the optional specific query parameter shared by the config write and erase
		/// routes. Absent, empty or "discard" leaves preserveFlag false, and "preserve" sets it.
		/// Any other value has already been answered with 400 by the time false is returned, so the
		/// caller must return without sending anything more. Example: ?specific=preserve returns
		/// true with preserveFlag true, while ?specific=keep returns false.
		/// </summary>
		private bool ProcessConfigSpecificFlag(HttpListenerContext context, out bool preserveFlag)
		{
			preserveFlag = false;

			if (!String.IsNullOrEmpty(context.Request.Url.Query))
			{
				// ParseQueryString accepts the leading question mark that Url.Query carries.
				var nvc = System.Web.HttpUtility.ParseQueryString(context.Request.Url.Query);
				var token_specific = nvc.Get("specific");

				if (!String.IsNullOrEmpty(token_specific))
				{
					logger.trace("\tspecific={0}", token_specific);

					// Matching is exact and case-sensitive, so "Preserve" falls to the default
					// branch.
					switch (token_specific)
					{
						case "discard":
							break;

						case "preserve":
							preserveFlag = true;
							break;

						default:
							SendResponseError(context, HttpCode.Bad_Request);
							return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Writes a full configuration from the request body, for both the config and registers
		/// paths, with the id one segment before the last. The query flag is checked before the
		/// device lookup, so a bad specific value gets 400 even for an unknown device.
		/// </summary>
		[RESTRoute(Method = HttpMethod.PUT, PathInfo = "^/device/[-_0-9A-Za-z]+/config$")]
		[RESTRoute(Method = HttpMethod.POST, PathInfo = "^/device/[-_0-9A-Za-z]+/config$")]
		[RESTRoute(Method = HttpMethod.PUT, PathInfo = "^/device/[-_0-9A-Za-z]+/registers$")]
		[RESTRoute(Method = HttpMethod.POST, PathInfo = "^/device/[-_0-9A-Za-z]+/registers$")]
		public void PutDeviceConfig(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
			logger.trace("PUT /device/{0}/config", id);

			if (!ProcessConfigSpecificFlag(context, out bool preserveFlag))
				return;

			CompanionService.DeviceObjects.Device device = CompanionService.Common.Globals.Devices.Get(id);
			if (device == null)
			{
				SendResponseError(context, HttpCode.Gone);
				return;
			}

			if (!device.Direct.Open())
			{
				SendResponseError(context, HttpCode.Device_Not_Ready);
				return;
			}

			// ComputeGuid is always requested here. PreserveIndividuals is added only for
			// ?specific=preserve.
			CompanionService.DeviceObjects.Device.WriteConfigFlags flags = CompanionService.DeviceObjects.Device.WriteConfigFlags.ComputeGuid;
			if (preserveFlag)
				flags |= CompanionService.DeviceObjects.Device.WriteConfigFlags.PreserveIndividuals;

			bool result = device.WriteConfig(CompanionRestCommands.RequestToString(context.Request), flags, out bool reopenNeeded, out CompanionRestData.ConfigInfo config, out string ertxt);
			if (reopenNeeded)
				device.Direct.Close();
			else
				device.Direct.Release();

			if (!result)
			{
				SendResponseError(context, HttpCode.Device_Error, ertxt);
				return;
			}
			// On success the reply is the ConfigInfo returned by WriteConfig, not a bare success
			// body.
			SendResponse(context, config.ToString());
		}

		/// <summary>
		/// Blanks the configuration with the same query flag, flags and handle rules as the write
		/// route. It returns the resulting ConfigInfo.
		/// </summary>
		[RESTRoute(Method = HttpMethod.DELETE, PathInfo = "^/device/[-_0-9A-Za-z]+/config$")]
		[RESTRoute(Method = HttpMethod.DELETE, PathInfo = "^/device/[-_0-9A-Za-z]+/registers$")]
		public void DeleteDeviceConfig(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
			logger.trace("DELETE /device/{0}/config", id);

			if (!ProcessConfigSpecificFlag(context, out bool preserveFlag))
				return;

			CompanionService.DeviceObjects.Device device = CompanionService.Common.Globals.Devices.Get(id);
			if (device == null)
			{
				SendResponseError(context, HttpCode.Gone);
				return;
			}

			if (!device.Direct.Open())
			{
				SendResponseError(context, HttpCode.Device_Not_Ready);
				return;
			}

			CompanionService.DeviceObjects.Device.WriteConfigFlags flags = CompanionService.DeviceObjects.Device.WriteConfigFlags.ComputeGuid;
			if (preserveFlag)
				flags |= CompanionService.DeviceObjects.Device.WriteConfigFlags.PreserveIndividuals;

			bool result = device.BlankConfig(flags, out bool reopenNeeded, out CompanionRestData.ConfigInfo config, out string ertxt);
			if (reopenNeeded)
				device.Direct.Close();
			else
				device.Direct.Release();
			if (!result)
			{
				SendResponseError(context, HttpCode.Device_Error, ertxt);
				return;
			}
			SendResponse(context, config.ToString());
		}

		/// <summary>
		/// Writes the request body through WriteAtecc. Success gives the plain success body;
		/// failure gives 499 with the guessed error text.
		/// </summary>
		[RESTRoute(Method = HttpMethod.PUT, PathInfo = "^/device/[-_0-9A-Za-z]+/atecc$")]
		public void PutDeviceAtecc(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
			logger.trace("PUT /device/{0}/atecc", id);

			CompanionService.DeviceObjects.Device device = CompanionService.Common.Globals.Devices.Get(id);
			if (device == null)
			{
				SendResponseError(context, HttpCode.Gone);
				return;
			}

			if (!device.Direct.Open())
			{
				SendResponseError(context, HttpCode.Device_Not_Ready);
				return;
			}

			bool result = device.WriteAtecc(CompanionRestCommands.RequestToString(context.Request));
			string ertxt = device.GuessErrorMessage();
			device.Direct.Release();

			if (result)
			{
				SendResponseSuccess(context);
				return;
			}
			else
			{
				SendResponseError(context, HttpCode.Device_Error, ertxt);
				return;
			}
		}

		/// <summary>
		/// Erases through BlankAtecc, with the same reply rules as the write route.
		/// </summary>
		[RESTRoute(Method = HttpMethod.DELETE, PathInfo = "^/device/[-_0-9A-Za-z]+/atecc$")]
		public void DeleteDeviceAtecc(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
			logger.trace("DELETE /device/{0}/atecc", id);

			CompanionService.DeviceObjects.Device device = CompanionService.Common.Globals.Devices.Get(id);
			if (device == null)
			{
				SendResponseError(context, HttpCode.Gone);
				return;
			}

			if (!device.Direct.Open())
			{
				SendResponseError(context, HttpCode.Device_Not_Ready);
				return;
			}

			bool result = device.BlankAtecc();
			string ertxt = device.GuessErrorMessage();
			device.Direct.Release();

			if (result)
			{
				SendResponseSuccess(context);
				return;
			}
			else
			{
				SendResponseError(context, HttpCode.Device_Error, ertxt);
				return;
			}
		}

		/// <summary>
		/// Sends the text from ReadAteccPublicKeys as is. A null result means failure and gives 499
		/// with the guessed error text.
		/// </summary>
		[RESTRoute(Method = HttpMethod.GET, PathInfo = "^/device/[-_0-9A-Za-z]+/atecc$")]
		public void GetDeviceAtecc(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
			logger.trace("GET /device/{0}/atecc", id);

			CompanionService.DeviceObjects.Device device = CompanionService.Common.Globals.Devices.Get(id);
			if (device == null)
			{
				SendResponseError(context, HttpCode.Gone);
				return;
			}

			if (!device.Direct.Open())
			{
				SendResponseError(context, HttpCode.Device_Not_Ready);
				return;
			}

			string result = device.ReadAteccPublicKeys();
			string ertxt = device.GuessErrorMessage();
			device.Direct.Release();

			if (result == null)
			{
				SendResponseError(context, HttpCode.Device_Error, ertxt);
				return;
			}
			SendResponse(context, result);
		}

		/// <summary>
		/// Same open, read, release sequence, here for ReadData.
		/// </summary>
		[RESTRoute(Method = HttpMethod.GET, PathInfo = "^/device/[-_0-9A-Za-z]+/data")]
		public void GetDeviceData(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
			logger.trace("GET /device/{0}/data", id);

			CompanionService.DeviceObjects.Device device = CompanionService.Common.Globals.Devices.Get(id);
			if (device == null)
			{
				SendResponseError(context, HttpCode.Gone);
				return;
			}

			if (!device.Direct.Open())
			{
				SendResponseError(context, HttpCode.Device_Not_Ready);
				return;
			}

			string result = device.ReadData();
			string ertxt = device.GuessErrorMessage();
			device.Direct.Release();

			if (result == null)
			{
				SendResponseError(context, HttpCode.Device_Error, ertxt);
				return;
			}
			SendResponse(context, result);
		}

		/// <summary>
		/// Same open, read, release sequence, here for ReadStatistics.
		/// </summary>
		[RESTRoute(Method = HttpMethod.GET, PathInfo = "^/device/[-_0-9A-Za-z]+/stats$")]
		public void GetDeviceStats(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
			logger.trace("GET /device/{0}/stats", id);

			CompanionService.DeviceObjects.Device device = CompanionService.Common.Globals.Devices.Get(id);
			if (device == null)
			{
				SendResponseError(context, HttpCode.Gone);
				return;
			}

			if (!device.Direct.Open())
			{
				SendResponseError(context, HttpCode.Device_Not_Ready);
				return;
			}

			string result = device.ReadStatistics();
			string ertxt = device.GuessErrorMessage();
			device.Direct.Release();

			if (result == null)
			{
				SendResponseError(context, HttpCode.Device_Error, ertxt);
				return;
			}
			SendResponse(context, result);
		}

		/// <summary>
		/// Sends the request body to WriteUi. Unlike the service UI route, the device's error text
		/// is passed through on failure.
		/// </summary>
		[RESTRoute(Method = HttpMethod.POST, PathInfo = "^/device/[-_0-9A-Za-z]+/ui$")]
		[RESTRoute(Method = HttpMethod.PUT, PathInfo = "^/device/[-_0-9A-Za-z]+/ui$")]
		public void PutDeviceUi(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
			logger.trace("POST /device/{0}/ui", id);

			CompanionService.DeviceObjects.Device device = CompanionService.Common.Globals.Devices.Get(id);
			if (device == null)
			{
				SendResponseError(context, HttpCode.Gone);
				return;
			}

			if (!device.Direct.Open())
			{
				SendResponseError(context, HttpCode.Device_Not_Ready);
				return;
			}

			bool result = device.WriteUi(CompanionRestCommands.RequestToString(context.Request));
			string ertxt = device.GuessErrorMessage();
			device.Direct.Release();

			SendResponseSuccessOrError(context, result, ertxt);
		}

		/// <summary>
		/// RestoreUi takes no body. Reply rules are the same as for the UI write.
		/// </summary>
		[RESTRoute(Method = HttpMethod.DELETE, PathInfo = "^/device/[-_0-9A-Za-z]+/ui$")]
		public void DeleteDeviceUi(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
			logger.trace("DELETE /device/{0}/ui", id);

			CompanionService.DeviceObjects.Device device = CompanionService.Common.Globals.Devices.Get(id);
			if (device == null)
			{
				SendResponseError(context, HttpCode.Gone);
				return;
			}

			if (!device.Direct.Open())
			{
				SendResponseError(context, HttpCode.Device_Not_Ready);
				return;
			}

			bool result = device.RestoreUi();
			string ertxt = device.GuessErrorMessage();
			device.Direct.Release();

			SendResponseSuccessOrError(context, result, ertxt);
		}

		/// <summary>
		/// Winks the device through its Direct control channel. GET is accepted as well as POST and
		/// PUT.
		/// </summary>
		[RESTRoute(Method = HttpMethod.POST, PathInfo = "^/device/[-_0-9A-Za-z]+/wink$")]
		[RESTRoute(Method = HttpMethod.PUT, PathInfo = "^/device/[-_0-9A-Za-z]+/wink$")]
		[RESTRoute(Method = HttpMethod.GET, PathInfo = "^/device/[-_0-9A-Za-z]+/wink$")]
		public void PostDeviceWink(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
			logger.trace("POST /device/{0}/wink", id);

			CompanionService.DeviceObjects.Device device = CompanionService.Common.Globals.Devices.Get(id);
			if (device == null)
			{
				SendResponseError(context, HttpCode.Gone);
				return;
			}

			if (!device.Direct.Open())
			{
				SendResponseError(context, HttpCode.Device_Not_Ready);
				return;
			}
			bool result = device.Direct.Control.Wink();
			string ertxt = device.GuessErrorMessage();
			device.Direct.Release();

			SendResponseSuccessOrError(context, result, ertxt);
		}

		/// <summary>
		/// Resets the device, then calls Close rather than Release on the Direct handle. A failure
		/// reply carries no device error text.
		/// </summary>
		[RESTRoute(Method = HttpMethod.POST, PathInfo = "^/device/[-_0-9A-Za-z]+/reset$")]
		[RESTRoute(Method = HttpMethod.PUT, PathInfo = "^/device/[-_0-9A-Za-z]+/reset$")]
		[RESTRoute(Method = HttpMethod.GET, PathInfo = "^/device/[-_0-9A-Za-z]+/reset$")]
		public void PostDeviceReset(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
			logger.trace("POST /device/{0}/reset", id);

			CompanionService.DeviceObjects.Device device = CompanionService.Common.Globals.Devices.Get(id);
			if (device == null)
			{
				SendResponseError(context, HttpCode.Gone);
				return;
			}

			if (!device.Direct.Open())
			{
				SendResponseError(context, HttpCode.Device_Not_Ready);
				return;
			}
			bool result = device.Direct.Control.Reset();
			device.Direct.Close();

			SendResponseSuccessOrError(context, result);
		}

		/// <summary>
		/// ResetInDFU goes through the Dfu channel. As with reset, the handle is closed afterwards.
		/// </summary>
		[RESTRoute(Method = HttpMethod.POST, PathInfo = "^/device/[-_0-9A-Za-z]+/reset-bootloader$")]
		[RESTRoute(Method = HttpMethod.PUT, PathInfo = "^/device/[-_0-9A-Za-z]+/reset-bootloader$")]
		[RESTRoute(Method = HttpMethod.GET, PathInfo = "^/device/[-_0-9A-Za-z]+/reset-bootloader$")]
		public void PostDeviceResetDfu(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
			logger.trace("POST /device/{0}/reset-bootloader", id);

			CompanionService.DeviceObjects.Device device = CompanionService.Common.Globals.Devices.Get(id);
			if (device == null)
			{
				SendResponseError(context, HttpCode.Gone);
				return;
			}

			if (!device.Direct.Open())
			{
				SendResponseError(context, HttpCode.Device_Not_Ready);
				return;
			}
			bool result = device.Direct.Dfu.ResetInDFU();
			device.Direct.Close();

			SendResponseSuccessOrError(context, result);
		}

		/// <summary>
		/// Reads bootloader information from the opened device. A null result gives 499 with the
		/// guessed error text.
		/// </summary>
		[RESTRoute(Method = HttpMethod.POST, PathInfo = "^/device/[-_0-9A-Za-z]+/bootloader-info$")]
		[RESTRoute(Method = HttpMethod.PUT, PathInfo = "^/device/[-_0-9A-Za-z]+/bootloader-info$")]
		[RESTRoute(Method = HttpMethod.GET, PathInfo = "^/device/[-_0-9A-Za-z]+/bootloader-info$")]
		public void GetDeviceBootloaderInfo(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
			logger.trace("GET /device/{0}/bootloader-info", id);

			CompanionService.DeviceObjects.Device device = CompanionService.Common.Globals.Devices.Get(id);
			if (device == null)
			{
				SendResponseError(context, HttpCode.Gone);
				return;
			}

			if (!device.Direct.Open())
			{
				SendResponseError(context, HttpCode.Device_Not_Ready);
				return;
			}

			string result = device.ReadBootloaderInfo();
			string ertxt = device.GuessErrorMessage();
			device.Direct.Release();

			if (result == null)
			{
				SendResponseError(context, HttpCode.Device_Error, ertxt);
				return;
			}
			SendResponse(context, result);
		}

		/// <summary>
		/// Reads the firmware information of the device itself, unlike the utilities route, which
		/// inspects an uploaded package.
		/// </summary>
		[RESTRoute(Method = HttpMethod.POST, PathInfo = "^/device/[-_0-9A-Za-z]+/firmware-info$")]
		[RESTRoute(Method = HttpMethod.PUT, PathInfo = "^/device/[-_0-9A-Za-z]+/firmware-info$")]
		[RESTRoute(Method = HttpMethod.GET, PathInfo = "^/device/[-_0-9A-Za-z]+/firmware-info$")]
		public void GetDeviceFirmwareInfo(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
			logger.trace("GET /device/{0}/firmware-info", id);

			CompanionService.DeviceObjects.Device device = CompanionService.Common.Globals.Devices.Get(id);
			if (device == null)
			{
				SendResponseError(context, HttpCode.Gone);
				return;
			}

			if (!device.Direct.Open())
			{
				SendResponseError(context, HttpCode.Device_Not_Ready);
				return;
			}

			string result = device.ReadFirmwareInfo();
			string ertxt = device.GuessErrorMessage();
			device.Direct.Release();

			if (result == null)
			{
				SendResponseError(context, HttpCode.Device_Error, ertxt);
				return;
			}
			SendResponse(context, result);
		}

		/// <summary>
		/// Loads a firmware package from the request into the device. The device is looked up
		/// first, then the package is fetched before the device is opened, so a bad package never
		/// opens the device. Once the package is obtained, every path releases it: before the 498
		/// reply if Open fails, otherwise right after LoadFirmware together with the device handle.
		/// </summary>
		[RESTRoute(Method = HttpMethod.POST, PathInfo = "^/device/[-_0-9A-Za-z]+/load-firmware$")]
		[RESTRoute(Method = HttpMethod.PUT, PathInfo = "^/device/[-_0-9A-Za-z]+/load-firmware$")]
		public void PostDeviceLoadFirmware(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
			logger.trace("POST /device/{0}/load-firmware", id);

			CompanionService.DeviceObjects.Device device = CompanionService.Common.Globals.Devices.Get(id);
			if (device == null)
			{
				SendResponseError(context, HttpCode.Gone);
				return;
			}

			logger.debug("Retrieving firmware...");

			RestResponse response;
			CompanionRestCommands.Firmware firmware = CompanionRestCommands.GetFirmwareFromRequest(context.Request, out response);
			if (firmware == null)
			{
				SendResponse(context, response);
				return;
			}

			if (!device.Direct.Open())
			{
				firmware.Release();
				SendResponseError(context, HttpCode.Device_Not_Ready);
				return;
			}

			logger.debug("Loading firmware...");
			// upToDate lets a successful call report that nothing needed loading. On failure,
			// response holds the status and message to send.
			bool result = device.LoadFirmware(firmware.Content, out bool upToDate, out response);
			device.Direct.Release();
			firmware.Release();

			if (result)
			{
				if (upToDate)
				{
					logger.debug("Load firmware skipped (already up to date)");
					SendResponseSuccess(context, "success (already up to date)");
				}
				else
				{
					logger.debug("Load firmware OK");
					SendResponseSuccess(context);
				}
				return;
			}

			logger.debug("Load firmware failed");
			SendResponse(context, response);
		}

		/// <summary>
		/// Passes the request body to Exchange and returns its string unchanged. When Exchange
		/// returns null, the RestResponse it filled carries the error status and JSON body.
		/// </summary>
		[RESTRoute(Method = HttpMethod.POST, PathInfo = "^/device/[-_0-9A-Za-z]+/exchange$")]
		[RESTRoute(Method = HttpMethod.PUT, PathInfo = "^/device/[-_0-9A-Za-z]+/exchange$")]
		public void PostDeviceExchange(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
			logger.trace("POST /device/{0}/exchange", id);

			CompanionService.DeviceObjects.Device device = CompanionService.Common.Globals.Devices.Get(id);
			if (device == null)
			{
				SendResponseError(context, HttpCode.Gone);
				return;
			}

			if (!device.Direct.Open())
			{
				SendResponseError(context, HttpCode.Device_Not_Ready);
				return;
			}

			RestResponse response;
			string result = device.Exchange(CompanionRestCommands.RequestToString(context.Request), out response);
			device.Direct.Release();

			if (result == null)
			{
				SendResponse(context, response);
				return;
			}
			SendResponse(context, result);
		}

		/// <summary>
		/// Starts a lookup. The running check and the store of the new instance happen under
		/// LookupSetupLock, so two concurrent begin requests cannot both start one. Any running
		/// instance blocks the start, including a network setup.
		/// </summary>
		[RESTRoute(Method = HttpMethod.POST, PathInfo = @"/lookup/begin")]
		public void PostLookupBegin(HttpListenerContext context)
		{
			logger.trace("POST /lookup/begin");

			lock (CompanionService.Common.Globals.LookupSetupLock)
			{
				if (CompanionService.Common.Globals.LookupSetupInstance != null && CompanionService.Common.Globals.LookupSetupInstance.Running)
				{
					SendResponseError(context, HttpCode.Unprocessable_Entity, SpringCard.LibCs.T._("Already Running"));
					return;
				}

				// An instance that is no longer Running is replaced here. A null from Begin means
				// failure with errorMsg and leaves the slot null.
				CompanionService.Common.Globals.LookupSetupInstance = CompanionService.LookupSetup.LookupCore.Begin(CompanionRestCommands.RequestToString(context.Request), out string errorMsg);
				if (CompanionService.Common.Globals.LookupSetupInstance == null)
				{
					SendResponseError(context, HttpCode.Unprocessable_Entity, errorMsg);
					return;
				}

				SendResponseSuccess(context);
			}
		}

		/// <summary>
		/// Ends the current lookup and sends its result. A missing instance, or one that is not a
		/// LookupCore, gets 422 Not Active.
		/// </summary>
		[RESTRoute(Method = HttpMethod.POST, PathInfo = @"/lookup/end")]
		public void PostLookupEnd(HttpListenerContext context)
		{
			logger.trace("POST /lookup/end");

			lock (CompanionService.Common.Globals.LookupSetupLock)
			{
				if (CompanionService.Common.Globals.LookupSetupInstance == null || (!(CompanionService.Common.Globals.LookupSetupInstance is CompanionService.LookupSetup.LookupCore)))
				{
					SendResponseError(context, HttpCode.Unprocessable_Entity, SpringCard.LibCs.T._("Not Active"));
					return;
				}

				string result = (CompanionService.Common.Globals.LookupSetupInstance as CompanionService.LookupSetup.LookupCore).End(CompanionRestCommands.RequestToString(context.Request), out string errorMsg);
				if (result == null)
				{
					SendResponseError(context, HttpCode.Unprocessable_Entity, errorMsg);
					return;
				}
				// The shared slot is cleared only after End returns a result. On failure the
				// instance stays in place, so end can be called again.
				CompanionService.Common.Globals.LookupSetupInstance = null;

				SendResponse(context, result);
			}
		}

		/// <summary>
		/// Starts a network setup on a device found by a lookup, with the id one segment before
		/// network. The found device is fetched outside the lock. FoundDevices may be null, which
		/// is answered like an unknown id with 410 Gone.
		/// </summary>
		[RESTRoute(Method = HttpMethod.PUT, PathInfo = "^/setup/[-_0-9A-Za-z]+/network")]
		[RESTRoute(Method = HttpMethod.POST, PathInfo = "^/setup/[-_0-9A-Za-z]+/network")]
		public void PutNetworkSetup(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
			logger.trace("PUT /setup/{0}/network", id);

			CompanionService.LookupSetup.FoundDevice foundDevice = null;
			if (CompanionService.Common.Globals.FoundDevices != null)
				foundDevice = CompanionService.Common.Globals.FoundDevices.Get(id);
			if (foundDevice == null)
			{
				SendResponseError(context, HttpCode.Gone);
				return;
			}

			lock (CompanionService.Common.Globals.LookupSetupLock)
			{
				// A running instance of any kind blocks the setup, and the 422 message names which
				// kind is running.
				if (CompanionService.Common.Globals.LookupSetupInstance != null && CompanionService.Common.Globals.LookupSetupInstance.Running)
				{
					if (CompanionService.Common.Globals.LookupSetupInstance is CompanionService.LookupSetup.LookupCore)
						SendResponseError(context, HttpCode.Unprocessable_Entity, SpringCard.LibCs.T._("Lookup is Running"));
					else if (CompanionService.Common.Globals.LookupSetupInstance is CompanionService.LookupSetup.SetupCore)
						SendResponseError(context, HttpCode.Unprocessable_Entity, SpringCard.LibCs.T._("Setup is Running"));
					else
						SendResponseError(context, HttpCode.Unprocessable_Entity, SpringCard.LibCs.T._("Lookup or Setup is Running"));
					return;
				}

				// On success the SetupNetwork instance takes the shared slot, so later begin or
				// setup requests are refused while it runs.
				CompanionService.Common.Globals.LookupSetupInstance = CompanionService.LookupSetup.SetupNetwork.Execute(foundDevice, CompanionRestCommands.RequestToString(context.Request), out string errorMsg);
				if (CompanionService.Common.Globals.LookupSetupInstance == null)
				{
					SendResponseError(context, HttpCode.Unprocessable_Entity, errorMsg);
					return;
				}

				SendResponseSuccess(context);
			}
		}

		/// <summary>
		/// A new PcscStatus is built on each call and serialized by Json.NET with the default
		/// status.
		/// </summary>
		[RESTRoute(Method = HttpMethod.GET, PathInfo = "/pcsc/status")]
		public void GetPcscStatus(HttpListenerContext context)
		{
			logger.trace("GET /pcsc/status");

			var status = new CompanionService.Pcsc.PcscStatus();
			SendResponse(context, JsonConvert.SerializeObject(status, Formatting.Indented));
		}

		[RESTRoute(Method = HttpMethod.GET, PathInfo = "/pcsc/readers")]
		public void GetPcscReaders(HttpListenerContext context)
		{
			logger.trace("GET /pcsc/readers");

			// The text from ProcessReaders is sent as is.
			SendResponse(context, CompanionService.Pcsc.PcscCommon.ProcessReaders());
		}

		/// <summary>
		/// PC/SC readers unknown to PcscReaders get 404 Not_Found, unlike devices, which get 410.
		/// The request body is passed to ProcessReader as its option string.
		/// </summary>
		[RESTRoute(Method = HttpMethod.GET, PathInfo = "/pcsc/reader/[-_0-9A-Za-z]+$")]
		public void GetPcscReader(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 1]);
			logger.trace("GET /pcsc/reader/{0}", id);

			CompanionService.Pcsc.PcscReader reader = CompanionService.Common.Globals.PcscReaders.Get(id);
			if (reader == null)
			{
				SendResponseError(context, HttpCode.Not_Found);
				return;
			}

			string option = CompanionRestCommands.RequestToString(context.Request);
			CompanionService.Common.JsonableObject result = CompanionService.Pcsc.PcscCommon.ProcessReader(reader, option);
			SendResponse(context, result);
		}

		/// <summary>
		/// Winks a PC/SC reader through the device it belongs to. The reader must exist and name a
		/// parent device, and that device must be in Devices; each of these failures gives 404.
		/// </summary>
		[RESTRoute(Method = HttpMethod.POST, PathInfo = "^/pcsc/reader/[-_0-9A-Za-z]+/wink$")]
		[RESTRoute(Method = HttpMethod.PUT, PathInfo = "^/pcsc/reader/[-_0-9A-Za-z]+/wink$")]
		[RESTRoute(Method = HttpMethod.GET, PathInfo = "^/pcsc/reader/[-_0-9A-Za-z]+/wink$")]
		public void PutPcscReaderWink(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
			logger.trace("PUT /pcsc/reader/{0}/wink", id);

			CompanionService.Pcsc.PcscReader reader = CompanionService.Common.Globals.PcscReaders.Get(id);
			if (reader == null)
			{
				SendResponseError(context, HttpCode.Not_Found);
				return;
			}
			else if (String.IsNullOrEmpty(reader.ParentDeviceId))
			{
				logger.debug("The PC/SC reader does not have a parent device");
				SendResponseError(context, HttpCode.Not_Found);
				return;
			}

			logger.debug("Wink the PC/SC reader...");

			CompanionService.DeviceObjects.Device device = CompanionService.Common.Globals.Devices.Get(reader.ParentDeviceId);
			if (device == null)
			{
				SendResponseError(context, HttpCode.Not_Found);
				return;
			}

			// Short-circuit: if Open fails, Wink is not called and result is false. Release is
			// called in both cases, and a false result gives 499 with no message.
			bool result = device.Direct.Open() && device.Direct.Control.Wink();
			device.Direct.Release();
			SendResponseSuccessOrError(context, result);
		}

		/// <summary>
		/// Connects to the card in the reader. Whatever the outcome, the returned object is
		/// serialized by Json.NET and sent with the default status.
		/// </summary>
		[RESTRoute(Method = HttpMethod.POST, PathInfo = "^/pcsc/reader/[-_0-9A-Za-z]+/connect$")]
		public void PostReaderConnect(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
			logger.trace("POST /pcsc/reader/{0}/connect", id);

			CompanionService.Pcsc.PcscReader reader = CompanionService.Common.Globals.PcscReaders.Get(id);
			if (reader == null)
			{
				SendResponseError(context, HttpCode.Not_Found);
				return;
			}

			logger.debug("Connect to card in PC/SC reader...");

			var result = CompanionService.Pcsc.PcscCommon.ProcessConnect(reader);
			SendResponse(context, JsonConvert.SerializeObject(result, Formatting.Indented));
		}

		[RESTRoute(Method = HttpMethod.POST, PathInfo = "^/pcsc/reader/[-_0-9A-Za-z]+/disconnect$")]
		public void PostReaderDisconnect(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
			logger.trace("POST /pcsc/reader/{0}/disconnect", id);

			CompanionService.Pcsc.PcscReader reader = CompanionService.Common.Globals.PcscReaders.Get(id);
			if (reader == null)
			{
				SendResponseError(context, HttpCode.Not_Found);
				return;
			}

			logger.debug("Disconnect from card in PC/SC reader...");

			// The body is the option string for ProcessDisconnect, and the result is sent like the
			// connect result.
			string option = CompanionRestCommands.RequestToString(context.Request);
			var result = CompanionService.Pcsc.PcscCommon.ProcessDisconnect(reader, option);
			SendResponse(context, JsonConvert.SerializeObject(result, Formatting.Indented));
		}

		[RESTRoute(Method = HttpMethod.POST, PathInfo = "^/pcsc/reader/[-_0-9A-Za-z]+/reset$")]
		public void PostReaderReset(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
			logger.trace("POST /pcsc/reader/{0}/reset", id);

			CompanionService.Pcsc.PcscReader reader = CompanionService.Common.Globals.PcscReaders.Get(id);
			if (reader == null)
			{
				SendResponseError(context, HttpCode.Not_Found);
				return;
			}

			logger.debug("Resetting the card in PC/SC reader...");

			// The body is the option string for ProcessReset, and the result is serialized the
			// same way.
			string option = CompanionRestCommands.RequestToString(context.Request);
			var result = CompanionService.Pcsc.PcscCommon.ProcessReset(reader, option);
			SendResponse(context, JsonConvert.SerializeObject(result, Formatting.Indented));
		}

		[RESTRoute(Method = HttpMethod.POST, PathInfo = "^/pcsc/reader/[-_0-9A-Za-z]+/transmit$")]
		public void PostReaderTransmit(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
			logger.trace("POST /pcsc/reader/{0}/transmit", id);

			CompanionService.Pcsc.PcscReader reader = CompanionService.Common.Globals.PcscReaders.Get(id);
			if (reader == null)
			{
				SendResponseError(context, HttpCode.Not_Found);
				return;
			}

			logger.debug("Exchange with card in PC/SC reader...");

			// The body is the command passed to ProcessTransmit. Both command and result are
			// logged at debug level before the reply.
			string option = CompanionRestCommands.RequestToString(context.Request);
			logger.debug("Command: {0}", option);

			var result = CompanionService.Pcsc.PcscCommon.ProcessTransmit(reader, option);
			logger.debug("Response: {0}", result.ToString());

			SendResponse(context, JsonConvert.SerializeObject(result, Formatting.Indented));
		}

		[RESTRoute(Method = HttpMethod.POST, PathInfo = "^/pcsc/reader/[-_0-9A-Za-z]+/control$")]
		public void PostReaderControl(HttpListenerContext context)
		{
			string id = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
			logger.trace("POST /pcsc/reader/{0}/control", id);

			CompanionService.Pcsc.PcscReader reader = CompanionService.Common.Globals.PcscReaders.Get(id);
			if (reader == null)
			{
				SendResponseError(context, HttpCode.Not_Found);
				return;
			}

			// The body is passed to ProcessControl, and its result is sent as serialized JSON with
			// the default status.
			string option = CompanionRestCommands.RequestToString(context.Request);
			var result = CompanionService.Pcsc.PcscCommon.ProcessControl(reader, option);
			SendResponse(context, JsonConvert.SerializeObject(result, Formatting.Indented));
		}

		/// <summary>
		/// Answers OPTIONS on any path, so every route above gets a preflight reply.
		/// </summary>
		[RESTRoute(Method = HttpMethod.OPTIONS)]
		public void DefaultOptions(HttpListenerContext context)
		{
			logger.trace("OPTIONS for {0}", context.Request.RawUrl);
			SendResponseOptions(context);
		}

		/// <summary>
		/// Fallback for requests that no other route handled. It always replies 404 Not_Found with
		/// body error.
		/// </summary>
		[RESTRoute]
		[RESTRoute(Method = HttpMethod.GET)]
		[RESTRoute(Method = HttpMethod.POST)]
		[RESTRoute(Method = HttpMethod.PUT)]
		[RESTRoute(Method = HttpMethod.DELETE)]
		public void Default(HttpListenerContext context)
		{
			logger.trace("Unknown route: {0}", context.Request.RawUrl);
			SendResponseError(context, HttpCode.Not_Found);
		}

		#endregion

		#region Rest responses

		/// <summary>
		/// Outcome object filled in by helpers such as the firmware and exchange routines.
		/// SendResponse(context, RestResponse) turns it into a status line and a body.
		/// </summary>
		public class RestResponse : CompanionService.Common.JsonableObject
		{
			public HttpCode Code
			{
				get
				{
					return code;
				}
			}

			/// <summary>
			/// Rebuilt on each read. OK gives {"Result": "success"} and drops any message. Any
			/// other code gives Result error, plus a Message property when message is non-empty, so
			/// Error(HttpCode.Gone, "x") yields Result error and Message x.
			/// </summary>
			public string Content
			{
				get
				{
					JObject j_result;
					if (code == HttpCode.OK)
					{
						j_result = new JObject(new JProperty("Result", "success"));
					}
					else if (String.IsNullOrEmpty(message))
					{
						j_result = new JObject(new JProperty("Result", "error"));
					}
					else
					{
						j_result = new JObject
						{
							new JProperty("Result", "error"),
							new JProperty("Message", message)
						};
					}
					return JsonConvert.SerializeObject(j_result, Formatting.Indented);
				}
			}

			/// <summary>
			/// OK response. message stays null, which Content ignores for OK anyway.
			/// </summary>
			public static RestResponse Success()
			{
				return new RestResponse
				{
					code = HttpCode.OK
				};
			}

			/// <summary>
			/// Logs the numeric code and message, for example "Error response: 422/Invalid data",
			/// then builds the response.
			/// </summary>
			public static RestResponse Error(HttpCode code, string message)
			{
				SpringCard.LibCs.Logger.Trace("Error response: {0}/{1}", (int)code, message);
				return new RestResponse
				{
					code = code,
					message = message
				};
			}

			/// <summary>
			/// Shorthand for 422 Unprocessable_Entity. Without an argument the message is Invalid
			/// data.
			/// </summary>
			public static RestResponse Error(string message = "Invalid data")
			{
				return Error(HttpCode.Unprocessable_Entity, message);
			}

			/// <summary>
			/// Written by the factory methods above and read through Code and Content.
			/// </summary>
			private HttpCode code;

			private string message;
		}

		#endregion

		#region Error codes

		/// <summary>
		/// Status codes sent on the wire. Besides standard HTTP codes, this controller uses 498 for
		/// a device that cannot be opened and 499 for a failed device operation. Member names
		/// double as status descriptions once underscores become spaces, so renaming a member
		/// changes the text clients see.
		/// </summary>
		public enum HttpCode : int
		{
			OK = 200,
			Bad_Request = 400,
			Unauthorized = 401,
			Forbidden = 403,
			Not_Found = 404,
			Method_Not_Allowed = 405,
			Not_Acceptable = 406,
			Conflict = 409,
			Gone = 410,
			Unprocessable_Entity = 422,
			Device_Not_Ready = 498,
			Device_Error = 499,
			Internal_Server_Error = 500,
			Service_Unavailable = 503,
		}

		#endregion
	}
}
