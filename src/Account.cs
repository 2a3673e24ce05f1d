/*
 * Holds an account's number and the largest order total allowed for it, as serializable properties
 * over protected fields that subclasses can also reach directly.
 */
using System;

namespace Dsl.Demo
{

    [Serializable()]

    public class Account
    {
        public decimal MaxOrderTotal
        {
            get
            {
                return maxOrderTotal;
            }
            set
            {
                maxOrderTotal = value;
            }
        }

        protected decimal maxOrderTotal;

        public long AccountNumber
        {
            get
            {
                return accountNumber;
            }
            set
            {
                accountNumber = value;
            }
        }

        protected long accountNumber;
    }
}
