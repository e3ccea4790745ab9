/*
 * Turns notifications from the cash device into terminal state changes, database updates and
 * queued TransactionState or DeviceState entries. handleInfo parses a JSON message, picks one of
 * three branches by its method string, and updates flags, counters or dispense settings, or queues
 * a snapshot. The dispense, deposit and device-status handlers take numeric values directly: they
 * update the transaction record keyed by DatabaseId, queue a snapshot and write a log entry.
 * Snapshots read the shared fields totalAmount, cashAmount and lastDispensingAmount, so an error
 * raised after a dispense carries the amount that handleDispensingAmount stored last.
 */
using System;
using System.Security.Cryptography;
using QuateLio;
using Newtonsoft.Json.Linq;

namespace App.Terminal
{
    partial class AtmController : IAtmEvents, ILogSink
    {
        /// <summary>
        /// Only three method values are handled. Any other method falls through every branch and
        /// the message is dropped without a log entry.
        /// </summary>
        public void handleInfo(string mensaje)
        {
            // Any exception raised while parsing or handling, including from JToken.Parse on the
            // message or on a built Info string, is caught at the end, logged with code -1 and not
            // rethrown. The caller never sees a failure.
            try
            {
                JToken response = JToken.Parse(mensaje);
                // The method name is read from the top level of the message. Each branch then
                // reads its own payload under the same key it matched on.
                string method = PaymentHelpers.GetStringValue(response, "");

                if (method == StringDecoder.Decode("gŢɱͩ"))
                {
                    JToken result = PaymentHelpers.GetJsonToken(response, StringDecoder.Decode("gŢɱͩ"));
                    int pushed = PaymentHelpers.GetIntValue(result,"");

                    // HasCash is true only when the payload value is exactly 1. A 0, any other
                    // number, or whatever GetIntValue returns for a missing field sets it to
                    // false.
                    TerminalService.CurrentTerminal.HasCash = (pushed == 1);
                    TransactionState cashState;
                    
                    // A StatEntries entry is queued only when cash is reported absent. A message
                    // that reports cash present changes the flag and queues nothing.
                    if (!TerminalService.CurrentTerminal.HasCash)
                    {
                        cashState = new TransactionState();
                        cashState.status = "";

                        TerminalService.CurrentTerminal.StatEntries.Enqueue(cashState);
                    }
                }
                else if (method == StringDecoder.Decode("`Ŷɱͭѳ"))
                {
                    JToken testing = PaymentHelpers.GetJsonToken(response, StringDecoder.Decode("`Ŷɱͭѳ"));

                    // A missing payload ends handling here, so Frauded and the log stay untouched.
                    if (testing == null) { return; }

                    int amountInsert = PaymentHelpers.GetIntValue(testing, "");

                    // Only steps of -2, -1, 1 or 2 are accepted. A step of 0 or one of magnitude 3
                    // or more is ignored before the counter changes.
                    if (amountInsert >= 3 || amountInsert <= -3 || amountInsert == 0) { return; }

                    // Frauded keeps its value between messages, so each accepted step builds on
                    // the previous total.
                    TerminalService.CurrentTerminal.Frauded += amountInsert;

                    TransactionState data = new TransactionState();

                    // The accumulated counter chooses the status. For example, a counter of 2 plus
                    // a step of 2 gives 4, which hits the default case and resets it to 0. A
                    // counter of 0 plus a step of -1 gives -1, which also resets it to 0.
                    switch (TerminalService.CurrentTerminal.Frauded)
                    {
                        case 0:

                        data.status = "";
                        break;

                        case 1:

                        data.status = "";
                        break;

                        case 2:

                        data.status = "";
                        break;

                        case 3:

                        data.status = "";
                        break;

                        default:

                        TerminalService.CurrentTerminal.Frauded = 0;
                        break;
                    }

                    // Entries are suppressed while a pay operation is active. The log line below
                    // is still written either way, showing the counter after any reset.
                    if (data.status != "" && TerminalService.CurrentTerminal.currentState.ActionType != Constants.Operations.pay) {
                        TerminalService.CurrentTerminal.InfoEntries.Enqueue(data);
                    }
                
                    TerminalService.WriteLog(4, new string[] { "" + TerminalService.CurrentTerminal.Frauded });
                }
                else if (method == StringDecoder.Decode("mŭɤͮ"))
                {
                    JToken stdStatus = PaymentHelpers.GetJsonToken(response, StringDecoder.Decode("mŭɤͮ"));

                    if (stdStatus == null) { return; }

                    // The numeric message type read here selects the case below. Cases 2 and 9
                    // queue to StatEntries, cases 3 to 8 and 10 to 12 queue to InfoEntries, and
                    // case 1 queues nothing.
                    int msgType = PaymentHelpers.GetIntValue(stdStatus, StringDecoder.Decode("pźɲͤ"));
                    
                    int source, destination, value;
                    
                    TransactionState error;

                    switch (msgType)
                    {
                        case 1:
                    
                        // The note and coin dispense settings are overwritten only by positive
                        // values. A zero or negative reading leaves the previous setting in place.
                        if (PaymentHelpers.GetIntValue(stdStatus, "") > 0)
                        {
                            TerminalService.CurrentTerminal.AmountDispenseNotes = PaymentHelpers.GetIntValue(stdStatus, "");
                        }
                        if (PaymentHelpers.GetIntValue(stdStatus, "") > 0)
                        {
                            TerminalService.CurrentTerminal.AmountDispenseCoins = PaymentHelpers.GetIntValue(stdStatus, "");
                        }

                        break;

                        case 2:

                        // Case 2 and case 4 are the only cases that read a source as well as a
                        // destination and a value.
                        source = PaymentHelpers.GetIntValue(stdStatus, "");
                        destination = PaymentHelpers.GetIntValue(stdStatus, "");
                        value = PaymentHelpers.GetIntValue(stdStatus, "");

                        error = new TransactionState();
                        error.Info = JToken.Parse("" + source + "" + value + "" + destination + "|");
                        error.status = "";
                        // Each error snapshot copies the controller's current totals and the last
                        // dispensed amount at the moment the message arrives.
                        error.AmountTotal = totalAmount;
                        error.AmountCash = cashAmount;
                        error.AmountCashDispense = lastDispensingAmount;

                        TerminalService.CurrentTerminal.StatEntries.Enqueue(error);

                        break;

                        case 3:

                        destination = PaymentHelpers.GetIntValue(stdStatus, "");
                        value = PaymentHelpers.GetIntValue(stdStatus, "");

                        error = new TransactionState();
                        error.Info = JToken.Parse("" + destination + "" + value + "|");
                        error.status = "";
                        error.AmountTotal = totalAmount;
                        error.AmountCash = cashAmount;
                        error.AmountCashDispense = lastDispensingAmount;

                        TerminalService.CurrentTerminal.InfoEntries.Enqueue(error);

                        break;

                        case 4:

                        source = PaymentHelpers.GetIntValue(stdStatus, "");
                        destination = PaymentHelpers.GetIntValue(stdStatus, "");
                        value = PaymentHelpers.GetIntValue(stdStatus, "");

                        error = new TransactionState();
                        error.Info = JToken.Parse("" + source + "" + value + "" + destination + "|");
                        error.status = "";
                        error.AmountTotal = totalAmount;
                        error.AmountCash = cashAmount;
                        error.AmountCashDispense = lastDispensingAmount;

                        TerminalService.CurrentTerminal.InfoEntries.Enqueue(error);
                    
                        break;

                        case 5:

                        destination = PaymentHelpers.GetIntValue(stdStatus, "");
                        value = PaymentHelpers.GetIntValue(stdStatus, "");

                        error = new TransactionState();
                        error.Info = JToken.Parse("" + destination + "" + value + "|");
                        error.status = "";
                        error.AmountTotal = totalAmount;
                        error.AmountCash = cashAmount;
                        error.AmountCashDispense = lastDispensingAmount;

                        TerminalService.CurrentTerminal.InfoEntries.Enqueue(error);

                        break;

                        case 6:
                    
                        destination = PaymentHelpers.GetIntValue(stdStatus, "");
                        value = PaymentHelpers.GetIntValue(stdStatus, "");
                        
                        error = new TransactionState();
                        error.Info = JToken.Parse("" + destination + "" + value + "|");
                        error.status = "";
                        error.AmountTotal = totalAmount;
                        error.AmountCash = cashAmount;
                        error.AmountCashDispense = lastDispensingAmount;

                        TerminalService.CurrentTerminal.InfoEntries.Enqueue(error);

                        break;

                        case 7:
                    
                        destination = PaymentHelpers.GetIntValue(stdStatus, "");
                        value = PaymentHelpers.GetIntValue(stdStatus, "");

                        error = new TransactionState();
                        error.Info = JToken.Parse("" + destination + "" + value + "|");
                        error.status = "";
                        error.AmountTotal = totalAmount;
                        error.AmountCash = cashAmount;
                        error.AmountCashDispense = lastDispensingAmount;

                        TerminalService.CurrentTerminal.InfoEntries.Enqueue(error);

                        break;

                        case 8:
                    
                        destination = PaymentHelpers.GetIntValue(stdStatus, "");
                        value = PaymentHelpers.GetIntValue(stdStatus, "");

                        error = new TransactionState();
                        error.Info = JToken.Parse("" + destination + "" + value + "|");
                        error.status = "";
                        error.AmountTotal = totalAmount;
                        error.AmountCash = cashAmount;
                        error.AmountCashDispense = lastDispensingAmount;

                        TerminalService.CurrentTerminal.InfoEntries.Enqueue(error);

                        break;

                        case 9:
                    
                        destination = PaymentHelpers.GetIntValue(stdStatus, "");
                        value = PaymentHelpers.GetIntValue(stdStatus, "");

                        // A value of exactly 1 adds two extra fields to Info. Any other value
                        // builds the same two-field Info as the other cases.
                        if (value == 1)
                        {
                            int type = PaymentHelpers.GetIntValue(stdStatus, StringDecoder.Decode("gŬɦͤ"));
                            int numbershack = PaymentHelpers.GetIntValue(stdStatus, "");

                            error = new TransactionState();
                            error.Info = JToken.Parse("" + destination + "" + value + "" + numbershack + "" + type +"|");
                        }
                        else
                        {
                            error = new TransactionState();
                            error.Info = JToken.Parse("" + destination + "" + value + "|");
                    
                        }
                        error.status = "";
                        error.AmountTotal = totalAmount;
                        error.AmountCash = cashAmount;
                        error.AmountCashDispense = lastDispensingAmount;

                        // Unlike most cases, case 9 goes to StatEntries rather than InfoEntries.
                        TerminalService.CurrentTerminal.StatEntries.Enqueue(error);

                        break;

                        case 10:
                    
                        destination = PaymentHelpers.GetIntValue(stdStatus, "");
                        value = PaymentHelpers.GetIntValue(stdStatus, "");

                        error = new TransactionState();
                        error.Info = JToken.Parse("" + destination + "" + value + "|");
                        error.status = "";
                        error.AmountTotal = totalAmount;
                        error.AmountCash = cashAmount;
                        error.AmountCashDispense = lastDispensingAmount;

                        TerminalService.CurrentTerminal.InfoEntries.Enqueue(error);

                        break;

                        case 11:

                        destination = PaymentHelpers.GetIntValue(stdStatus, "");
                        value = PaymentHelpers.GetIntValue(stdStatus, "");

                        error = new TransactionState();
                        error.Info = JToken.Parse("" + destination + "" + value + "|");
                        error.status = "";
                        error.AmountTotal = totalAmount;
                        error.AmountCash = cashAmount;
                        error.AmountCashDispense = lastDispensingAmount;

                        TerminalService.CurrentTerminal.InfoEntries.Enqueue(error);

                        break;

                        case 12:
                        
                        destination = PaymentHelpers.GetIntValue(stdStatus, "");
                        value = PaymentHelpers.GetIntValue(stdStatus, "");

                        // Any positive value raises RequestReset to 1. The flag is never cleared
                        // here, so a later message with value 0 leaves it set.
                        if(value > 0) { 
                            TerminalService.CurrentTerminal.RequestReset = 1;
                        }

                        error = new TransactionState();
                        error.Info = JToken.Parse("" + destination + "" + value + "|");
                        error.status = "";
                        error.AmountTotal = totalAmount;
                        error.AmountCash = cashAmount;
                        error.AmountCashDispense = lastDispensingAmount;

                        TerminalService.CurrentTerminal.InfoEntries.Enqueue(error);

                        break;

                        default:
                        // Unknown message types are logged with code -1 and queue nothing.
                        TerminalService.WriteLog(-1, new string[] { "" });
                        break;
                    }
                }

            }
            catch(Exception e) { TerminalService.WriteLog(-1, new string[] { e.ToString() }); }

        }


        public void handleDispensingAmount(int amount, int count, int remainder)
        { 
            // The counts are written only when either count or remainder is positive. Otherwise
            // only the date and amount columns are updated, and stored counts from earlier calls
            // are kept.
            if (count > 0 || remainder > 0)
            {
                UpdateRecord(StringDecoder.Decode("hŬɥͲ"),
                        new String[] { "", "", "", "" }, new String[] { TerminalService.CurrentTerminal.Database.dateNow(), amount.ToString(), count.ToString(), remainder.ToString() }, StringDecoder.Decode("lŠȣ̿С") + DatabaseId
                    );
            }
            else
            {
                UpdateRecord(StringDecoder.Decode("hŬɥͲ"),
                        new String[] { "", ""}, new String[] { TerminalService.CurrentTerminal.Database.dateNow(), amount.ToString()}, StringDecoder.Decode("lŠȣ̿С") + DatabaseId
                    );
            }

            TransactionState data = new TransactionState();
            data.AmountCash = cashAmount;
            data.AmountCashDispense = amount;
            data.AmountTotal = totalAmount;
            data.status = "";

            // The snapshot keeps cashAmount unchanged and reports this call's amount as the
            // dispensed cash.
            TerminalService.CurrentTerminal.StatEntries.Enqueue(data);

            // The amount is stored after the snapshot is queued. Error snapshots built later in
            // handleInfo copy it as AmountCashDispense until the next dispense call.
            lastDispensingAmount = amount;

            TerminalService.WriteLog(4, new string[] { "" + amount });
           
        }
        
        public void handleDepositAmount(int amount)
        {
            // Outside a start_collect operation, the raw amount is written to both value columns.
            // During start_collect, the column instead gets amount plus cashAmount, which is a
            // running total.
            if(TerminalService.CurrentTerminal.currentState.ActionType != Constants.Operations.start_collect){
                UpdateRecord(StringDecoder.Decode("hŬɥͲ"),
                    new String[] { "", "", "" }, 
                    new String[] { 
                        TerminalService.CurrentTerminal.Database.dateNow(), amount.ToString(), amount.ToString()
                    }, StringDecoder.Decode("lŠȣ̿С") + DatabaseId
                );
            }
            else
            {
                UpdateRecord(StringDecoder.Decode("hŬɥͲ"),
                    new String[] { "", "" }, new String[] { TerminalService.CurrentTerminal.Database.dateNow(), (amount + cashAmount).ToString() }, StringDecoder.Decode("lŠȣ̿С") + DatabaseId
                );
            }

            // Only this call's amount is kept in InsertedAmount. cashAmount is not changed here,
            // so adding it on each call relies on cashAmount being updated elsewhere.
            InsertedAmount = amount;

            TransactionState data = new TransactionState();
            // The queued cash figure is always amount plus cashAmount, whichever branch ran above.
            // For example, a cashAmount of 50 and a deposit of 20 report 70 against totalAmount.
            data.AmountCash = (amount + cashAmount);
            data.AmountTotal = totalAmount;
            data.status = "";

            TerminalService.CurrentTerminal.StatEntries.Enqueue(data);
            TerminalService.WriteLog(4, new string[] { "" + (amount + cashAmount) + "" + totalAmount });
           
        }
        
        public void handleDeviceStatus(int deviceStatus)
        {
            // The same raw status integer goes both to the event queue as a DeviceState and into
            // StatusCash as bits.
            DeviceState dc = new DeviceState(deviceStatus);
            TerminalService.CurrentTerminal.Events.Enqueue(dc);
            // The BitArray built from a single int has 32 entries, with index 0 holding the least
            // significant bit. For example, a status of 5 sets indexes 0 and 2.
            TerminalService.CurrentTerminal.StatusCash = new System.Collections.BitArray(new int[] { deviceStatus });
            TerminalService.WriteLog(10, new string[]{"" + deviceStatus.ToString(StringDecoder.Decode("ZĹ"))});
            // Reporting runs after StatusCash is replaced, so ReportCashStatus sees the new bits.
            ReportCashStatus();
        }
    }
}
