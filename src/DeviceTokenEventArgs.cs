/*
 * Carries a device token as event data and rejects a null or empty token at construction, so
 * handlers can rely on a non-empty value.
 */
using System;

namespace Seer.MobileBridge.FirebaseCloudMessagingAdapter
{
    public class DeviceTokenEventArgs : EventArgs
    {
        private readonly string _deviceToken;

        public DeviceTokenEventArgs(string deviceToken)
        {
            if (String.IsNullOrEmpty(deviceToken))
            {
                throw new ArgumentNullException("deviceToken");
            }

            _deviceToken = deviceToken;
        }

        public string DeviceToken => _deviceToken;
    }
}
