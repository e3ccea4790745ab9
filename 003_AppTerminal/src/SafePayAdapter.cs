using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Xml.Schema;
using System.Security.Cryptography;

using System.Xml.Serialization;
using System.Net.NetworkInformation;

namespace App.Terminal {
    internal class SafePayAdapter : CashUnitDriver, com.renvetia.safepay.pos.SafePayListener, com.renvetia.safepay.pos.SafePayLogger, ILogSink, IAtmEvents {

        private com.renvetia.safepay.pos.SafePaySP safePay;
        private IAtmEvents events;
        private ILogSink logSink;

        internal SafePayAdapter() { safePay = new com.renvetia.safepay.pos.SafePaySP(); }

        internal override int ResetLevels(int level) {
            int result = -100;
            return result;
        }
        internal override int Reset() {
            int result = -100;
            return result;
        }
        internal override int SimulateDispense(ref int amount, StringBuilder denominations, StringBuilder details) {
            int result = safePay.SimulateDispense(ref amount, denominations, details);
            return result;
        }
        internal override int Dispense(ref int amount, byte mode, StringBuilder denominations, StringBuilder details) {
            int result = safePay.Dispense(ref amount, mode, denominations, details);
            return result;
        }
        internal override int GetInventoryList(StringBuilder inventory) {
            int result = safePay.GetInventoryList(inventory);
            return result;
        }
        internal override int NoteTransfer(short count) {
            int result = safePay.NoteTransfer(count);
            return result;
        }
        internal override int Deposit(out int amount, StringBuilder denominations, StringBuilder details) {
            int result = safePay.Deposit(out amount, denominations, details);
            return result;
        }
        internal override int BeginDeposit(string currency, bool option) {
            int result = safePay.BeginDeposit(currency);
            return result;
        }
        internal override int GetDeposit(out int amount, byte mode, StringBuilder denominations, StringBuilder details) {
            int result = safePay.GetDeposit(out amount, mode, denominations, details);
            return result;
        }
        internal override int EndDeposit() {
            int result = safePay.EndDeposit();
            return result;
        }
        internal override int Check() {
            int result = safePay.Check();
            return result;
        }
        internal override int Close() {
            int result = safePay.Close();
            return result;
        }
        internal override int EmptyStatus(out int status) {
            int result = safePay.EmptyStatus(out status);
            return result;
        }
        internal override int ForceNoteAs(uint noteType) {
            int result = safePay.ForceNoteAs(noteType);
            return result;
        }
        internal override int FullStatus(out int status) {
            int result = safePay.FullStatus(out status);
            return result;
        }
        internal override int GetCashCount(string currency, StringBuilder counts) {
            int result = safePay.GetCashCount(currency, counts);
            return result;
        }
        internal override int GetCurrencyInfo(StringBuilder currencies, StringBuilder details) {
            int result = safePay.GetCurrencyInfo(currencies, details);
            return result;
        }
        internal override int GetCurrencyUnitInfo(StringBuilder currency, StringBuilder units, StringBuilder details) {
            int result = safePay.GetCurrencyUnitInfo(currency, units, details);
            return result;
        }
        internal override int Message(StringBuilder message) {
            int result = safePay.Message(message);
            return result;
        }
        internal override int Open(string port, string settings) {
            int result = safePay.Open(port, settings);
            return result;
        }
        internal override int OpenCover(byte cover) {
            int result = safePay.OpenCover(cover);
            return result;
        }
        internal override int ReleaseCassette(byte cassette) {
            int result = safePay.ReleaseCassette(cassette);
            return result;
        }
        internal override int Status(out int status) {
            int result = safePay.Status(out status);
            return result;
        }
        internal override int ProtocolStart() {
            int result = safePay.ProtocolStart();
            return result;
        }
        internal override int ProtocolSelect(string protocol) {
            int result = safePay.ProtocolSelect(protocol);
            return result;
        }
        internal override int ProtocolStop() {
            int result = safePay.ProtocolStop();
            return result;
        }
        internal override int Idle() {
            int result = 0;
            return result;
        }
        internal override void LogCallback(byte level, ILogSink sink) {
            logSink = sink;
            safePay.LogCallback(level, this);
        }
        internal override int RegisterEventHandler(IAtmEvents handler, int mask) {
            events = handler;
            int result = safePay.RegisterEventHandler(this, mask);
            return result;
        }
        public void handleDepositAmount(int amount) {
            events.handleDepositAmount(amount);
        }
        public void handleDispenseAmount(int amount) {
            events.handleDispenseAmount(amount);
        }
        public void handleInfo(string info) {
            events.handleInfo(info);
        }
        public void handleDispensingAmount(int amount, int dispensed, int total) {
            events.handleDispensingAmount(amount, dispensed, total);
        }
        public void handleInventoryList(string inventory) {
            events.handleInventoryList(inventory);
        }
        public void handleUrgentMessage(string message) {
            events.handleUrgentMessage(message);
        }
        public void handleLog(string message) {
            logSink.handleLog(message);
        }
        public void handleDeviceStatus(int status) {
            events.handleDeviceStatus(status);
        }
    }
    internal class CyteviaPayAdapter : CashUnitDriver, com.CyteviaPay.Lib.MitaTiaListener, com.CyteviaPay.Lib.MitaTiaLogger, ILogSink, IAtmEvents {

        private com.SydaRo.Lib.MitaTia cyteviaPay;
        private IAtmEvents events;
        private ILogSink logSink;

        internal CyteviaPayAdapter() { cyteviaPay = new com.SydaRo.Lib.MitaTia(); }

        internal override int ResetLevels(int level) {
            int result = cyteviaPay.ResetLevels(level);
            return result;
        }
        internal override int Reset() {
            int result = cyteviaPay.Reset();
            return result;
        }
        internal override int SimulateDispense(ref int amount, StringBuilder denominations, StringBuilder details) {
            int result = cyteviaPay.SimulateDispense(ref amount, denominations, details);
            return result;
        }
        internal override int Dispense(ref int amount, byte mode, StringBuilder denominations, StringBuilder details) {
            int result = cyteviaPay.Dispense(ref amount, mode, denominations, details);
            return result;
        }
        internal override int GetInventoryList(StringBuilder inventory) {
            int result = cyteviaPay.GetInventoryList(inventory);
            return result;
        }
        internal override int NoteTransfer(short count) {
            int result = cyteviaPay.NoteTransfer(count);
            return result;
        }
        internal override int Deposit(out int amount, StringBuilder denominations, StringBuilder details) {
            int result = cyteviaPay.Deposit(out amount, denominations, details);
            return result;
        }
        internal override int BeginDeposit(string currency, bool option) {
            int result = cyteviaPay.BeginDeposit(currency, option);
            return result;
        }
        internal override int GetDeposit(out int amount, byte mode, StringBuilder denominations, StringBuilder details) {
            int result = cyteviaPay.GetDeposit(out amount, mode, denominations, details);
            return result;
        }
        internal override int EndDeposit() {
            int result = cyteviaPay.EndDeposit();
            return result;
        }
        internal override int Check() {
            int result = cyteviaPay.Check();
            return result;
        }
        internal override int Close() {
            int result = cyteviaPay.Close();
            return result;
        }
        internal override int EmptyStatus(out int status) {
            int result = cyteviaPay.EmptyStatus(out status);
            return result;
        }
        internal override int ForceNoteAs(uint noteType) {
            int result = cyteviaPay.ForceNoteAs(noteType);
            return result;
        }
        internal override int FullStatus(out int status) {
            int result = cyteviaPay.FullStatus(out status);
            return result;
        }
        internal override int GetCashCount(string currency, StringBuilder counts) {
            int result = cyteviaPay.GetCashCount(currency, counts);
            return result;
        }
        internal override int GetCurrencyInfo(StringBuilder currencies, StringBuilder details) {
            int result = cyteviaPay.GetCurrencyInfo(currencies, details);
            return result;
        }
        internal override int GetCurrencyUnitInfo(StringBuilder currency, StringBuilder units, StringBuilder details) {
            int result = cyteviaPay.GetCurrencyUnitInfo(currency, units, details);
            return result;
        }
        internal override int Message(StringBuilder message) {
            int result = cyteviaPay.Message(message);
            return result;
        }
        internal override int Open(string port, string settings) {
            int result = cyteviaPay.Open(port, settings);
            return result;
        }
        internal override int OpenCover(byte cover) {
            int result = cyteviaPay.OpenCover(cover);
            return result;
        }
        internal override int ReleaseCassette(byte cassette) {
            int result = cyteviaPay.ReleaseCassette(cassette);
            return result;
        }
        internal override int Status(out int status) {
            int result = cyteviaPay.Status(out status);
            return result;
        }
        internal override int ProtocolStart() {
            int result = cyteviaPay.ProtocolStart();
            return result;
        }
        internal override int ProtocolSelect(string protocol) {
            int result = cyteviaPay.ProtocolSelect(protocol);
            return result;
        }
        internal override int ProtocolStop() {
            int result = cyteviaPay.ProtocolStop();
            return result;
        }
        internal override int Idle() {
            int result = cyteviaPay.Idle();
            return result;
        }
        internal override void LogCallback(byte level, ILogSink sink) {
            logSink = sink;
            cyteviaPay.LogCallback(level, this);
        }
        internal override int RegisterEventHandler(IAtmEvents handler, int mask) {
            events = handler;
            int result = cyteviaPay.RegisterEventHandler(this, mask);
            return result;
        }
        public void handleDispenseAmount(int amount) {
            events.handleDispenseAmount(amount);
        }
        public void handleInfo(string info) {
            events.handleInfo(info);
        }
        public void handleDispensingAmount(int amount, int dispensed, int total) {
            events.handleDispensingAmount(amount, dispensed, total);
        }
        public void handleDepositAmount(int amount) {
            events.handleDepositAmount(amount);
        }
        public void handleInventoryList(string inventory) {
            events.handleInventoryList(inventory);
        }
        public void handleUrgentMessage(string message) {
            events.handleUrgentMessage(message);
        }
        public void handleLog(string message) {
            logSink.handleLog(message);
        }
        public void handleDeviceStatus(int status) {
            events.handleDeviceStatus(status);
        }
    }
    internal class PortListener : TcpListener {
        internal PortListener(IPEndPoint endPoint) : base(endPoint) { }
        internal PortListener(IPAddress address, int port) : base(address, port) { }
        internal bool Active { get { bool active = base.Active; return active; } }
    }
}
