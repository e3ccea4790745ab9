namespace App.BillValidation {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO.Ports;
    using System.Linq;
    using System.Threading;

    internal partial class BillValidator {

        internal int Dispense() {
            var num = 0;
            com.SydaRo.Lib.MitaTia.WriteLog(10, StringDecoder.Decode(""));
            this.UpdateChannelValues();
            var count = (byte)this.defaultNotes.Count<Bill>();
            var toFloat = new System.Collections.Generic.List<Bill>();
            var dump = false;
            this.defaultNotes.ForEach(bill => {
                int quantity = this.GetChannelLevel(bill.Value);
                if (bill.Count < quantity) {
                    dump = true;
                    toFloat.Add(bill.Clone() as Bill);
                    try {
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
            count = (byte)toFloat.Count<Bill>();

            if (dump && count > 0) {
                var dataNote = new byte[count * 9];
                var x = 0;
                toFloat.ForEach(note => {
                    var countBytes = DeviceHelpers.GetShortBytes((short)note.Count);
                    var valueBytes = DeviceHelpers.GetIntBytes(note.Value);
                    ValidatorHelpers.AppendPacketBytes(ref dataNote, ref x, countBytes, valueBytes, note.Currency);
                });
                var cmdType = (byte)x;
                if (this.SendFramedCommand(count, dataNote, cmdType, true)) {
                    this.busy = true;
                    if (this.SendFramedCommand(count, dataNote, cmdType, false)) {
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
            this.channels.ForEach(bill => total += bill.Count * bill.Value);
            this.channels.ForEach(bill => numBills += bill.Count);

            this.channels.ForEach(bill => {
                flag = false;
                if (numBills >= ValidatorHelpers.StoredNoteLimit) {
                    flag = true;
                    if (bill.Stacked != flag) {
                        this.SetDenomination(bill.Value, bill.Currency, flag);
                    }
                    return;
                }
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
                if (flag2 && total > this.TotalAdded + bill.Value) {
                    flag = true;
                }
                if (bill.Stacked != flag) {

                    this.SetDenomination(bill.Value, bill.Currency, flag);
                }
            });
            com.SydaRo.Lib.MitaTia.WriteLog(10, StringDecoder.Decode(""));
        }





        internal int GetTotalValue() {
            var total = 0;
            this.UpdateChannelValues();
            this.UnitDataList.ForEach(bill => total += bill.Count * bill.Value);
            return total;
        }


        private static int CompareByValue(Bill left, Bill right) {
            return left.Value.CompareTo(right.Value);
        }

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

    internal class DeviceHelpers {
        internal const int Code0 = 0;

        internal const int Code1 = 1;

        internal const int Code2 = 2;

        internal const int Code3 = 3;

        internal const int Code4 = 4;

        internal const int Code5 = 5;

        internal const int Code6 = 6;

        internal const int Code7 = 7;

        internal const int Code8 = 8;

        internal const int Code9 = 9;


        internal const short ShortCode1 = 1;

        internal const short ShortCode2 = 2;

        internal const short ShortCode3 = 3;

        internal const short ShortCode4 = 4;

        internal const short ShortCode5 = 5;

        internal const short ShortCode6 = 6;

        internal const short ShortCode7 = 7;

        internal const short ShortCode8 = 8;

        internal const short ShortCode9 = 9;

        internal const short ShortCode10 = 10;

        internal const short ShortCode11 = 11;

        internal const short ShortCode12 = 12;

        internal static short BaseCode = 1;

        internal static short NextCode = 2;


        internal static int ToInt32(byte[] buffer, int offset) {
            return BitConverter.ToInt32(buffer, offset);
        }

        internal static short ToInt16(byte[] buffer, int offset) {
            return BitConverter.ToInt16(buffer, offset);
        }

        internal static byte[] GetCharBytes(char value) {
            return BitConverter.GetBytes(value);
        }

        internal static byte[] GetShortBytes(short value) {
            return BitConverter.GetBytes(value);
        }

        internal static byte[] GetIntBytes(int value) {
            return BitConverter.GetBytes(value);
        }

        internal static string FormatAmount(int amount) {
            return ((float)amount * 0.01f).ToString(StringDecoder.Decode(""));
        }


        internal static string DescribeStatus(byte status) {
            switch (status) {
                case 0:
                    return StringDecoder.Decode("");

                case 1:
                    return StringDecoder.Decode("");

                case 2:
                    return StringDecoder.Decode("");

                case 3:
                    return StringDecoder.Decode("");

                case 4:
                    return StringDecoder.Decode("");

                case 5:
                case 7:
                case 10:
                case 11:
                case 12:
                case 13:
                case 14:
                case 15:
                    return StringDecoder.Decode("");

                case 16:
                    return StringDecoder.Decode("");

                case 6:
                    return StringDecoder.Decode("");

                case 8:
                    return StringDecoder.Decode("");

                case 9:
                    return StringDecoder.Decode("");
                default:


                    switch (status) {
                        case 59:
                            return StringDecoder.Decode("");

                        case 60:
                        case 61:
                        case 62:
                        case 64:
                        case 68:
                            return StringDecoder.Decode("");

                        case 63:
                            return StringDecoder.Decode("");

                        case 65:
                            return StringDecoder.Decode("");

                        case 66:
                            return StringDecoder.Decode("");

                        case 67:
                            return StringDecoder.Decode("");

                        case 69:
                            return StringDecoder.Decode("");
                        default:
                            switch (status) {
                                case 74:
                                    return StringDecoder.Decode("");

                                case 75:
                                    return StringDecoder.Decode("");

                                default:
                                    if (status == 76) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 92) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 91) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 241) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 239) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 238) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 237) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 236) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 204) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 235) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 234) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 233) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 232) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 230) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 231) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 225) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 226) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 227) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 228) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 219) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 218) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 210) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 201) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 240) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 242) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 243) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 244) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 245) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 246) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 248) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 250) {
                                        return StringDecoder.Decode("");
                                    }
                                    return StringDecoder.Decode("");
                            }
                    }
            }
        }
    }
}
