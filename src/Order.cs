/*
 * Models an order that belongs to an account and receives a sequential id when it is created.
 */
using System;
using Boo.Lang;

namespace Dsl.Demo
{

    [Serializable()]

    public class Order
    {
        public Account Account
        {
            get
            {
                return account;
            }
            set
            {
                account = value;
            }
        }

        protected Account account;

        public int Id
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }

        protected int id;

        public Order()
        {
            // The static counter is shared by every Order: the first gets 1, the next 2. Going
            // past int.MaxValue throws OverflowException.
            this.id = checked(counter++);
        }

        static protected int counter = 1;
    }
}
