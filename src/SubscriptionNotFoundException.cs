using System;

namespace Seer.MobileBridge.FirebaseCloudMessagingAdapter
{
    public class SubscriptionNotFoundException : Exception
    {
        public SubscriptionNotFoundException(string subscriptionId)
            : base($"Subscription {subscriptionId} not found")
        {}
    }
}
