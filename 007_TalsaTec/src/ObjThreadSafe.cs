using System;
using System.Collections.Concurrent;
using Operation = global::App.Terminal.TransactionRecord;

namespace TalsaTec
{
    /// <summary>
    /// State shared by Main (requests) and WorkerOperation (current work): an Id, an Action and an
    /// ActionType, with their codes.
    /// </summary>
    internal class ObjThread
    {
        internal int Id;
        internal int Action;
        internal int ActionType;

        internal object ShallowCopy()
        {
            return MemberwiseClone();
        }

        internal static class ACTIONS
        {
            internal const int NONE = 0;
            internal const int EMV = 1;
            internal const int CANCEL = 2;
            internal const int CASH = 3;
            internal const int UPDOP = 4;
        }

        internal static class ACTIONTYPE
        {
            internal const int ONLINE_PAY = 1;
            internal const int AUTO_PAY = 2;
            internal const int ONLINE_REFUND = 3;
            internal const int AUTO_REFUND = 4;
            internal const int TOTALS_SET = 5;
            internal const int PRINT_TRANS = 6;
            internal const int ONLINE_STOP = 32;
            internal const int CASH_ENABLE = 51;
            internal const int CASH_DISABLE_FINISH = 52;
            internal const int CASH_DISABLE = 53;
            internal const int CASH_COLLECT = 54;
            internal const int CASH_RETURN_COINS = 55;
            internal const int CASH_TEST = 58;
            internal const int CASH_WITHDRAW = 59;
            internal const int CASH_STORE = 60;
            internal const int CASH_RESTORE = 61;
            internal const int CASH_RETURN = 62;
            internal const int CASH_CAPS_INOUT = 63;
            internal const int CASH_SYNC = 64;
            internal const int CASH_RESET = 65;
            internal const int CASHBOX_CHECK = 66;
            internal const int COIN_CONTROL = 67;
            internal const int CASH_FINISH = 68;
            internal const int COINS_SET_INVENTORY = 69;
            internal const int COINS_RESTORE_INVENTORY = 70;
            internal const int COINS_GET_INVENTORY = 71;
            internal const int EXTERNAL_INVENTORY = 72;
            internal const int BILLS_SET_INVENTORY = 73;
            internal const int CASH_SETAMOUNT = 74;
            internal const int CASH_CHANGEREFILL = 75;
        }
    }

    /// <summary>
    /// The request Main validated and the copy WorkerOperation runs; requestToCurrent hands the
    /// first over as the second under one lock.
    /// </summary>
    public class ObjThreadSafe
    {
        private static readonly Object syncRoot = new Object();
        internal static bool exchange = false;

        internal ObjThread currentState = new ObjThread();
        internal ObjThread requestState = new ObjThread();
        internal Operation currentOp = new Operation();
        internal Operation requestOp = new Operation();
        internal SafePay currentCash = new SafePay();
        internal SafePay requestCash = new SafePay();
        internal UpdOper requestUpdOper = new UpdOper();
        internal ConcurrentQueue<Status> stat = new ConcurrentQueue<Status>();
        internal String User = "";
        internal bool OnlyEmv = false;

        internal class UpdOper
        {
            internal bool Stop;
        }

        internal void resetRequest()
        {
            lock (syncRoot)
            {
                requestCash.reset();
                requestUpdOper.Stop = false;
            }
        }

        internal void requestToCurrent()
        {
            lock (syncRoot)
            {
                currentOp = requestOp;
                currentCash = (SafePay)requestCash.ShallowCopy();
                currentState = (ObjThread)requestState.ShallowCopy();
            }
        }
    }
}
