/*
 * Builds a ready subscription handler for one push service. It picks the SQLite database file by
 * service id, creates the Firebase publisher and the handler, routes token expiry from the
 * publisher into the handler, and then starts the publisher.
 */
namespace Seer.MobileBridge.FirebaseCloudMessagingAdapter
{
    public class FcmSubscriptionHandlerFactory
    {
        public static IAlarmSubscriptionHandler Create(IAlarmClaimResolver claimResolver, string serviceId)
        {
            var dbFileName = SqliteSubscriptionRepository.DefaultDbFilename;
            // Only the exact, case-sensitive id "APNS" gets its own file; any other id, "FCM"
            // included, uses the default file.
            if (serviceId.Equals("APNS"))
                dbFileName = "apple-notification-subscriptions.db";
            
            ISubscriptionRepository subscriptionRepository = CreateSubscriptionRepository(dbFileName);
            var pushNotificationPublisher = new FirebaseAdminSDKAdapter(serviceId);
            
            var subscriptionHandler = new SubscriptionHandler(pushNotificationPublisher, subscriptionRepository, claimResolver, serviceId);
            
            // Subscribed before Start, so any unregistered-token report from a send is passed to
            // the handler's ExpireDeviceToken.
            pushNotificationPublisher.DeviceTokenExpired += (sender, e) => subscriptionHandler.ExpireDeviceToken(e.DeviceToken);
            pushNotificationPublisher.Start();

            return subscriptionHandler;
        }

        #region Helpers
        
        private static ISubscriptionRepository CreateSubscriptionRepository(string dbFilename)
        {
            return new SqliteSubscriptionRepository(EnvironmentHelpers.ApplicationDataFolderPath, dbFilename);
        }
        
        #endregion
    }
}
