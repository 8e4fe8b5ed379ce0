using System.Security.Principal;

namespace Seer.MobileBridge.FirebaseCloudMessagingAdapter
{
    /// <summary>
    /// The host's rights check, handed to FcmSubscriptionHandlerFactory.Create.
    /// </summary>
    public interface IAlarmClaimResolver
    {
        bool CanViewAlarm(IIdentity identity, int camera);
        bool CanViewAlarmPolicy(IIdentity identity, int policyId);
    }
}
