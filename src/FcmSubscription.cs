/*
 * Holds one push subscription as an immutable record: an id, a device token, a username and the
 * event names it asked for. The short constructor draws a fresh Guid, and the full one takes a
 * given id, as when rows are read back from storage. Both reject a null token, username or event
 * array. Equality compares the event names as sets, so their order and any repeats do not matter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Seer.MobileBridge.FirebaseCloudMessagingAdapter
{
    public class FcmSubscription : IEquatable<FcmSubscription>
    {
        private readonly Guid _id;
        private readonly string _deviceToken;
        private readonly string _username;
        private readonly string[] _events;

        public FcmSubscription(string deviceToken, string username, string[] events)
            : this(Guid.NewGuid(), deviceToken, username, events)
        {}

        public FcmSubscription(Guid id, string deviceToken, string username, string[] events)
        {
            if (deviceToken == null)
                throw new ArgumentNullException("deviceToken");
            if (username == null)
                throw new ArgumentNullException("username");
            if (events == null)
                throw new ArgumentNullException("events");

            _id = id;
            _deviceToken = deviceToken;
            _username = username;
            _events = events;
        }

        /// <summary>
        /// Leaves every field at its default, so for such an instance DeviceToken, Username and
        /// Events are null and Id is Guid.Empty.
        /// </summary>
        protected FcmSubscription()
        {}

        public Guid Id => _id;
        public string DeviceToken => _deviceToken;
        public string Username => _username;
        public string[] Events => _events;

        #region Equality

        public override bool Equals(object obj)
        {
            return Equals(obj as FcmSubscription);
        }

        public bool Equals(FcmSubscription other)
        {
            if (other == null)
                return false;

            // Events are compared with the default string comparer, so case matters: {"Fire"} and
            // {"fire"} are unequal, while {"a","b"} equals {"b","a","a"}.
            return (Id.Equals(other.Id)
                    && DeviceToken.Equals(other.DeviceToken)
                    && Username.Equals(other.Username)
                    && new HashSet<string>(Events).SetEquals(other.Events));
        }

        public override int GetHashCode()
        {
            // Distinct runs before the XOR, so sets that Equals treats as equal hash alike:
            // {a,a,b} and {b,a} both give hash(a)^hash(b).
            return Id.GetHashCode() ^ DeviceToken.GetHashCode() ^ Username.GetHashCode() ^ Events.Distinct().Aggregate(0, (hash, e) => hash ^ e.GetHashCode());
        }

        public override string ToString()
        {
            return $"{Id}[{Username}@{DeviceToken}]";
        }

        #endregion
    }
}
