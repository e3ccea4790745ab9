using System;
using MimeVio;

namespace TalsaTec
{
    /// <summary>
    /// One cash-unit request: its type, input, currency, amount and the inventory it carries.
    /// </summary>
    internal class SafePay
    {
        internal int Type;
        internal int Input;
        internal int Currency;
        internal int Amount;
        internal Inventory inventory = new Inventory();

        internal void reset()
        {
            Type = 0;
            Input = 0;
            Currency = 0;
            Amount = 0;
            inventory = new Inventory();
        }

        internal object ShallowCopy()
        {
            return MemberwiseClone();
        }
    }

    /// <summary>
    /// A currency and up to 20 denominations, as the library's exchange and pickup take them.
    /// </summary>
    internal class Inventory
    {
        internal String Currency = "";
        internal Denomination[] Denomination = new Denomination[20];
    }

    /// <summary>
    /// A status code queued for the client.
    /// </summary>
    internal class Status
    {
        internal String status = "";
    }
}
