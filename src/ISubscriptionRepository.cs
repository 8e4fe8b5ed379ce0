/*
 * Storage contract for FcmSubscription records, found by id, subscribed event or device token;
 * Update and RemoveById return a bool that callers read as found or not found.
 */
using System;
using System.Collections.Generic;

namespace Seer.MobileBridge.FirebaseCloudMessagingAdapter
{
    public interface ISubscriptionRepository
    {
        int Count { get; }
        void Add(FcmSubscription subscription);
        bool Update(FcmSubscription subscription);
        bool RemoveById(Guid id);
        FcmSubscription FindById(Guid id);
        IEnumerable<FcmSubscription> FindAllWithEvent(string evnt);
        IEnumerable<FcmSubscription> FindAllWithToken(string deviceToken);
    }
}
