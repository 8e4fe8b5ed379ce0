/*
 * Raises an event carrying a device token reported as expired.
 */
using System;

namespace Seer.MobileBridge.FirebaseCloudMessagingAdapter
{
    public interface IFeedbackServiceMonitor
    {
        event EventHandler<DeviceTokenEventArgs> DeviceTokenExpired;
    }
}
