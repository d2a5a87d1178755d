using System;

namespace PELSARA.EncryptionTool
{
    public class Subscription
    {
        public enum Status
        {
            INACTIVE,
            ACTIVATED,
            EXPIRED,
            REVOKED,
            INCOMPATIBLE
        }

        public int SubscriptionId { get; set; }
        public License SubscriptionLicense { get; set; }
        public User SubscriptionUser { get; set; }
        public string SubscriptionMBSN { get; set; }
        public string SubscriptionCPUSN { get; set; }
        public string SubscriptionCreationDate { get; set; }
        public Status SubscriptionStatus { get; set; }
        public DateTime SubscriptionExpirationDate { get; set; }
        public string SubscriptionMinimumVersion { get; set; }
        public int SubscriptionRenewals { get; set; }
    }
}
