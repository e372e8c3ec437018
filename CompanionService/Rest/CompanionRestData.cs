/*
 * JSON reply types for the REST layer: firmware metadata fields, and config and exchange results
 * whose Result stays success unless a caller sets it.
 */
namespace CompanionService.Rest
{
	public class CompanionRestData
	{
		public class FirmwareInfo : Common.JsonableObject
		{
			public string Vendor;
			public string Product;
			public string Firmware;
			public string Version;
			public string Revision;
			public string BuildDateTime;
		}

		public class ConfigInfo : Common.JsonableObject
		{
			public string Result = "success";
			public string ConfigId;
		}

		public class ExchangeResponse : Common.JsonableObject
		{
			public string Result = "success";
			public string Response;
		}
	}
}
