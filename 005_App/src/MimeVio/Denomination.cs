/*
 * Stores a value with its quantity, usable count, currency and cash_input, each reachable both as
 * a public field and as a property that reads and writes that same field.
 */
using System;

namespace MimeVio
{
    public class Denomination
    {
        public int val;

        public int quantity;

        public int usable;

        public String currency;

        public int cash_input;

        public int Value { get => this.val; set => this.val = value; }

        public int Quantity { get => this.quantity; set => this.quantity = value; }

        public int Usable { get => this.usable; set => this.usable = value; }

        public String Currency { get => this.currency; set => this.currency = value; }

        public int Cash_Input { get => this.cash_input; set => this.cash_input = value; }

        /// <summary>
        /// cash_input is 2 when the caller omits it.
        /// </summary>
        public Denomination(int _val, int _quantity, int _usable, String _currency, int _cash_input = 2)
        {
            this.val = _val;
            this.quantity = _quantity;
            this.usable = _usable;
            this.currency = _currency;
            this.cash_input = _cash_input;
        }

        /// <summary>
        /// Leaves usable and cash_input at 0 and currency null, so cash_input is 0 here, not the 2
        /// the other constructor defaults to.
        /// </summary>
        public Denomination(int _val, int _quantity)
        {
            this.val = _val;
            this.quantity = _quantity;
        }
    }
}
