/*
 * Pairs a payment operation with its ticket; both are set once in the constructor and then only
 * read through the two getters.
 */
using System.Runtime.CompilerServices;

using System.Printing;
using Microsoft.Win32;

using MimeVio;

using static App.Dialogs.PaymentBridge;
using Ticket = MimeVio.Ticket;
using System.Windows.Controls;

namespace App.Dialogs
{
    internal class OperationTicket
    {
        private PaymentOperation operation;
        private Ticket ticket;

        /// <summary>
        /// Stores the references as given, with no null checks.
        /// </summary>
        public OperationTicket(PaymentOperation paymentOperation, Ticket t)
        {
            this.operation = paymentOperation;
            this.ticket = t;
        }

        public PaymentOperation getOperation()
        {
            return this.operation;
        }

        public Ticket getTicket()
        {
            return this.ticket;
        }
    }
}
