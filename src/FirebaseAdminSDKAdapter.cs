/*
 * Sends alarm notifications through the Firebase Admin SDK and reports tokens that Firebase says
 * are no longer registered. Start loads credentials from a resource embedded in this assembly and
 * creates a FirebaseApp held in a static field shared by all instances; Stop and Dispose delete
 * it. PublishAlarmNotification drops placeholder tokens, then sends one message for a single token
 * or a multicast message for several. Messages are shaped for Android when the service id is "FCM"
 * and for APNs otherwise. Each outcome is traced, and failures with the Unregistered error code
 * raise DeviceTokenExpired.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using FirebaseAdmin;
using FirebaseAdmin.Messaging;

namespace Seer.MobileBridge.FirebaseCloudMessagingAdapter
{
    public class FirebaseAdminSDKAdapter : IAlarmNotificationPublisher, IFeedbackServiceMonitor, IDisposable
    {
        /// <summary>
        /// Starts with an empty handler, so it can be raised without a null check even when nobody
        /// has subscribed.
        /// </summary>
        public event EventHandler<DeviceTokenEventArgs> DeviceTokenExpired = (a,e) => { };

        private const string FCM_SCOPE = "https://www.googleapis.com/auth/firebase.messaging";
        /// <summary>
        /// Static, so every adapter sends through the same app, and Stop or Dispose on any one
        /// instance deletes it for all of them.
        /// </summary>
        private static FirebaseApp s_app;
        /// <summary>
        /// Chooses the message shape: "FCM" gives Android settings, and any other value gives APNs
        /// settings.
        /// </summary>
        private string _serviceId;

        public FirebaseAdminSDKAdapter()
            : this("FCM")
        {}

        public FirebaseAdminSDKAdapter(string serviceId)
        {
            _serviceId = serviceId;
        }

        #region Send Handlers

        /// <summary>
        /// The messageId passed in is the message's hash code as text, while response is the reply
        /// Firebase returned.
        /// </summary>
        private void HandleNotificationSent(string messageId, string clientToken, string response)
        {
            TraceInformation("Notification {0} sent to {1}: {2}", messageId, clientToken, response);
        }

        private void HandleNotificationSendFailure(string messageId, string clientToken, Exception exception)
        {
            TraceError("Notification {0} not sent to {1}: {2}", messageId, clientToken, exception);
        }

        /// <summary>
        /// Raises DeviceTokenExpired when Firebase answered that the token is no longer registered.
        /// </summary>
        private void HandleDeviceTokenExpiry(string deviceToken, Exception exception)
        {
            // Only a FirebaseMessagingException with code Unregistered counts. Any other exception
            // type, any other code, or a null exception makes the conditional chain yield false.
            if ((exception as FirebaseMessagingException)?.MessagingErrorCode == MessagingErrorCode.Unregistered)
                DeviceTokenExpired(this, new DeviceTokenEventArgs(deviceToken));
        }

        #endregion

        #region Diagnostics

        /// <summary>
        /// Formats once and writes the same text both to Trace listeners and to standard error.
        /// </summary>
        private void TraceInformation(string format, params object[] args)
        {
            string msg = String.Format(format, args);
            System.Diagnostics.Trace.TraceInformation(msg);
            System.Console.Error.WriteLine(msg);
        }

        private void TraceError(string format, params object[] args)
        {
            string msg = String.Format(format, args);
            System.Diagnostics.Trace.TraceError(msg);
            System.Console.Error.WriteLine(msg);
        }

        #endregion

        #region Message Generation

        /// <summary>
        /// TimeToLive of zero, together with high priority, asks FCM to deliver the message right
        /// away rather than hold it for a device that is offline.
        /// </summary>
        private Message GenerateMessage(string deviceToken, IAlarm alarm)
        {
            // Exact, case-sensitive comparison; an id such as "APNS" takes the APNs branch with
            // the default sound.
            if (_serviceId.Equals("FCM"))
            {
                return new Message()
                {
                    Data = GenerateMessageData(alarm),
                    Notification = new Notification() { Body = $"{BridgeUtilities.GetHostName()}: {alarm.Name}" },
                    Token = deviceToken,
                    Android = new AndroidConfig()
                    {
                        Notification = new AndroidNotification()
                        {
                            ChannelId = "SymphonyAlarmNotification",
                            ClickAction = "SHOW_ALARM_DETAIL"
                        },
                        Priority = Priority.High,
                        TimeToLive = TimeSpan.Zero
                    }
                };
            }
            else
            {
                return new Message()
                {
                    Data = GenerateMessageData(alarm),
                    Notification = new Notification() { Body = $"{BridgeUtilities.GetHostName()}: {alarm.Name}" },
                    Token = deviceToken,
                    Apns = new ApnsConfig()
                    {
                        Aps = new Aps
                        {
                            Sound = "default"
                        }
                    }
                };
            }
        }

        /// <summary>
        /// ToList fixes the token order, so the index of each result in the batch response lines up
        /// with Tokens.
        /// </summary>
        private MulticastMessage GenerateMulticastMessage(IEnumerable<string> deviceTokens, IAlarm alarm)
        {
            if (_serviceId.Equals("FCM"))
            {
                return new MulticastMessage()
                {
                    Data = GenerateMessageData(alarm),
                    Notification = new Notification() { Body = $"{BridgeUtilities.GetHostName()}: {alarm.Name}" },
                    Tokens = deviceTokens.ToList(),
                    Android = new AndroidConfig()
                    {
                        Notification = new AndroidNotification()
                        {
                            ChannelId = "SymphonyAlarmNotification",
                            ClickAction = "SHOW_ALARM_DETAIL"
                        },
                        Priority = Priority.High,
                        TimeToLive = TimeSpan.Zero
                    }
                };
            }
            else
            {
                return new MulticastMessage()
                {
                    Data = GenerateMessageData(alarm),
                    Notification = new Notification() { Body = $"{BridgeUtilities.GetHostName()}: {alarm.Name}" },
                    Tokens = deviceTokens.ToList(),
                    Apns = new ApnsConfig()
                    {
                        Aps = new Aps
                        {
                            Sound = "default"
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Both platforms carry the same three keys: the server id, the alarm id, and the alarm
        /// timestamp written as RFC 3339 text.
        /// </summary>
        private Dictionary<string,string> GenerateMessageData(IAlarm alarm)
        {
            return new Dictionary<string, string>()
            {
                { "SymphonyServerId", BridgeUtilities.GetServerId() },
                { "SymphonyAlarmId", alarm.Id },
                { "SymphonyAlarmTimestamp", alarm.Timestamp.ToRFC3339() }
            };
        }

        /// <summary>
        /// The filter is deferred, so it is run again by First or ToList after Count. For example,
        /// ["a","(null)"] counts as 1 and sends a single message to "a", ["a","b"] is sent as
        /// multicast, and an empty list sends nothing.
        /// </summary>
        private async Task PublishAlarmNotificationAsync(IEnumerable<string> deviceTokens, IAlarm alarm)
        {
            var tokens = deviceTokens.Where(x => x != "(null)");
            var tokensCount = tokens.Count();
            if (tokensCount == 1)
            {
                var message = GenerateMessage(tokens.First(), alarm);
                await PublishAlarmNotificationAsync(message);
            }
            else if (tokensCount > 1)
            {
                var message = GenerateMulticastMessage(tokens, alarm);
                await PublishAlarmNotificationAsync(message);
            }
        }
        
        #endregion

        #region Publish Alarm Notification

        /// <summary>
        /// Used only for log text; a map holding x=1 and y=2 gives "x: 1, y: 2".
        /// </summary>
        private static string MessageDataToString(IReadOnlyDictionary<string, string> data)
        {
            return string.Join(", ", data.Select(x => x.Key + ": " + x.Value));
        }

        /// <summary>
        /// Logs identify the message by its hash code. Every exception is caught and logged here,
        /// so a failed send never reaches the caller.
        /// </summary>
        private async Task PublishAlarmNotificationAsync(Message message)
        {
            TraceInformation("Queuing message {0} to {1}: {2}", message.GetHashCode(), message.Token, MessageDataToString(message.Data));
            try
            {
                // Send a message to the device corresponding to the provided registration token.
                string response = await FirebaseMessaging.GetMessaging(s_app).SendAsync(message);
                HandleNotificationSent(message.GetHashCode().ToString(), message.Token, response);
            }
            catch (Exception exc)
            {
                HandleNotificationSendFailure(message.GetHashCode().ToString(), message.Token, exc);
                // Runs after the failure is logged, so an expired token is both traced and
                // reported.
                HandleDeviceTokenExpiry(message.Token, exc);
            }
        }
               
        /// <summary>
        /// Each token result is logged, and every line names the whole token list as the target. A
        /// send that fails as a whole is logged once and not rethrown.
        /// </summary>
        private async Task PublishAlarmNotificationAsync(MulticastMessage message)
        {
            // Every log line for this multicast names the whole token list, not the one token it
            // refers to.
            string target = $"({string.Join(", ", message.Tokens)})";
            TraceInformation("Queuing multicast message {0} to {1}: {2}", message.GetHashCode(), target, MessageDataToString(message.Data));

            BatchResponse response;
            try
            {
                response = await FirebaseMessaging.GetMessaging(s_app).SendMulticastAsync(message);
            }
            catch (Exception exc)
            {
                HandleNotificationSendFailure(message.GetHashCode().ToString(), target, exc);
                return;
            }
            // Firebase returns results in the same order as the tokens, so index i pairs each
            // result with its token.
            for (int i = 0; i < response.Responses.Count; i++)
            {
                var result = response.Responses[i];
                if (result.IsSuccess)
                {
                    HandleNotificationSent(message.GetHashCode().ToString(), target, result.MessageId);
                }
                else
                {
                    HandleNotificationSendFailure(message.GetHashCode().ToString(), target, result.Exception);
                    // The expiry check uses the single token at this index, not the whole list.
                    HandleDeviceTokenExpiry(message.Tokens[i], result.Exception);
                }
            }
        }

        #endregion

        #region IDisposable Support

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose deletes the shared app the same way Stop does.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
				StopCore(waitForQueuedEvents: false);
            }
        }

        #endregion

        #region IAlarmNotificationPublisher

        /// <summary>
        /// Builds a credential on every call, but creates the app only when none exists, so a later
        /// Start reuses the app that is already there.
        /// </summary>
        public void Start()
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Seer.MobileBridge.FirebaseCloudMessagingAdapter.firebase.json"))
            {
                GoogleCredential credential = GoogleCredential.FromStream(stream).CreateScoped(FCM_SCOPE);
                if (s_app == null)
                    s_app = FirebaseApp.Create(new AppOptions() { Credential = credential });
            }
        }

        public void Stop()
        {
			StopCore(waitForQueuedEvents: true);
		}

        private void StopCore(bool waitForQueuedEvents)
        {
            // Returns at once when no app exists, so repeated Stop or Dispose calls do nothing.
            if (s_app == null)
                return;
            
            s_app.Delete();
            // Clearing the field lets a later Start create a fresh app.
            s_app = null;
        }

        /// <summary>
        /// The returned task is discarded, so the caller neither waits for the send nor sees any
        /// exception it raises.
        /// </summary>
        public void PublishAlarmNotification(IEnumerable<string> deviceTokens, IAlarm alarm)
        {
            PublishAlarmNotificationAsync(deviceTokens, alarm);      
        }

        #endregion
    }
}
