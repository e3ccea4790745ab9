/*
 * Brings the validator's note float back to its target counts, then decides per channel whether
 * notes get stacked or kept. Dispense refreshes channel values and compares each default note's
 * target count with its channel level. If any channel holds more than its target, it builds a
 * payload of every tracked note, sends it framed twice, and blocks until busy is cleared.
 * Otherwise it may rotate the log folder. EvaluateStacking always runs last and calls
 * SetDenomination only for channels whose stacked state must change.
 */
namespace App.BillValidation {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO.Ports;
    using System.Linq;
    using System.Threading;

    internal partial class BillValidator {

        /// <summary>
        /// Returns 0 on success, -1 if the first framed send fails, or -2 if the second one fails.
        /// </summary>
        internal int Dispense() {
            var num = 0;
            com.SydaRo.Lib.MitaTia.WriteLog(10, StringDecoder.Decode(""));
            this.UpdateChannelValues();
            var count = (byte)this.defaultNotes.Count<Bill>();
            var toFloat = new System.Collections.Generic.List<Bill>();
            var dump = false;
            this.defaultNotes.ForEach(bill => {
                int quantity = this.GetChannelLevel(bill.Value);
                // A channel above its target adds a copy of the default note, which carries the
                // target count, and marks a dump as needed; other channels keep their current
                // level, unless that level is negative.
                if (bill.Count < quantity) {
                    dump = true;
                    toFloat.Add(bill.Clone() as Bill);
                    try {
                        // Builds the log entry from the surplus count, the value divided by 100
                        // and three currency characters; any exception here is swallowed so
                        // logging cannot stop the loop.
                        com.SydaRo.Lib.MitaTia.WriteLog(10, StringDecoder.Decode("") + (quantity - bill.Count) + StringDecoder.Decode("") + (bill.Value / 100) + StringDecoder.Decode("") + bill.Currency[0] + bill.Currency[1] + bill.Currency[2] + StringDecoder.Decode(""));
                    }
                    catch (Exception) {
                    }
                }
                else {
                    if (quantity >= 0) {
                        toFloat.Add(new Bill(bill.Value, bill.Channel, bill.Currency, quantity, true));
                    }
                }
            });
            // From here count is the number of notes to send, not the number of default notes.
            count = (byte)toFloat.Count<Bill>();

            if (dump && count > 0) {
                // Reserves nine bytes per note, filled in order with count, value and currency.
                var dataNote = new byte[count * 9];
                var x = 0;
                toFloat.ForEach(note => {
                    var countBytes = DeviceHelpers.GetShortBytes((short)note.Count);
                    var valueBytes = DeviceHelpers.GetIntBytes(note.Value);
                    ValidatorHelpers.AppendPacketBytes(ref dataNote, ref x, countBytes, valueBytes, note.Currency);
                });
                // After packing, x equals the bytes written, so for two notes it is 18.
                var cmdType = (byte)x;
                // The first send passes true and the second false; busy is set between them so the
                // wait loop below has something to wait on.
                if (this.SendFramedCommand(count, dataNote, cmdType, true)) {
                    this.busy = true;
                    if (this.SendFramedCommand(count, dataNote, cmdType, false)) {
                        // Polls every 200 ms until busy is cleared elsewhere.
                        while (this.busy) {
                            Thread.Sleep(200);
                        }
                    }
                    else {
                        num = -2;
                    }
                }
                else {
                    num = -1;
                }
            }
            else {
                DateTime now = DateTime.Now;
                var timeSpan = now.Subtract(ValidatorHelpers.StartTime);
                double totalHours = timeSpan.TotalHours;
                double val1 = 0;
                // Whenever time since StartTime is positive, the log folder is processed and the
                // clock restarts.
                if (totalHours > val1) {
                    LogFileManager.ProcessLogFolder(ValidatorHelpers.WorkingDirectory);
                    ValidatorHelpers.StartTime = DateTime.Now;
                }
            }
            this.EvaluateStacking();

            com.SydaRo.Lib.MitaTia.WriteLog(10, StringDecoder.Decode("") + num);
            return num;
        }



        internal void EvaluateStacking() {

            com.SydaRo.Lib.MitaTia.WriteLog(10, StringDecoder.Decode(""));
            this.UpdateChannelValues();
            var total = 0;
            var numBills = 0;
            var flag = false;
            var flag2 = false;
            // Total value and note count are taken once, before the loop, from the refreshed
            // channels.
            this.channels.ForEach(bill => total += bill.Count * bill.Value);
            this.channels.ForEach(bill => numBills += bill.Count);

            this.channels.ForEach(bill => {
                flag = false;
                // Once the stored limit is reached, every channel is set to stacked.
                if (numBills >= ValidatorHelpers.StoredNoteLimit) {
                    flag = true;
                    if (bill.Stacked != flag) {
                        this.SetDenomination(bill.Value, bill.Currency, flag);
                    }
                    return;
                }
                // A channel counts as full only if the first default note of the same value has a
                // count at or below the channel's count; with no match, flag2 stays false.
                foreach (var current in this.defaultNotes) {
                    flag2 = false;
                    if (current.Value != bill.Value) {
                        continue;
                    }
                    if (current.Count <= bill.Count) {
                        flag2 = true;
                    }
                    break;
                }
                // Example: channel of 500 with 10 notes, target 8, total 10000, TotalAdded 2000;
                // 10000 > 2500, so it is stacked.
                if (flag2 && total > this.TotalAdded + bill.Value) {
                    flag = true;
                }
                if (bill.Stacked != flag) {

                    this.SetDenomination(bill.Value, bill.Currency, flag);
                }
            });
            com.SydaRo.Lib.MitaTia.WriteLog(10, StringDecoder.Decode(""));
        }





        /// <summary>
        /// Sums count times value over UnitDataList after a refresh; three notes of 2000 give 6000.
        /// </summary>
        internal int GetTotalValue() {
            var total = 0;
            this.UpdateChannelValues();
            this.UnitDataList.ForEach(bill => total += bill.Count * bill.Value);
            return total;
        }


        /// <summary>
        /// Orders two bills by ascending value.
        /// </summary>
        private static int CompareByValue(Bill left, Bill right) {
            return left.Value.CompareTo(right.Value);
        }

        /// <summary>
        /// Removes only the first channel whose value matches; if there is none, the list is left
        /// as it is.
        /// </summary>
        private void RemoveNoteOfValue(int value) {
            var num = 0;
            while (num < this.channels.Count<Bill>()) {
                if (this.channels[num].Value == value) {
                    this.channels.Remove(this.channels[num]);
                    return;
                }
                num++;
            }
        }
    }
}
