/*
 * Holds the shared static state and code tables for a payment flow built on the MimeVio library,
 * and forwards library events to registered callbacks. Each Raise method tests one bit of
 * library.CallbackFlags at a ButtonFlags position and calls into library.callbacks only when that
 * test passes, so library must be assigned before any of them runs. A set of JSON helpers builds
 * and reads Newtonsoft JToken objects, including status objects. PaymentOperation holds one
 * payment's amounts, in hundredths, and its flags. FileLogger appends timestamped lines to a file
 * beside the assembly, filtered by a level fixed when it is built.
 */
using System;
using System.Linq;
using MimeVio;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Reflection;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using System.Windows;
using System.IO;
using System.Windows.Controls;

namespace App.Dialogs
{
  /// <summary>
  /// Static holder: all fields are shared process-wide, so every caller sees the same form,
  /// operation, totals and library.
  /// </summary>
  class PaymentBridge
  {
    internal static PaymentDialog form;
    public static bool closeApp = false;
    public static int closeCode = 9;
    public static bool mock_form = false;

    public static MimeVio.Total totals = null;
    public static PaymentOperation operation = null;
    /// <summary>
    /// Inside PaymentBridge the name Ticket resolves to the nested constant class below, not
    /// MimeVio.Ticket, so this field has that nested type; code that needs the library ticket
    /// writes MimeVio.Ticket in full.
    /// </summary>
    public static Ticket ticket = null;
    /// <summary>
    /// Starts as Message.SAIMAPAY_ERROR and is overwritten by RaiseErrorCallback before its flag
    /// check, so it records the latest error even when error callbacks are disabled.
    /// </summary>
    internal static MimeVio.Message LastMessage = Message.SAIMAPAY_ERROR;

    /// <summary>
    /// Every Raise method and PaymentOperation.toString dereference this without a null check, so
    /// it must be set before they run. FileLogger checks it for null.
    /// </summary>
    public static MimeVio.ZenviTia library;

    public class Debug
    {
      public const int SAIMAPAY = 4;
      public const int SAFEPAY = 5;
    }

    /// <summary>
    /// Daemon state codes; each class below is a separate code space, so equal numbers in different
    /// classes are unrelated.
    /// </summary>
    public class State
    {
      public const int SLEEP = 0;
      public const int OPERATION = 1;
      public const int CANCEL = 2;
      public const int SAFE_PAY = 3;
      public const int UPD_OPER = 4;
      public const int CASHSECURE = 5;
    }

    /// <summary>
    /// Sub-state codes in numbered bands: payments and refunds from 1, cancel 20, updates from 30,
    /// and SafePay commands from 51.
    /// </summary>
    public class StateType
    {
      public const int PAY_EMV = 1;
      public const int PAY_CASH = 2;
      public const int REFUND_EMV = 3;
      public const int REFUND_CASH = 4;
      public const int TOTAL = 5;
      public const int PRINT_TRANS = 6;
      public const int END_PAY_CASH = 7;
      public const int CANCEL = 20;
      public const int UPD_CASH = 30;
      public const int UPD_EMV = 31;
      public const int UPD_STOP = 32;
      public const int SP_START_COLLECT = 51;
      public const int SP_STOP_COLLECT = 52;
      public const int SP_OPEN_NR = 53;
      public const int SP_RELEASE_CASSETTE_A = 54;
      public const int SP_RELEASE_CASSETTE_B = 55;
      public const int SP_STATUS = 56;
      public const int SP_FULL_STATUS = 57;
      public const int SP_DUMP_ALL = 58;
      public const int SP_DUMP_BASE = 59;
      public const int SP_DUMP_WORK = 60;
      public const int SP_DUMP_AMOUNT = 61;
      public const int SP_DISPENSE_AMOUNT = 62;
    }

    public class Action
    {
      public const String OPER = "oper";
      public const String SAFEPAY = "saimapay";
      public const String CASHSECURE = "cashsecure";
      public const String CANCEL = "cancel";
      public const String UPDATE_OPER = "updoper";
    }

    /// <summary>
    /// PAY and INPUT_EMV share the value 1 but belong to different fields, type versus input.
    /// NUM_INPUTS equals INPUT_CASH, and ResetAll uses it as the default input.
    /// </summary>
    public class Oper
    {
      public const int PAY = 1;
      public const int REFUND = 2;
      public const int TOTAL = 3;
      public const int PRINT_TRANS = 4;
      public const int INPUT_EMV = 1;
      public const int INPUT_CASH = 2;
      public const int NUM_INPUTS = 2;
      public const int AUTO_EXCHANGE = 1;
      public const int NOT_AUTO_EXCHANGE = 2;
    }

    public class Update
    {
      public const int EMV = 1;
      public const int CASH = 2;
    }

    /// <summary>
    /// Command numbers run 1 to 7, matching NUM_COMMANDS. The SP_ values form a separate index set
    /// with gaps, for example nothing is named 4, 5, 10, 11 or 15.
    /// </summary>
    public class SafePay
    {
      public const int START_COLLECT = 1;
      public const int STOP_COLLECT = 2;
      public const int OPEN_COVER = 3;
      public const int RELEASE_CASSETTE = 4;
      public const int DISPENSE_AMOUNT = 5;
      public const int DUMP = 6;
      public const int INVENTORY = 7;

      public const int NUM_COMMANDS = 7;

      public const int SP_IS_OPEN = 0;
      public const int SP_DISPENSE_ACTIVE = 1;
      public const int SP_DEPOSIT_ACTIVE = 2;
      public const int SP_DEPOSIT_FIXED = 3;
      public const int SP_FRONT_CASSETTE = 6;
      public const int SP_REAR_CASSETTE = 7;
      public const int SP_COIN_RUNNING = 8;
      public const int SP_UNFIXED_DEPOSITS_AVAILABLE = 9;
      public const int SP_URGENT_MESSAGE = 12;
      public const int SP_FULL_STATUS = 13;
      public const int SP_EMPTY_STATUS = 14;
      public const int SP_NOTE_ERROR = 16;
      public const int SP_JAMMING_NOTES_FEEDING_MECHANISM = 17;
      public const int SP_JAMMING_NOTES_TRANSITION = 18;
      public const int SP_GENERAL_NOTE_ERROR = 19;
      public const int SP_NOTE_READER_ERROR = 20;
      public const int SP_NOTE_LIBRARY_ERROR = 21;
      public const int SP_UNKNOWN = 22;
      public const int SP_GENERAL_NOTE_READER_ERROR = 23;
      public const int SP_COIN_ERROR = 24;
      public const int SP_ERROR_PAYING_OUT = 25;
      public const int SP_JAMMING_COINS = 26;
      public const int SP_GENERAL_COIN_ERROR = 27;
      public const int SP_INTERNAL_ERROR = 28;
      public const int SP_ERROR_INTERNAL_RESOURCES = 29;
      public const int SP_NOVRAM_BATTERY_FAILURE = 30;
      public const int SP_CONFIGURATION_ERROR = 31;
    }
    
    public class Ticket
    {
      public const int ACCEPT = 1;
      public const int DENY = 2;
      public const int CANCEL = 3;
    }

    /// <summary>
    /// Message codes grouped by hundreds: MSG1xx errors, MSG2xx transaction progress, MSG3xx card
    /// terminal results and MSG4xx cash device events and alerts.
    /// </summary>
    public class Status
    {
      public const String ERROR_DAEMON_BUSY = "MSG100";
      public const String ERROR_DAEMON_SLEEP = "MSG101";
      public const string ERROR_INPUT_PARAM = "MSG102";
      public const string ERROR_PARAM_UNAVAILABLE = "MSG103";
      public const string ERROR_STATE_UNAVAILABLE = "MSG104";
      public const string ERROR_TRANSACTION_ACCEPT = "MSG105";
      public const string ERROR_TRANSACTION_CANCEL = "MSG106";
      public const string ERROR_OPENING_CASH = "MSG107";
      public const string ERROR_TRANSACTION_TOTAL = "MSG108";
      public const string ERROR_TRANSACTION_PRINT_TOTAL = "MSG109";
      public const string ERROR_SAFE_PAY = "MSG110";
      public const string ERROR_SAFE_PAY_PARAM_UNAVAILABLE = "MSG111";
      public const string ERROR_COMUNICATION_WITH_GW = "MSG112";
      public const string ERROR_TRANSACTION_CANCEL_BY_SERVICE = "MSG113";
      public const string ERROR_FRAUD_HOPPER = "MSG114";
      public const string ERROR_FRAUD_NOTE = "MSG115";
      public const string ERROR_FRAUD = "MSG116";

      public const string ERROR_HAS_NOT_ENTER_AMOUNT = "MSG120";
      public const string ERROR_CASH_NOT_READY = "MSG121";
      public const string ERROR_EMV_NOT_READY = "MSG122";
      public const string ERROR_CASH_DISABLED = "MSG123";
      public const string ERROR_EMV_DISABLED = "MSG124";

      public const string TRANSACTION_CASH_START_PAY = "MSG200";
      public const string TRANSACTION_CASH_START_REFUND = "MSG201";      
      public const string TRANSACTION_START_TOTAL = "MSG203";
      public const string TRANSACTION_START_PRINT_TRANS = "MSG204";
      public const string TRANSACTION_READY = "MSG210";
      public const string TRANSACTION_RECOVERY = "MSG211";
      public const string TRANSACTION_UPDATE_AMOUNT_CASH = "MSG230";
      public const string TRANSACTION_UPDATE_AMOUNT_EMV = "MSG231";
      public const string TRANSACTION_UPDATE_AMOUNT = "MSG232";
      public const string TRANSACTION_UPDATE = "MSG233";
      public const string TRANSACTION_DISPENSE_AMOUNT = "MSG234";
      public const string TRANSACTION_END_PAY = "MSG235";
      public const string TRANSACTION_DISPENSING_AMOUNT = "MSG236";
      public const string TRANSACTION_ACCEPT = "MSG250";
      public const string TRANSACTION_CANCEL = "MSG251";
      public const string TRANSACTION_CANCEL_BY_SERVICE = "MSG252";
      public const string TRANSACTION_TOTAL = "MSG253";
      public const string TRANSACTION_PRINT_TRANS = "MSG254";

      public const string SAIMAPAY_MSG = "MSG300";
      public const string SAIMAPAY_START_PAY = "MSG301";
      public const string SAIMAPAY_START_REFUND = "MSG302";
      public const string SAIMAPAY_START_TOTAL = "MSG303";
      public const string SAIMAPAY_START_PRINT_TRANS = "MSG304";
      public const string SAIMAPAY_ACCEPT = "MSG310";
      public const string SAIMAPAY_DENY = "MSG311";
      public const string SAIMAPAY_ERROR = "MSG312";
      public const string SAIMAPAY_CANCEL = "MSG313";
      public const string SAIMAPAY_TOTAL = "MSG314";
      public const string SAIMAPAY_PRINT_TRANS = "MSG315";
      public const string SAIMAPAY_COMM_TOUT = "MSG320";
      public const string SAIMAPAY_COMM_UNK_CMD = "MSG321";
      public const string SAIMAPAY_COMM_ERROR = "MSG322";
      public const string SAIMAPAY_TRANS_DENIED = "MSG323";
      public const string SAIMAPAY_TRANS_NOT_FIN = "MSG324";
      public const string SAIMAPAY_EXCEPTION = "MSG325";
      public const string SAIMAPAY_INPUT_PARAMS = "MSG326";
      public const string SAIMAPAY_VERSION_NAK = "MSG327";
      public const string SAIMAPAY_PAYING = "MSG330";

      public const string SAFEPAY_STARTED_COLLECT = "MSG400";
      public const string SAFEPAY_STOPPED_COLLECT = "MSG401";
      public const string SAFEPAY_OPEN_COVER = "MSG402";
      public const string SAFEPAY_RELEASE_CASSETTE_A = "MSG403";
      public const string SAFEPAY_RELEASE_CASSETTE_B = "MSG404";
      public const string SAFEPAY_INVENTORY = "MSG405";
      public const string SAFEPAY_DISPENSE_AMOUNT = "MSG406";
      public const string SAFEPAY_DUMP_WORK_A = "MSG407";
      public const string SAFEPAY_DUMP_BASE_A = "MSG408";
      public const string SAFEPAY_DUMP_ALL_A = "MSG409";
      public const string SAFEPAY_DUMP_AMOUNT_A = "MSG410";
      public const string SAFEPAY_DUMP_WORK_B = "MSG411";
      public const string SAFEPAY_DUMP_BASE_B = "MSG412";
      public const string SAFEPAY_DUMP_ALL_B = "MSG413";
      public const string SAFEPAY_DUMP_AMOUNT_B = "MSG414";
      public const string SAFEPAY_DISPENSE_EXCHANGE = "MSG415";
      public const string SAFEPAY_DISPENSE_EXCHANGE_LOW = "MSG416";
      public const string SAFEPAY_DISPENSE_EXCHANGE_HIGH = "MSG417";
      public const string SAFEPAY_INVENTORY_DISPENSABLE = "MSG418";
      public const string SAFEPAY_DISPENSE_PICKUP = "MSG419";
      public const string SAFEPAY_STOPPED_COLLECT_EXCHANGE = "MSG420";
      public const string SAFEPAY_RESET_LEVEL_COINS = "MSG421";
      public const string SAFEPAY_RESET = "MSG422";

      public const string SAFEPAY_URGENT_MSG = "MSG450";
      public const string SAFEPAY_NOTE_HELD_IN_BEZEL = "MSG451";
      public const string SAFEPAY_STACKER_FULL = "MSG452";
      public const string SAFEPAY_JAMMED = "MSG453";
      public const string SAFEPAY_CASHBOX_REMOVED = "MSG454";
      public const string SAFEPAY_NOTE_PATH_OPEN = "MSG455";
      public const string SAFEPAY_UNSAFE_NOTE_JAM = "MSG456";
      public const string SAFEPAY_SAFE_NOTE_JAM = "MSG457";
      public const string SAFEPAY_ERROR_DURING_PAYOUT = "MSG458";
      public const string SAFEPAY_COIN_MECH_JAMMED = "MSG459";
      public const string SAFEPAY_JAM_RECOVERY = "MSG460";
      public const string SAFEPAY_AUTO_RESET = "MSG461";
    }

    #region WrapperRemoteLib

    /// <summary>
    /// Bit positions 0 to 7 inside library.CallbackFlags, one per Raise method; MaxFlagIndex is the
    /// count of positions.
    /// </summary>
    internal class ButtonFlags
    {
      internal const int MaxFlagIndex = 8;
      internal const int CollectFlag = 0;
      internal const int InventoryFlag = 1;
      internal const int TicketFlag = 2;
      internal const int ErrorFlag = 3;
      internal const int UrgentFlag = 4;
      internal const int TotalsFlag = 5;
      internal const int CswsFlag = 6;
      internal const int ButtonFlag = 7;
    }


    /// <summary>
    /// Renders x in binary, left-padded to eight characters, and reads the character at index 7 -
    /// y, which is bit y counted from the least significant end. For example, x = 5 gives
    /// "00000101", so y = 0 reads index 7 and y = 1 reads index 6. The result is true when that
    /// character equals the StringDecoder.Decode result.
    /// </summary>
    internal static bool IsBitSet(int x, int y)
    {
      string bits = Convert.ToString(x, 2).PadLeft(8, '0');
      if (bits.ElementAt(7 - y).ToString() == StringDecoder.Decode("0"))
      {
        return true;
      }
      return false;
    }

    internal static void RaiseCollectCallback(int x)
    {
      // Returns silently when the collect bit fails, so the event is dropped rather than queued.
      if (!IsBitSet(library.CallbackFlags, ButtonFlags.CollectFlag))
      {
        return;
      }

      library.callbacks.handleCollectCallback(x);
    }

    /// <summary>
    /// Passes on only the non-null entries. The first loop counts them to size the array and the
    /// second copies them in order, for example [a, null, b] becomes [a, b]. A fully null input
    /// yields an empty array.
    /// </summary>
    internal static void RaiseInventoryCallback(Denomination[] x)
    {
      if (IsBitSet(library.CallbackFlags, ButtonFlags.InventoryFlag))
      {
        int k = 0;
        int j = 0;

        foreach (Denomination den in x)
        {
          if (den != null)
            ++k;
        }

        Denomination[] presentDenominations = new Denomination[k];

        foreach (Denomination den in x)
        {
          if (den != null)
          {
            presentDenominations[j] = den;
            ++j;
          }
        }

        PaymentBridge.library.callbacks.handleInventoryCallback(presentDenominations);
      }
    }

    internal static void RaiseTicketOkCallback(MimeVio.Ticket x)
    {
      // The pending command is cleared before the flag test, so a ticket result always ends the
      // pending command even when ticket callbacks are disabled.
      library.Connection.pendingCommand = "";

      if (!IsBitSet(library.CallbackFlags, ButtonFlags.TicketFlag))
      {
        return;
      }             

      library.callbacks.handleTicketOKCallback(x);
    }

    internal static void RaiseErrorCallback(Message x)
    {
      LastMessage = x;

      if (!IsBitSet(library.CallbackFlags, ButtonFlags.ErrorFlag))
      {
        return;
      }

      library.callbacks.handleErrorCallback(x);
    }

    internal static void RaiseUrgentMessage(String x)
    {
      if (!IsBitSet(library.CallbackFlags, ButtonFlags.UrgentFlag))
      {
        return;
      }

      library.callbacks.handleUrgentMessage(x);
    }

    internal static void RaiseTotalsCallback(Total x)
    {
      if (!IsBitSet(library.CallbackFlags, ButtonFlags.TotalsFlag))
      {
        return;
      }

      library.callbacks.handleTotalsCallback(x);
    }

    /// <summary>
    /// Sends two CSWS callbacks back to back: first the given text, then the library's IsBusy value
    /// as text, so the handler receives the busy state right after every message.
    /// </summary>
    internal static void RaiseCswsCallback(String x)
    {
      if (IsBitSet(library.CallbackFlags, ButtonFlags.CswsFlag))
      {
         library.callbacks.handleCSWSCallback(x);
         library.callbacks.handleCSWSCallback(library.IsBusy.ToString());
      }
    }

    internal static void RaiseButtonPressed(int x)
    {
      if (!IsBitSet(library.CallbackFlags, ButtonFlags.ButtonFlag))
      {
        return;
      }

      library.callbacks.handleButtonPressed(x);
    }

    #endregion WrapperRemoteLib

    #region FuncionesJson

    /// <summary>
    /// Encodes the GDI bitmap as BMP into memory and loads that into a WPF BitmapImage.
    /// </summary>
    public static BitmapImage ConvertImage(System.Drawing.Bitmap x)
    {
      MemoryStream ms = new MemoryStream();
      x.Save(ms, ImageFormat.Bmp);

      BitmapImage image = new BitmapImage();
      image.BeginInit();
      // Save leaves the stream position at the end; rewinding lets BitmapImage read the data from
      // the start.
      ms.Seek(0, SeekOrigin.Begin);
      // The stream stays referenced by StreamSource and is not disposed here.
      image.StreamSource = ms;
      image.EndInit();

      return image;
    }

    /// <summary>
    /// Each newToken overload joins fixed StringDecoder fragments with its arguments into JSON text
    /// and parses it, so text that is not valid JSON makes JToken.Parse throw.
    /// </summary>
    public static JToken newToken()
    {
      return JToken.Parse(StringDecoder.Decode("yż"));
    }

    public static JToken newToken(String x, int y)
    {
      return JToken.Parse(StringDecoder.Decode("yģ") + x + StringDecoder.Decode(" Ļ") + y + StringDecoder.Decode("|"));
    }

    public static JToken newToken(String x, char y)
    {
      return JToken.Parse(StringDecoder.Decode("yģ") + x + StringDecoder.Decode("!ĸȣ") + y + StringDecoder.Decode(" ż"));
    }

    public static JToken newToken(String x, String y)
    {
      return JToken.Parse(StringDecoder.Decode("yģ") + x + StringDecoder.Decode("!ĸȣ") + y + StringDecoder.Decode(" ż"));
    }

    /// <summary>
    /// Parses the base object first and then assigns y under key x, so y is attached as a token
    /// instead of being spliced into text.
    /// </summary>
    public static JToken newToken(String x, JToken y)
    {
      JToken obj = JToken.Parse(StringDecoder.Decode("yż"));
      obj[x] = y;
      return obj;
    }

    /// <summary>
    /// Returns x.Root rather than x, so when x is nested the caller gets the top of the whole tree.
    /// </summary>
    public static JToken setInt2Token(JToken x, String y, int z)
    {
      x[y] = z;
      return x.Root;
    }

    public static JToken setString2Token(JToken x, String y, String z)
    {
      x[y] = z;
      return x.Root;
    }

    /// <summary>
    /// Merges z into an existing value under key y by text. Both tokens are serialized compactly,
    /// the last character of the old one and the first character of the new one are removed, and
    /// the rest is joined with a StringDecoder separator and reparsed. For example, {"a":1} and
    /// {"b":2} give {"a":1, then the separator, then "b":2}. If there is no value under y, z is
    /// stored as is. Unlike the set helpers above, it returns x, not its root.
    /// </summary>
    public static JToken setToken2Token(JToken x, String y, JToken z)
    {
      JToken tokenStr = x[y];
      if (tokenStr != null)
      {
        String s1 = tokenStr.ToString(Newtonsoft.Json.Formatting.None);
        String s2 = z.ToString(Newtonsoft.Json.Formatting.None);

        String ss = StringDecoder.Decode("");
        ss = s1.Substring(0, s1.Length - 1);
        ss = ss + StringDecoder.Decode("-") + s2.Substring(1);

        JToken tokenStr2 = JToken.Parse(ss);
        x[y] = tokenStr2;
        return x;
      }
      x[y] = z;
      return x;
    }

    public static JToken getT2Token(JToken x, String y)
    {
      return x.Value<JToken>(y);
    }

    /// <summary>
    /// Any conversion error is swallowed and the StringDecoder fallback text is returned instead.
    /// </summary>
    public static String getT2String(JToken x, String y)
    {
      try { 
        return x.Value<String>(y);
      }
      catch (Exception ex)
      {
        return StringDecoder.Decode("");
      }
    }

    public static JArray getT2StringArray(JToken x, String y)
    {
      return x.Value<JArray>(y);
    }

    /// <summary>
    /// Returns -1 when the value cannot be converted to int, so callers cannot tell that case apart
    /// from a stored -1.
    /// </summary>
    public static int getT2Int(JToken x, String y)
    {
      try
      {
        return x.Value<int>(y);
      }
      catch (Exception ex)
      {
        return -1;
      }
    }

    /// <summary>
    /// Builds a status object from code x followed by a fixed fragment. setStatusMsg does the same
    /// with message y added after the code.
    /// </summary>
    public static JToken setStatusOnly(String x)
    {
      return JToken.Parse(StringDecoder.Decode("") + x + StringDecoder.Decode("!ſɼ"));
    }

    /// <summary>
    /// Both this helper and setStatusBusy wrap setStatusOnly with a fixed StringDecoder code.
    /// </summary>
    public static JToken setStatusErrorInputParam()
    {
      return setStatusOnly(StringDecoder.Decode(""));
    }

    public static JToken setStatusMsg(String x, String y)
    {
      return JToken.Parse(StringDecoder.Decode("") + x + StringDecoder.Decode("") + y + StringDecoder.Decode("!ſɼ"));
    }

    public static JToken setStatusBusy()
    {
      return setStatusOnly(StringDecoder.Decode(""));
    }

    public class CashSecure
    {
    }

    #endregion FuncionesJson

  }

  /// <summary>
  /// State of one payment: the amount due and the amounts paid by card and cash are kept in
  /// hundredths of the currency unit, along with progress and option flags.
  /// </summary>
  internal class PaymentOperation
  {
    private double paymentAmount;

    public String message = "";
    internal String ticketText = "";
    public String billNum;
    public int currency;
    public String type;
    public int input;
    public int autoOK;
    public Boolean noEMV = true;
    public Boolean paid;
    private int cashAmountPaid, emvAmountPaid;
    public Boolean started;
    internal Boolean isFlagged;
    public Boolean updoper;
    public Boolean cancel;
    public Boolean stopPayment;
    public Boolean noCash;
    public Boolean noChange;
    internal Boolean noReceipt;

    public MimeVio.Ticket ticket;
    internal String extraText = "";
    internal int ticketState;
    internal String statusText = "";
    internal Boolean isLocked;
    internal Boolean isClosed;

    /// <summary>
    /// amount is an int in hundredths, stored in the double amount_total. Paid amounts start at
    /// zero.
    /// </summary>
    public PaymentOperation(String bill, int cur, int amount, String t)
    {           
      billNum = bill;
      currency = cur;
      type = t;
      amount_total = amount;
      cashAmountPaid = 0;
      emvAmountPaid = 0;
      paid = false;
      updoper = false;
    }

    /// <summary>
    /// Returns every field to its default, including bill, amount and ticket, unlike reset, which
    /// keeps the bill data and clears only progress.
    /// </summary>
    internal void ResetAll()
    {
      billNum = "";
      currency = 978;//EUR
      type = "0";
      // NUM_INPUTS (2) is not one of the single inputs handled below, but getTipoPago still maps
      // it to the same result as cases 1 and 2.
      input = PaymentBridge.Oper.NUM_INPUTS;
      message = "";
      autoOK = PaymentBridge.Oper.AUTO_EXCHANGE;
      paid = false;
      paymentAmount = 0;
      cashAmountPaid = 0;
      emvAmountPaid = 0;
      started = false;
      updoper = false;
      cancel = false;
      stopPayment = false;
      noCash = false;
      noChange = false;
      noReceipt = false;
      ticketText = "";
      noEMV = true;
      ticket = null;
      statusText = "";
      ticketState = 0;
      extraText = "";
      isLocked = false;
      isClosed = false;
    }

    public double amount_total
    {
      get { return paymentAmount; }
      set { paymentAmount = value; }
    }

    /// <summary>
    /// Converts hundredths to units, for example 1250 gives 12.5.
    /// </summary>
    public double amountDouble()
    {
      return amount_total / 100.0;
    }

    public int amount_cash
    {
      get { return cashAmountPaid; }
      set { cashAmountPaid = value; }
    }

    public int amount_emv
    {
      get { return emvAmountPaid; }
      set { emvAmountPaid = value; }
    }

    /// <summary>
    /// Sets autoOK as a side effect before building the text, so calling this changes the
    /// operation's state. The text includes DateTime.Today in the current culture's format and
    /// reads library.Config, so library must be set.
    /// </summary>
    public String toString(Boolean x)
    {
      if (x)
      {
        autoOK = PaymentBridge.Oper.AUTO_EXCHANGE;
      }
      else
      {
        autoOK = PaymentBridge.Oper.NOT_AUTO_EXCHANGE;
      }

      String res;
      res = "" + type + StringDecoder.Decode("!Įȣ") + type + "" + input + "" + ticketText + "" + autoOK + "" + amount_total + "" + DateTime.Today + "" + currency + "" + billNum + "" + PaymentBridge.library.Config.getPrintTicket() + "";
      return res;
    }

    /// <summary>
    /// Adds the two paid amounts as ints, then divides by 100.0. For example, amount 1250 with 500
    /// paid by card and 300 in cash gives 12.5 - 8.0 = 4.5. The result goes negative when more is
    /// paid than is due.
    /// </summary>
    public double getRemaining()
    {
      return ((amountDouble()) - ((amount_emv + amount_cash) / 100.0));
    }

    public String getTipoPago()
    {
      // Inputs 1 and 2 give "+" and any other value gives "-".
      switch (input)
      {
        case 1:
          return "+";
        case 2:
          return "+";
        default:
          return "-"; ;
      }
    }

    /// <summary>
    /// Clears only paid amounts and progress flags. Bill, currency, amount, input, ticket and
    /// options are kept, so the same payment can be retried.
    /// </summary>
    public void reset()
    {
      cashAmountPaid = 0;
      emvAmountPaid = 0;
      paid = false;
      started = false;
      updoper = false;
      stopPayment = false;
    }
  }

  class FileLogger
  {
    /// <summary>
    /// Picks the log level. It starts from one StringDecoder value and switches to another only
    /// when the library exists and its config has debug off. Errors while reading the config are
    /// ignored, so the first value stays.
    /// </summary>
    public FileLogger(String s)
    {
      String path = StringDecoder.Decode("3ı");
        
      try
      {
        if (PaymentBridge.library != null && !PaymentBridge.library.Config.debug)
        {
          path = StringDecoder.Decode("1");
        }
      }
      catch (Exception)
      {
      }
      
      if (path != null)
      {
        try
        {
          // A negative level is clamped to -1, and text that does not parse falls back to 0. Only
          // calls to Write with a level at or below this value produce output.
          debug = int.Parse(path);
          if (debug < 0)
          {
            debug = -1;
          }
        }
        catch (Exception)
        {
          debug = 0;
        }
      }

      // The log file sits in the running assembly's folder under the name s, joined with a
      // StringDecoder separator.
      fileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + StringDecoder.Decode("]") + s;          
    }

    /// <summary>
    /// Static, so writes from every FileLogger instance are serialized, even when several loggers
    /// point at the same file.
    /// </summary>
    private static readonly Object writeLock = new Object();
    public static int WriteCount = 0;

    private String fileName;
    private int debug;

    /// <summary>
    /// Appends each string in ss as its own timestamped line and also echoes it to the console. The
    /// file is reopened in append mode on each call. It returns true after writing, and false when
    /// the level filter skips the call or when any exception occurs; exceptions are swallowed.
    /// </summary>
    public Boolean Write(int debug, params String[] ss)
    {
      lock (writeLock)
      {
        try
        {
          // The parameter debug shadows the field, so this.debug is the logger's level and debug
          // is the level of this message.
          if (this.debug >= debug)
          {
            String format = "dd/MM/yyyy HH:mm:ss";

            using (StreamWriter file = new StreamWriter(fileName, true))
            {
              for (int i = 0; i < ss.Length; ++i)
              {
                String w = DateTime.Now.ToString(format) + StringDecoder.Decode("!") + ss[i];
                file.WriteLine(w);
                Console.WriteLine(w);
              }

              file.Close();
            }
            return true;
          }
        }
        catch (Exception e)
        {
        }
        return false;
      }
    }
  }
}
