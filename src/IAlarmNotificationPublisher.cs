/*
 * Contract for sending one alarm notification to a set of device tokens.
 */
using System.Collections.Generic;

namespace Seer.MobileBridge.FirebaseCloudMessagingAdapter
{
	public interface IAlarmNotificationPublisher
	{
	    void PublishAlarmNotification(IEnumerable<string> deviceTokens, IAlarm alarm);
    }
}
