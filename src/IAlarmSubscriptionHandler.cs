using System.Collections.Generic;

namespace Seer.MobileBridge.FirebaseCloudMessagingAdapter
{
    /// <summary>
    /// What the host calls on the handler that FcmSubscriptionHandlerFactory.Create returns.
    /// </summary>
    public interface IAlarmSubscriptionHandler
    {
        bool CanHandle(string serviceId);
        string Subscribe(string clientId, string user, string[] events, IDictionary<string, object> data);
        void UpdateSubscription(string subscriptionId, string user, string[] events, IDictionary<string, object> data);
        bool Unsubscribe(string subscriptionId);
        int Count { get; }
        void PublishAlarmAddedNotification(IAlarm alarm);
    }
}
