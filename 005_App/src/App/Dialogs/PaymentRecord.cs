/*
 * Holds one row of per-bank payment and refund totals as strings, built by Total from each element
 * of its banks array.
 */
using Newtonsoft.Json.Linq;
using System;

namespace App.Dialogs
{
    class PaymentRecord
    {
        public string MerchantCode;
        public string numPayments;
        public string amountPayments;
        public string numRefunds;
        public string amountRefunds;
        public string bankCode;

        /// <summary>
        /// Argument order differs from field order: cod becomes bankCode and fuc becomes
        /// MerchantCode.
        /// </summary>
        internal PaymentRecord(String cod, String fuc, String np, String ap, String nr, String ar)
        {
            this.MerchantCode = fuc;
            this.numPayments = np;
            this.amountPayments = ap;
            this.numRefunds = nr;
            this.amountRefunds = ar;
            this.bankCode = cod;
        }

        internal PaymentRecord() { }

        internal PaymentRecord(JArray jsonObject)
        {

        }
    }
}
