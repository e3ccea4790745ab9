namespace App.BillValidation {
    using System;

    internal class Bill {
        internal int Value;

        internal byte Channel;

        internal char[] Currency;

        internal int Count;

        internal bool Stacked;

        internal Bill(int value, byte channel, char[] currency, int count, bool stacked) {
            this.Value = value;
            this.Channel = channel;
            this.Currency = new char[3];
            Array.Copy(currency, this.Currency, 3);
            this.Count = count;
            this.Stacked = stacked;
        }

        internal Bill() {
            this.Value = 0;
            this.Channel = 0;
            this.Currency = new char[3];
            this.Count = 0;
            this.Stacked = false;
        }

        internal object Clone() {
            return base.MemberwiseClone();
        }
    }
}
