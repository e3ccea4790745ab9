namespace App.BillValidation
{
    internal static class Name
    {
        internal static readonly string Amount_1 = "Amount: ";

        internal static readonly string BeginDeposit = "BeginDeposit=";

        internal static readonly string CashToBeDispensed = "CashToBeDispensed: ";

        internal static readonly string CurVersion = "###";

        internal static readonly string DispenseAmount = "DispenseAmount: ";

        internal static readonly string EndDepositFlag = "EndDeposit retry: amount=";

        internal static readonly string EndDepositFlag1 = "EndDeposit: amount=";

        internal static readonly string GetStatement = "GetStatement=";

        internal static readonly string IDLE = "IDLE=";

        internal static readonly string Informations = "Informations: ";

        internal static readonly string InterFace = "Event sent: ";

        internal static readonly string Inventory = "Inventory: ";

        internal static readonly string KeyCashIn = "CashIn";

        internal static readonly string Messaging = "Messaging: ";

        internal static readonly string NOT_Open = "Not open";

        internal static readonly string NoteTransfer = "NoteTransfer=";

        internal static readonly string RemainingAmount = "RemainingAmount: ";

        internal static readonly string Reset = "Reset=";

        internal static readonly string ResetLevels = "ResetLevels=";

        internal static readonly string SecConnectedPort = "Port not free";

        internal static readonly string SecLoggerId = "Registry base path missing";

        internal static readonly string State = "State: ";

        internal static readonly string StrPayout = " Payout=";

        internal static readonly string TransactionEmpty = "No room for the currency";

        internal static readonly string UnitDispensed = "UnitDispensed: ";

        internal static readonly string UnitRemain = "UnitRemain: ";

        internal static readonly string check = "check=";

        internal static readonly string close = "close=";

        internal static readonly string deposit = "deposit=";

        internal static readonly string dispense = "dispense=";

        internal static readonly string emptyStatus = "emptyStatus=";

        internal static readonly string endDeposit = "endDeposit=";

        internal static readonly string forceNoteAs = "forceNoteAs=";

        internal static readonly string fullStatus = "fullStatus=";

        internal static readonly string getCashCount = "getCashCount=";

        internal static readonly string getCurrencyInfo = "getCurrencyInfo=";

        internal static readonly string getCurrencyUnitInfo = "getCurrencyUnitInfo=";

        internal static readonly string getDepositStr = "getDeposit=";

        internal static readonly string logCallback = "logCallback=";

        internal static readonly string message = "message=";

        internal static readonly string open = "open=";

        internal static readonly string openCover = "openCover=";

        internal static readonly string protocolSelect = "protocolSelect=";

        internal static readonly string protocolStart = "protocolStart=";

        internal static readonly string protocolStop = "protocolStop=";

        internal static readonly string registerEventHandler = "registerEventHandler=";

        internal static readonly string releaseCassette = "releaseCassette=";

        internal static readonly string simulateDispens = "simulateDispense=";

        internal static readonly string stat = " time=";

        internal static readonly string status = "status=";

        internal static readonly string strBox = " Box=";

        internal static readonly string strCashRemain = " CashRemain=";

        internal static readonly string strCountry = " Country=";

        internal static readonly string strDispensed = " Dispensed=";

        internal static readonly string strRemain = " Remain=";
    }
}
