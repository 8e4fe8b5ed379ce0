using System;

namespace Seer.MobileBridge.FirebaseCloudMessagingAdapter
{
    /// <summary>
    /// An alarm raised by the host. The host implements it; Camera and PolicyId are only handed
    /// on to its IAlarmClaimResolver.
    /// </summary>
    public interface IAlarm
    {
        string Id { get; }
        string Name { get; }
        DateTime Timestamp { get; }
        int Camera { get; }
        int PolicyId { get; }
    }
}
