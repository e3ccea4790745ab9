/*
 * Holds plain data records: per-bank payment and refund figures, cash denominations per currency,
 * a daily summary, a per-operation ticket and a device status value. DailySummary owns a list of
 * BankEntry objects and DenominationSet owns a list of Denomination objects, and their ToJson
 * methods walk those lists in list order. Every ToJson builds one text by joining decoded
 * fragments with field values, then hands it to Newtonsoft's JToken.Parse. Reset and Clear put an
 * instance back to the values its parameterless constructor sets, so one object can be reused from
 * one operation to the next.
 */
using System;
using System.Collections.Generic;

namespace App.Terminal
{
    /// <summary>
    /// Counts and totals are kept as strings, so no arithmetic happens here; only Set is numeric.
    /// Instances are collected in DailySummary.Banks and written out by DailySummary.ToJson.
    /// </summary>
    class BankEntry
    {
        private String _FUC;
        private String _BankCode;
        private String _PayNum;
        private String _PayTotal;
        private String _RefNum;
        private String _RefTotal;
        private int _Set;

        /// <summary>
        /// MerchantCode reads and writes the _FUC field, which the constructor fills from its first
        /// parameter, fuc.
        /// </summary>
        internal string MerchantCode { get => _FUC; set => _FUC = value; }
        internal string BankCode { get => _BankCode; set => _BankCode = value; }
        internal string PayNum { get => _PayNum; set => _PayNum = value; }
        internal string PayTotal { get => _PayTotal; set => _PayTotal = value; }
        internal string RefNum { get => _RefNum; set => _RefNum = value; }
        internal string RefTotal { get => _RefTotal; set => _RefTotal = value; }
        internal int Set { get => _Set; set => _Set = value; }

        /// <summary>
        /// Values are stored through the properties in parameter order with no checks. A null
        /// string is kept as null, and later string concatenation in DailySummary.ToJson treats it
        /// as empty text.
        /// </summary>
        internal BankEntry(string fuc, string bankcode, string paynum, string paytotal, string refnum, string reftotal, int set)
        {
            this.MerchantCode = fuc;
            this.BankCode = bankcode;
            this.PayNum = paynum;
            this.PayTotal = paytotal;
            this.RefNum = refnum;
            this.RefTotal = reftotal;
            this.Set = set;
        }

        /// <summary>
        /// Every string field gets the same decoded default and Set starts at 0, matching the
        /// defaults DailySummary.Reset gives its own fields.
        /// </summary>
        internal BankEntry()
        {
            this.MerchantCode = StringDecoder.Decode("");
            this.BankCode = StringDecoder.Decode("");
            this.PayNum = StringDecoder.Decode("");
            this.PayTotal = StringDecoder.Decode("");
            this.RefNum = StringDecoder.Decode("");
            this.RefTotal = StringDecoder.Decode("");
            this.Set = 0;
        }
    }
    /// <summary>
    /// Three integers per denomination; ToJson writes them in the order Value, Num, Usable.
    /// </summary>
    class Denomination
    {
        private int _Usable;
        private int _Value;
        private int _Num;

        internal int Usable { get => _Usable; set => _Usable = value; }
        internal int Value { get => _Value; set => _Value = value; }
        internal int Num { get => _Num; set => _Num = value; }

        /// <summary>
        /// Parameter order is value, num, usable, which differs from the order the properties are
        /// declared in, so positional calls must follow this signature.
        /// </summary>
        internal Denomination(int value, int num, int usable)
        {
            _Value = value;
            _Num = num;
            _Usable = usable;
        }
    }
    /// <summary>
    /// Pairs a currency name with its list of denominations. The name is turned into a numeric code
    /// only when ToJson runs.
    /// </summary>
    class DenominationSet
    {
        private string _currency;
        private List<Denomination> _denom;

        internal string Currency { get => _currency; set => _currency = value; }
        internal List<Denomination> Denom { get => _denom; set => _denom = value; }

        /// <summary>
        /// Stores the caller's list reference itself, not a copy, so later changes to that list
        /// show up in ToJson. A null list makes the foreach in ToJson throw NullReferenceException.
        /// </summary>
        internal DenominationSet(List<Denomination> val)
        {
            this._denom = val;
            this._currency = StringDecoder.Decode("");
        }

        internal DenominationSet()
        {
            this._denom = new List<Denomination>();
            this._currency = StringDecoder.Decode("");
        }

        /// <summary>
        /// Assigns a new list instead of emptying the old one, so code still holding the earlier
        /// Denom reference keeps seeing the old items.
        /// </summary>
        internal void Clear()
        {
            _denom = new List<Denomination>();
            _currency = StringDecoder.Decode("");
        }

        /// <summary>
        /// Writes a header holding the currency code, then one item per denomination, then a
        /// closing fragment, and parses the result.
        /// </summary>
        internal Newtonsoft.Json.Linq.JToken ToJson()
        {
            bool first = true;
            // The integer comes from PaymentHelpers.GetCodeForName for the stored currency name;
            // despite its name, total holds that code and no sum.
            int total = PaymentHelpers.GetCodeForName(_currency);
            String jsonString = StringDecoder.Decode("") + total + StringDecoder.Decode("");
            foreach (Denomination denom in _denom)
            {
                // The first flag places the separator before every item except the first. Three
                // denominations give two separators, and an empty list gives header plus closing
                // fragment only.
                if (!first)
                {
                    jsonString += StringDecoder.Decode("-");
                }
                else
                {
                    first = false;
                }
                // Example: items (500, 3, 1) then (1000, 2, 0) are written as 500, 3, 1, a
                // terminator, the separator, then 1000, 2, 0 and a terminator.
                jsonString += StringDecoder.Decode("") + denom.Value + StringDecoder.Decode("") +
                    denom.Num + StringDecoder.Decode("") + denom.Usable + StringDecoder.Decode("|");

            }
            jsonString = jsonString + StringDecoder.Decode("_ż");
            // If the joined text is not valid JSON, JToken.Parse throws a JsonReaderException
            // instead of returning a value, and the exception reaches the caller.
            Newtonsoft.Json.Linq.JToken parsedJson = Newtonsoft.Json.Linq.JToken.Parse(jsonString);
            return parsedJson;
        }


    }
    /// <summary>
    /// Day-level totals: cash payment and refund figures as strings, plus one BankEntry per bank in
    /// Banks.
    /// </summary>
    class DailySummary
    {
        private String _Date;
        private int _Num;

        private String _PayNumCash;
        private String _PayTotalCash;
        private String _RefNumCash;
        private String _RefTotalCash;
        private List<BankEntry> _Banks;
        private int _Set;

        internal string Date { get => _Date; set => _Date = value; }
        internal int Num { get => _Num; set => _Num = value; }
        internal string PayNumCash { get => _PayNumCash; set => _PayNumCash = value; }
        internal string PayTotalCash { get => _PayTotalCash; set => _PayTotalCash = value; }
        internal string RefNumCash { get => _RefNumCash; set => _RefNumCash = value; }
        internal string RefTotalCash { get => _RefTotalCash; set => _RefTotalCash = value; }
        internal List<BankEntry> Banks { get => _Banks; set => _Banks = value; }
        internal int Set { get => _Set; set => _Set = value; }

        internal DailySummary()
        {
            this._Date = StringDecoder.Decode("");
            this._Num = 0;

            // The four cash fields start from a different decoded constant than Date does. Reset
            // uses the same constants, so a fresh object and a reset one write the same text.
            this._PayNumCash = StringDecoder.Decode("1");
            this._PayTotalCash = StringDecoder.Decode("1");
            this._RefNumCash = StringDecoder.Decode("1");
            this._RefTotalCash = StringDecoder.Decode("1");

            this._Banks = new List<BankEntry>();
            this._Set = 0;
        }


        /// <summary>
        /// Mirrors the constructor value for value. Banks gets a new list, so a list obtained
        /// earlier through the Banks property keeps its entries.
        /// </summary>
        internal void Reset()
        {

            this.Date = StringDecoder.Decode("");
            this.Num = 0;

            this.PayNumCash = StringDecoder.Decode("1");
            this.PayTotalCash = StringDecoder.Decode("1");
            this.RefNumCash = StringDecoder.Decode("1");
            this.RefTotalCash = StringDecoder.Decode("1");

            this.Banks = new List<BankEntry>();
            this.Set = 0;

        }

        internal Newtonsoft.Json.Linq.JToken ToJson()
        {

            bool first = true;
            // Header order is Date, Num, PayNumCash, PayTotalCash, RefNumCash, RefTotalCash.
            // Reordering these lines changes the order of fields in the parsed output.
            String jsonString = StringDecoder.Decode("") + this._Date + StringDecoder.Decode("") +
                this._Num + StringDecoder.Decode("") + this.PayNumCash + StringDecoder.Decode("") +
                this.PayTotalCash + StringDecoder.Decode("") + this.RefNumCash + StringDecoder.Decode("") +
                this.RefTotalCash + StringDecoder.Decode("");


            // Banks are written in list order, with the same first-item separator rule as
            // DenominationSet.ToJson: two banks give one separator, and no banks gives no bank
            // items at all.
            foreach (BankEntry bank in this.Banks)
            {
                if (!first)
                {
                    jsonString += StringDecoder.Decode("-");
                }
                else
                {
                    first = false;
                }
                // BankCode comes before MerchantCode here, the reverse of the BankEntry
                // constructor's parameter order. The full order is BankCode, MerchantCode, PayNum,
                // PayTotal, RefNum, RefTotal, Set, then the item terminator.
                jsonString += StringDecoder.Decode("") + bank.BankCode + StringDecoder.Decode("") + bank.MerchantCode + StringDecoder.Decode("") +
                    bank.PayNum + StringDecoder.Decode("") + bank.PayTotal + StringDecoder.Decode("") + bank.RefNum + StringDecoder.Decode("") +
                    bank.RefTotal + StringDecoder.Decode("") + bank.Set + StringDecoder.Decode("|");

            }
            // As in DenominationSet.ToJson, a closing fragment is appended after the loop, and
            // Parse throws if the result is not valid JSON.
            jsonString = jsonString + StringDecoder.Decode("_ż");
            Newtonsoft.Json.Linq.JToken parsedJson = Newtonsoft.Json.Linq.JToken.Parse(jsonString);
            return parsedJson;
        }
    }
    /// <summary>
    /// One operation's data: card and application fields, merchant fields, and several integer
    /// amounts. Amounts are stored as given; nothing here checks that AmountTotal matches the other
    /// amounts.
    /// </summary>
    class TicketRecord
    {
        private String _Aid;
        private int _AmountCashDispense;
        private int _AmountEmvDispense;
        private int _AmountCash;
        private int _AmountTotal;
        private int _AmountEmv;
        private String _AppLbl;
        private String _ARC;
        private String _AuthNum;
        private String _BIN;
        private String _CardHolder;
        private String _CommerceBcode;
        private String _CommerceFuc;
        private String _CommerceCity;
        private String _CommerceName;
        private char _Contactless;
        private int _CurrCode;
        private String _Date;
        private String _DDF;
        private char _EntryMode;
        private String _HCP;
        private int _OpNum;
        private char _OpType;
        private String _PAN;
        private int _Set;
        private String _Text;
        private String _TransId;
        private char _VerifMode;
        private int _State;

        private String _BillNumber;
        private int _Auto;

        internal string ApplicationId { get => _Aid; set => _Aid = value; }
        internal int AmountCashDispense { get => _AmountCashDispense; set => _AmountCashDispense = value; }
        internal int AmountEmvDispense { get => _AmountEmvDispense; set => _AmountEmvDispense = value; }
        internal int AmountCash { get => _AmountCash; set => _AmountCash = value; }
        internal int AmountTotal { get => _AmountTotal; set => _AmountTotal = value; }
        internal int AmountEmv { get => _AmountEmv; set => _AmountEmv = value; }
        internal string AppLbl { get => _AppLbl; set => _AppLbl = value; }
        internal string AuthResponseCode { get => _ARC; set => _ARC = value; }
        internal string AuthNum { get => _AuthNum; set => _AuthNum = value; }
        internal string CardBin { get => _BIN; set => _BIN = value; }
        internal string CardHolder { get => _CardHolder; set => _CardHolder = value; }
        internal string CommerceBcode { get => _CommerceBcode; set => _CommerceBcode = value; }
        internal string CommerceFuc { get => _CommerceFuc; set => _CommerceFuc = value; }
        internal string CommerceCity { get => _CommerceCity; set => _CommerceCity = value; }
        internal string CommerceName { get => _CommerceName; set => _CommerceName = value; }
        internal char Contactless { get => _Contactless; set => _Contactless = value; }
        internal int CurrCode { get => _CurrCode; set => _CurrCode = value; }
        internal string Date { get => _Date; set => _Date = value; }
        internal string DataDefinitionFile { get => _DDF; set => _DDF = value; }
        internal char EntryMode { get => _EntryMode; set => _EntryMode = value; }
        internal string CardholderProfile { get => _HCP; set => _HCP = value; }
        internal int OpNum { get => _OpNum; set => _OpNum = value; }
        internal char OpType { get => _OpType; set => _OpType = value; }
        internal string CardNumber { get => _PAN; set => _PAN = value; }
        internal int Set { get => _Set; set => _Set = value; }
        internal string Text { get => _Text; set => _Text = value; }
        internal string TransId { get => _TransId; set => _TransId = value; }
        internal char VerifMode { get => _VerifMode; set => _VerifMode = value; }
        internal int State { get => _State; set => _State = value; }
        internal string BillNumber { get => _BillNumber; set => _BillNumber = value; }
        internal int Auto { get => _Auto; set => _Auto = value; }

        /// <summary>
        /// Sets the same values as the constructor: strings to the decoded default, ints to 0 and
        /// char flags to a space.
        /// </summary>
        internal void Reset()
        {
            this.ApplicationId = StringDecoder.Decode("");
            this.AmountEmv = 0;
            this.AppLbl = StringDecoder.Decode("");
            this.AuthResponseCode = StringDecoder.Decode("");
            this.AuthNum = StringDecoder.Decode("");
            this.CardBin = StringDecoder.Decode("");
            this.CardHolder = StringDecoder.Decode("");
            this.CommerceBcode = StringDecoder.Decode("");
            this.CommerceCity = StringDecoder.Decode("");
            this.CommerceFuc = StringDecoder.Decode("");
            this.CommerceName = StringDecoder.Decode("");
            this.Contactless = ' ';
            this.CurrCode = 0;
            this.Date = StringDecoder.Decode("");
            this.DataDefinitionFile = StringDecoder.Decode("");
            this.EntryMode = ' ';
            this.CardholderProfile = StringDecoder.Decode("");
            this.OpNum = 0;
            this.OpType = ' ';
            this.CardNumber = StringDecoder.Decode("");
            this.Set = 0;
            this.Text = StringDecoder.Decode("");
            this.TransId = StringDecoder.Decode("");
            this.VerifMode = ' ';
            this.AmountCashDispense = 0;
            this.AmountEmvDispense = 0;
            this.AmountCash = 0;
            this.AmountTotal = 0;
            this.State = 0;
            this.BillNumber = StringDecoder.Decode("");
            this.Auto = 0;
        }

        /// <summary>
        /// Writes every field in the order shown except BillNumber and Auto, which only
        /// ToJsonSummary carries. Char fields go in as their single character, so a reset record
        /// contributes a space for each of them.
        /// </summary>
        internal Newtonsoft.Json.Linq.JToken ToJson()
        {
            String jsonString = StringDecoder.Decode("") + ApplicationId + StringDecoder.Decode("") +
            AmountCash + StringDecoder.Decode("") + AmountEmv + StringDecoder.Decode("") +
            AmountCashDispense + StringDecoder.Decode("") + AmountEmvDispense + StringDecoder.Decode("") +
            AmountTotal + StringDecoder.Decode("") + AppLbl + StringDecoder.Decode("") +
            AuthResponseCode + StringDecoder.Decode("") + AuthNum + StringDecoder.Decode("") +
            CardBin + StringDecoder.Decode("") + CardHolder + StringDecoder.Decode("") +
            CommerceBcode + StringDecoder.Decode("") + CommerceCity + StringDecoder.Decode("") +
            CommerceFuc + StringDecoder.Decode("") + CommerceName + StringDecoder.Decode("") +
            Contactless + StringDecoder.Decode("") + CurrCode + StringDecoder.Decode("") +
            Date + StringDecoder.Decode("") + DataDefinitionFile + StringDecoder.Decode("") +
            EntryMode + StringDecoder.Decode("") + CardholderProfile + StringDecoder.Decode("") +
            OpNum + StringDecoder.Decode("") + OpType + StringDecoder.Decode("") +
            CardNumber + StringDecoder.Decode("") + Set + StringDecoder.Decode("") +
            State + StringDecoder.Decode("") + Text + StringDecoder.Decode("") +
            TransId + StringDecoder.Decode("") + VerifMode + StringDecoder.Decode(" ż");
            Newtonsoft.Json.Linq.JToken parsedJson = Newtonsoft.Json.Linq.JToken.Parse(jsonString);
            return parsedJson;
        }
        /// <summary>
        /// A short form: BillNumber, AmountCash, AmountEmv, AmountCashDispense, AmountEmvDispense,
        /// AmountTotal, CurrCode and Auto, then the same closing fragment as ToJson.
        /// </summary>
        internal Newtonsoft.Json.Linq.JToken ToJsonSummary()
        {
            String jsonString = StringDecoder.Decode("") + BillNumber + StringDecoder.Decode("") +
            AmountCash + StringDecoder.Decode("") + AmountEmv + StringDecoder.Decode("") +
            AmountCashDispense + StringDecoder.Decode("") + AmountEmvDispense + StringDecoder.Decode("") +
            AmountTotal + StringDecoder.Decode("") + CurrCode + StringDecoder.Decode("") +
            Auto + StringDecoder.Decode(" ż");
            Newtonsoft.Json.Linq.JToken parsedJson = Newtonsoft.Json.Linq.JToken.Parse(jsonString);
            return parsedJson;
        }

        /// <summary>
        /// Sets each backing field directly to the same values Reset assigns through the
        /// properties.
        /// </summary>
        internal TicketRecord()
        {
            _Aid = StringDecoder.Decode("");
            _AmountEmv = 0;
            _AppLbl = StringDecoder.Decode("");
            _ARC = StringDecoder.Decode("");
            _AuthNum = StringDecoder.Decode("");
            _BIN = StringDecoder.Decode("");
            _CardHolder = StringDecoder.Decode("");
            _CommerceBcode = StringDecoder.Decode("");
            _CommerceCity = StringDecoder.Decode("");
            _CommerceFuc = StringDecoder.Decode("");
            _CommerceName = StringDecoder.Decode("");
            _Contactless = ' ';
            _CurrCode = 0;
            _Date = StringDecoder.Decode("");
            _DDF = StringDecoder.Decode("");
            _EntryMode = ' ';
            _HCP = StringDecoder.Decode("");
            _OpNum = 0;
            _OpType = ' ';
            _PAN = StringDecoder.Decode("");
            _Set = 0;
            _Text = StringDecoder.Decode("");
            _TransId = StringDecoder.Decode("");
            _VerifMode = ' ';
            _AmountCashDispense = 0;
            _AmountEmvDispense = 0;
            _AmountCash = 0;
            _AmountTotal = 0;
            _State = 0;
            _BillNumber = StringDecoder.Decode("");
            _Auto = 0;
        }

    }

    /// <summary>
    /// Wraps a single integer status, 0 by default and after Reset.
    /// </summary>
    class DeviceState
    {
        private int _DeviceStatus;

        internal int DeviceStatus { get => _DeviceStatus; set => _DeviceStatus = value; }

        internal DeviceState(int val)
        {
            this._DeviceStatus = val;
        }
        internal DeviceState()
        {
            this._DeviceStatus = 0;
        }

        internal void Reset()
        {
            this._DeviceStatus = 0;
        }

        /// <summary>
        /// The only field value written is the status integer; for example, after Reset the integer
        /// 0 sits between the two decoded fragments.
        /// </summary>
        internal Newtonsoft.Json.Linq.JToken ToJson()
        {
            String jsonString = StringDecoder.Decode("") + this._DeviceStatus + StringDecoder.Decode("");
            Newtonsoft.Json.Linq.JToken parsedJson = Newtonsoft.Json.Linq.JToken.Parse(jsonString);
            return parsedJson;
        }
    }
}
