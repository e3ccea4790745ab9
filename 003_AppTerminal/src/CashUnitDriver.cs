using System.Text;
namespace App.Terminal {
    internal abstract class CashUnitDriver {
        internal abstract int ResetLevels(int level);
        internal abstract int Reset();
        internal abstract int SimulateDispense(ref int amount, StringBuilder denominations, StringBuilder details);
        internal abstract int Dispense(ref int amount, byte mode, StringBuilder denominations, StringBuilder details);
        internal abstract int GetInventoryList(StringBuilder inventory);
        internal abstract int NoteTransfer(short count);
        internal abstract int Deposit(out int amount, StringBuilder denominations, StringBuilder details);
        internal abstract int BeginDeposit(string currency, bool option);
        internal abstract int GetDeposit(out int amount, byte mode, StringBuilder denominations, StringBuilder details);
        internal abstract int EndDeposit();
        internal abstract int Check();
        internal abstract int Close();
        internal abstract int EmptyStatus(out int status);
        internal abstract int ForceNoteAs(uint noteType);
        internal abstract int FullStatus(out int status);
        internal abstract int GetCashCount(string currency, StringBuilder counts);
        internal abstract int GetCurrencyInfo(StringBuilder currencies, StringBuilder details);
        internal abstract int GetCurrencyUnitInfo(StringBuilder currency, StringBuilder units, StringBuilder details);
        internal abstract int Message(StringBuilder message);
        internal abstract int Open(string port, string settings);
        internal abstract int OpenCover(byte cover);
        internal abstract int ReleaseCassette(byte cassette);
        internal abstract int Status(out int status);
        internal abstract int ProtocolStart();
        internal abstract int ProtocolSelect(string protocol);
        internal abstract int ProtocolStop();
        internal abstract int Idle();
        internal abstract void LogCallback(byte level, ILogSink sink);
        internal abstract int RegisterEventHandler(IAtmEvents handler, int mask);
    }
}
