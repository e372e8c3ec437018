/*
 * Lets the service core call back into its host process for stop and reset, user notifications,
 * event broadcast and identity.
 */
namespace CompanionService
{
    public interface ICompanionServiceBase
    {
        void StopRequest();
        void ResetRequest();
        void NotifyUser(int timeout, string title, string text, string icon);
        void BroadcastEventMessage(string json_data);
        string GetMode();
        string GetUniqueId();
    }
}
