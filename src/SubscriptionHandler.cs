/*
 * Manages device subscriptions for one service id and sends alarm notifications to the subscribed
 * devices, keeping all state in the injected repository. Subscribe treats the client id as a
 * device token and replaces every earlier subscription with that token, so each token ends up with
 * one record. UpdateSubscription rebuilds a record and keeps its id and token.
 * PublishAlarmAddedNotification picks subscriptions to the alarm event whose user passes both
 * claim checks, then hands their distinct tokens to the publisher. ExpireDeviceToken removes every
 * subscription for a token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;

namespace Seer.MobileBridge.FirebaseCloudMessagingAdapter
{
	public class SubscriptionHandler : IAlarmSubscriptionHandler
	{
	    /// <summary>
	    /// Binds the handler to the service id "FCM", so CanHandle also accepts "fcm" or "Fcm".
	    /// </summary>
	    public SubscriptionHandler(IAlarmNotificationPublisher alarmPublisher, ISubscriptionRepository subscriptionRepository, IAlarmClaimResolver alarmClaimResolver) 
            : this(alarmPublisher, subscriptionRepository, alarmClaimResolver, "FCM")
	    {
	    }

        public SubscriptionHandler(IAlarmNotificationPublisher alarmPublisher, ISubscriptionRepository subscriptionRepository, IAlarmClaimResolver alarmClaimResolver, string serviceId)
        {
            if(alarmPublisher == null) throw new ArgumentNullException("alarmPublisher");
            if (subscriptionRepository == null) throw new ArgumentNullException("subscriptionRepository");
            if (alarmClaimResolver == null) throw new ArgumentNullException("alarmClaimResolver");
            // An empty service id is rejected with the same ArgumentNullException as a null one.
            if (string.IsNullOrEmpty(serviceId)) throw new ArgumentNullException("serviceId");

            _alarmPublisher = alarmPublisher;
            _subscriptionRepo = subscriptionRepository;
            _claimResolver = alarmClaimResolver;
            _serviceId = serviceId;
        }

        public bool CanHandle(string serviceId)
        {
            return string.Equals(_serviceId, serviceId, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Returns the new subscription's Guid as a string, which the caller later passes to
        /// UpdateSubscription or Unsubscribe.
        /// </summary>
        public string Subscribe(string clientId, string user, string[] events, IDictionary<string, object> data)
        {
            VerifySubscribeArguments(clientId, user, events, data);

            // If a token already has two subscriptions, both are removed and a single new one is
            // added.
            foreach (var previousSubscription in _subscriptionRepo.FindAllWithToken(clientId))
            {
                _subscriptionRepo.RemoveById(previousSubscription.Id);
            }

            var subscription = new FcmSubscription(clientId, user, events);
            _subscriptionRepo.Add(subscription);
            return subscription.Id.ToString();
        }

	    /// <summary>
	    /// A null argument throws ArgumentNullException, and a blank or whitespace client id or
	    /// user throws ArgumentOutOfRangeException. An empty events array passes.
	    /// </summary>
	    private static void VerifySubscribeArguments(string clientId, string user, string[] events, IDictionary<string, object> data)
	    {
	        if (clientId == null) throw new ArgumentNullException("clientId");
	        if (string.IsNullOrWhiteSpace(clientId)) throw new ArgumentOutOfRangeException("clientId");
	        if (user == null) throw new ArgumentNullException("user");
	        if (string.IsNullOrWhiteSpace(user)) throw new ArgumentOutOfRangeException("user");
	        if (events == null) throw new ArgumentNullException("events");
	        if (data == null) throw new ArgumentNullException("data");
	    }

	    /// <exception cref="SubscriptionNotFoundException">Thrown when the subscription cannot be found</exception>
        public void UpdateSubscription(string subscriptionId, string user, string[] events, IDictionary<string, object> data)
        {
            Guid subscriptionGuid;
            // A malformed id throws the same SubscriptionNotFoundException as a missing record, so
            // the caller cannot tell the two apart.
            if (!Guid.TryParse(subscriptionId, out subscriptionGuid))
            {
                throw new SubscriptionNotFoundException(subscriptionId);
            }

            UpdateSubscription(subscriptionGuid, user, events, data);
        }

        private void UpdateSubscription(Guid subscriptionGuid, string user, string[] events, IDictionary<string, object> data)
        {
            var existingSubscription = _subscriptionRepo.FindById(subscriptionGuid);
            if (existingSubscription == null)
            {
                throw new SubscriptionNotFoundException(subscriptionGuid.ToString());
            }

            UpdateSubscription(existingSubscription, user, events, data);
        }

        private void UpdateSubscription(FcmSubscription existingSubscription, string user, string[] events, IDictionary<string, object> data)
        {
            // Keeps the stored id and device token and replaces only user and events; a false
            // result from Update is also reported as not found.
            var subscription = new FcmSubscription(existingSubscription.Id, existingSubscription.DeviceToken, user, events);
            if (!_subscriptionRepo.Update(subscription))
            {
                throw new SubscriptionNotFoundException(existingSubscription.Id.ToString());
            }
        }

        public bool Unsubscribe(string subscriptionId)
        {
            // Logged before parsing, so malformed ids appear in the trace too; those return false,
            // as do unknown ids.
            Trace.TraceInformation("Firebase device unsubscribes: {0}", subscriptionId);

            Guid subscriptionGuid;
            if (!Guid.TryParse(subscriptionId, out subscriptionGuid))
            {
                return false;
            }

            return Unsubscribe(subscriptionGuid);
        }

        private bool Unsubscribe(Guid id)
        {
            return _subscriptionRepo.RemoveById(id);
        }

        public int Count { get { return _subscriptionRepo.Count; } }

        public void PublishAlarmAddedNotification(IAlarm alarm)
        {
            // The sequence is deferred, so the claim checks run each time it is enumerated: once
            // for Count() and again when the publisher reads it.
            var devices = GetDeviceTokensForAlarmNotification(user => UserHasRight(user, alarm));
            PublishAlarmChangedNotification(alarm, devices);            
        }

        private bool UserHasRight(string username, IAlarm alarm)
        {
            // The identity carries only the username. Because of &&, the policy check is skipped
            // when the camera check fails.
            var identity = new GenericIdentity(username);
            return _claimResolver.CanViewAlarm(identity, alarm.Camera)
                && _claimResolver.CanViewAlarmPolicy(identity, alarm.PolicyId);
        }

	    private void PublishAlarmChangedNotification(IAlarm alarm, IEnumerable<string> devicesToNotify)
        {
            // An empty sequence is logged and returns early, so the publisher is never called with
            // zero devices.
            if (devicesToNotify.Count() == 0)
            {
                Trace.TraceInformation("No device to notify");
                return;
            }
            _alarmPublisher.PublishAlarmNotification(devicesToNotify, alarm);
        }

        private IEnumerable<string> GetDeviceTokensForAlarmNotification(Func<string, bool> hasRight)
        {
            // A device shared by two permitted users yields its token once.
            return _subscriptionRepo.FindAllWithEvent(AlarmEventIdentifier)
                    .Where(s => hasRight(s.Username))
                    .Select(s => s.DeviceToken)
                    .Distinct(); //filter out duplicate device tokens
        }

        public void ExpireDeviceToken(string deviceToken)
        {
            foreach (var subscriptionId in FindAssociatedSubscriptions(deviceToken))
            {
                Trace.TraceInformation("Firebase device token expired: {0} subscription: {1}", deviceToken, subscriptionId.ToString());
                // Calls the Guid overload directly, so no unsubscribe trace line is written and
                // the removal result is ignored.
                Unsubscribe(subscriptionId);
            }
        }

        private IEnumerable<Guid> FindAssociatedSubscriptions(string deviceToken)
        {
            return _subscriptionRepo.FindAllWithToken(deviceToken).Select(s => s.Id);
        }

	    private readonly IAlarmClaimResolver _claimResolver;
	    private readonly IAlarmNotificationPublisher _alarmPublisher;
	    private readonly ISubscriptionRepository _subscriptionRepo;
	    private readonly string _serviceId;

	    /// <summary>
	    /// Event name that subscriptions must contain to receive alarm notifications.
	    /// </summary>
	    public const string AlarmEventIdentifier = "alarm";
	}
}
