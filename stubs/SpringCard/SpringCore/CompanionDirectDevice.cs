// Stand-in for SpringCard.SpringCore.Direct.CompanionDirectDevice: a device reached through the REST API of the
// Companion service.
namespace SpringCard.SpringCore.Direct
{
	public partial class CompanionDirectDevice : DirectDevice
	{
		public static string UserApiUrl;
		public static string DetectedApiUrl;

		public CompanionDirectDevice(string deviceId) : base(deviceId)
		{
		}

		/* The URL given by the user wins over the one published by the running service */
		public static string ApiUrl()
		{
			if (!string.IsNullOrEmpty(UserApiUrl))
				return UserApiUrl;
			return DetectedApiUrl;
		}
	}
}
