/*
 * Mutable record for a parent account, holding contact details, alert preferences, signup and
 * login times, a confirmation code and Stripe billing identifiers, mostly as public fields.
 */
using System;

namespace MelteTia
{
    public class ParentAccount
    {
        public enum AccountType
        {
            Parent,
            Child
        }


        public string id;
        public string hashedPassword;

        public string imagePath;
        public string email;
        public string phoneNumber;
        /// <summary>
        /// accountType is a plain string, not the nested AccountType enum, so nothing here ties its
        /// value to Parent or Child.
        /// </summary>
        public string accountType;
        public string instantMsgUsername;
        public string fullName;
        public string zipCode;

        public string original_plan_name;

        public DateTime signupTime;
        public DateTime accountCreateDate;
        

        public DateTime lastLoginDate { get; set; }
        public DateTime currentLoginDate;

        public bool wantsTextMessageAlerts;
        public bool wantsEmailAlerts;

        public string confirmation_code;

        // New Stripe fields
        public string stripeCustomerId = null;
        /// <summary>
        /// The three Stripe identifiers default to null, meaning none has been recorded yet.
        /// </summary>
        public string stripePlanId = null;
        public string stripeSubscriptionId = null;

    }
}
