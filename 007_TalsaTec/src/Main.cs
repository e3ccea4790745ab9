/*
 * Runs two long-lived loops for a payment terminal service that share the _shutdown flag and stop
 * when shutdown() sets it. PrinterThread polls a folder for .OK marker files, prints each matching
 * PDF through an external program and moves printed pairs to a backup folder. WorkerThread takes
 * JSON requests from Service.queueJTokenIn and checks them in four passes: parse and validate
 * fields, check the action against the current state, choose the requested action and action type,
 * then publish the request object with a new id on Service.objThread. Error and busy replies go to
 * Service.queueJTokenOut. New input is read only while the requested and current state ids match,
 * so each dispatched request pauses reading until the shared state catches up.
 */
namespace TalsaTec {
    using Newtonsoft.Json.Linq;
    using Operation = global::App.Terminal.TransactionRecord;
    using MimeVio;
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// Holds the parsed fields of the request being handled. They are filled during parsing and
    /// read again by the later dispatch passes of the same WorkerThread iteration.
    /// </summary>
    internal class Main {
        /// <summary>
        /// Maximum length of the user name copied into Service.objThread.User. Longer names are cut
        /// to this many characters.
        /// </summary>
        private const int size_user = 45;

        /// <summary>
        /// Program launched once per PDF to print it. Being internal static, other code in the
        /// assembly can change it before PrinterThread runs.
        /// </summary>
        internal static string gsPrintExecutable = @"C:\CyteviaPay\Print\print.exe";
        /// <summary>
        /// Folder scanned for .OK markers. The backup path is made by replacing "\in" with
        /// "\backup" in each file path, so a folder ending in \Print\in sends its files to
        /// \Print\backup.
        /// </summary>
        internal static string gsPrintFolder = @"C:\CyteviaPay\Print\in";

        /// <summary>
        /// Stop flag read by both loops and set by shutdown(). WorkerThread clears it when it
        /// starts, so shutdown() only takes effect if it is called after WorkerThread has begun.
        /// </summary>
        private bool _shutdown;
        /// <summary>
        /// Fields of an "oper" request. resetRequest zeroes them before each message, and the
        /// dispatch pass copies them into an Operation.
        /// </summary>
        private int oper_amount;
        private int oper_currency;
        private int oper_input;
        private int oper_type;
        private int oper_print;
        private string oper_bill_number;
        private string oper_date;
        private string oper_trans_nt;
        private bool oper_auto;

        /// <summary>
        /// Fields of a cash, safepay or saimapay request. resetRequest does not clear them; they
        /// are overwritten each time such a message is parsed.
        /// </summary>
        private int safepay_type;
        private int safepay_currency;
        private int safepay_input;
        private int safepay_amount;
        private JToken safepay_inventory;

        /// <summary>
        /// Fields of an "updoper" request. upd_input decides whether the update asks for ONLINE_PAY
        /// or ONLINE_STOP.
        /// </summary>
        private int upd_input;
        private int upd_stop;

        public static MimeVio.ZenviTia library;
        /// <summary>
        /// User name from the last "oper" or cash message. Cancel and updoper messages do not read
        /// it, so they copy forward whatever value is still held.
        /// </summary>
        private string user = "";

        public Main() {
        }
        /// <summary>
        /// Print spooler loop. Every 100 ms it lists the *.OK markers, prints the PDF that shares
        /// each marker's name and moves both files to backup when printing succeeds. Pairs whose
        /// print fails stay in place and are tried again on the next scan. Any exception escaping
        /// the loop ends the thread silently.
        /// </summary>
        public void PrinterThread() {
            bool done = false;
            try {

                // The done flag is set and cleared within the same pass, so every pass performs a
                // full scan before sleeping.
                do {
                    if (!done) {
                        done = true;
                        try {

                        // Only markers are listed. The PDF is located from the marker name, so a
                        // PDF without a marker is never printed.
                        string[] files = Directory.GetFiles(gsPrintFolder, "*.OK");
                        string file_pdf;

                        foreach (string file in files) {
                            // String.Replace changes every ".OK" in the path, so a marker
                            // "in\r1.OK" maps to "in\r1.pdf".
                            file_pdf = file.Replace(".OK", ".pdf");
                            if (System.IO.File.Exists(file_pdf)) {

                                // The PDF path is wrapped in quotes so paths containing spaces
                                // reach the program as one argument. The remaining switches are
                                // passed to the program unchanged.
                                string arguments =
                                     string.Format("\"{0}\" -print-to-default -print-settings \"fit\" -silent", file_pdf);
                                Process p = null;
                                // A failed launch, whether an exception or a null process, leaves
                                // both files in place. The continue then moves on, and the pair is
                                // retried on the next 100 ms scan.
                                try {
                                    p = System.Diagnostics.Process.Start(gsPrintExecutable, arguments);
                                } catch (Exception) {
                                }
                                if (p == null) {
                                    continue;
                                }
                                // The loop blocks until the print program exits, so PDFs print one
                                // at a time in the order GetFiles returns their markers.
                                p.WaitForExit();
                                // Only exit code 0 counts as printed. Any other code leaves the
                                // marker and the PDF where they are, so they are printed again on
                                // the next scan.
                                if (p.ExitCode == 0) {
                                    try {
                                        // The marker moves to the backup folder with a timestamp
                                        // of year, month, day, hour, minute, second and four
                                        // fraction digits placed before the extension. For
                                        // example, in\r1.OK becomes backup\r1<stamp>.OK.
                                        System.IO.File.Move(file, file.Replace(@"\in", @"\backup").Replace(".OK", "" + System.DateTime.Now.ToString("yyMMddhhmmssffff") + ".OK"));
                                    } catch (Exception e) {
                                        Service.log.Write(10, new string[] { "Main - PRINT: cannot move " + file + " to backup: " + e.Message });
                                        // If the move fails the marker is deleted instead, so the
                                        // printed PDF is not printed again on the next scan.
                                        try {
                                            System.IO.File.Delete(file);
                                        } catch (Exception) { }
                                    }
                                    try {
                                        // The PDF gets the same kind of timestamped backup name. A
                                        // failure here is ignored, and the PDF stays in the in
                                        // folder without a marker, so it is not printed again.
                                        System.IO.File.Move(file_pdf, file_pdf.Replace(@"\in", @"\backup").Replace(".pdf", "" + System.DateTime.Now.ToString("yyMMddhhmmssffff") + ".pdf"));
                                    } catch (Exception) { }
                                }

                            } else {
                                // A marker whose PDF is missing is deleted, so it is not checked
                                // again on every scan.
                                try {
                                    System.IO.File.Delete(file);
                                } catch (Exception) { }

                            }
                        }

                        } catch (Exception e) {
                            // Errors from listing the folder end the current scan only. The outer
                            // loop keeps running and scans again after the sleep.
                            Service.log.Write(10, new string[] { "Main - PRINT: error: " + e.Message });
                        }
                        done = false;
                    }
                    // This 100 ms pause sets how often the folder is polled. A shutdown is noticed
                    // only after the current scan and this sleep have finished.
                    System.Threading.Thread.Sleep(100);
                } while (!this._shutdown);
            } catch (Exception) {
            }
        }
        /// <summary>
        /// Request loop. Each pass first posts any reply left by the previous pass, waits 50 ms,
        /// and then, if the shared ids match, takes one JSON message and runs four passes over it.
        /// A failing step sets tokenRequest and continues, so the reply is posted at the top of the
        /// next pass. Successful dispatches set no reply here.
        /// </summary>
        public void WorkerThread() {

            Service.log.Write(10, new string[] { "Main - WO: Starting..." });

            // A single SafePay instance is reused for every cash request and handed out again
            // through Service.objThread.requestCash each time.
            SafePay cash = new SafePay();
            JToken tokenQueue;
            JToken tokenRequest = null;
            JToken section;
            JToken updoperSection;
            // Local request counter. Each dispatched EMV, CASH or CANCEL request increments it and
            // writes it to requestState.Id, which pauses input until currentState.Id reaches the
            // same value.
            int lastId = 0;

            // Clearing the flag here means a shutdown() made before this line is lost.
            this._shutdown = false;
            // Starts the shared state as idle so that the first "oper" request passes the idle
            // check.
            Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;

            while (!this._shutdown) {

                // Posts the reply prepared on the previous pass, whether an error, a busy status
                // or a status message. It is cleared so that each reply is posted once.
                if (tokenRequest != null) {
                    Service.queueJTokenOut.Enqueue(tokenRequest);
                    tokenRequest = null;
                }

                System.Threading.Thread.Sleep(50);

                // The && short-circuits, so the input queue is not touched while requestState.Id
                // and currentState.Id differ. Messages wait there until the current state reports
                // the id of the last dispatched request.
                if (Service.objThread.requestState.Id == Service.objThread.currentState.Id && Service.queueJTokenIn.TryDequeue(out tokenQueue)) {

                    // Clears the oper and updoper fields and the shared request state before
                    // parsing. The next message therefore cannot inherit those values, though the
                    // safepay fields, user and oper_print are not cleared here.
                    this.resetRequest();

                    String action = Global.getT2String(tokenQueue, "action");

                    // A message without an action is answered with the input-parameter error and
                    // goes no further.
                    if (action == null) {
                        tokenRequest = Global.setStatusErrorInputParam();
                        Service.log.Write(10, new string[] { " *** MAIN error json: action not found!!!!" });
                    } else {

                        // First pass. It reads and validates the fields of each action into this
                        // object's fields without touching the shared state.
                        switch (action) {

                            // An "oper" message must carry an "oper" object. Its type selects the
                            // checks: 1 is a payment, 2 a refund, 3 totals for a day, and 4 a
                            // transaction print.
                            case "oper": {
                                section = Global.getT2Token(tokenQueue, "oper");

                                if (section == null) {
                                    tokenRequest = Global.setStatusErrorInputParam();
                                    Service.log.Write(10, new string[] {"Main - WO - Set - OPER: error json, oper not found\n"});
                                    // In C#, continue inside a switch that sits in a loop jumps to
                                    // the next pass of the while loop. It skips all later passes,
                                    // and the reply set just above is posted at the top of that
                                    // pass.
                                    continue;
                                }

                                this.oper_type = Global.getT2Int(section, "type");
                                this.oper_print = Global.getT2Int(section, "print");
                                this.user = Global.getT2String(section, "user");

                                switch (this.oper_type) {
                                    case 1: {

                                            this.oper_amount = Global.getT2Int(section, "amount");
                                            this.oper_currency = Global.getT2Int(section, "currency");
                                            this.oper_input = Global.getT2Int(section, "input");
                                            this.oper_bill_number = Global.getT2String(section, "bill_num");

                                            // A payment needs amount >= 0 (zero is accepted here,
                                            // unlike refunds), a non-zero currency, input 1 or 2
                                            // and a non-empty bill number.
                                            if (this.oper_amount < 0 || this.oper_currency == 0 || this.oper_input <= 0 || this.oper_input > 2 || this.oper_bill_number == null || this.oper_bill_number.Length == 0) {
                                                tokenRequest = Global.setStatusErrorInputParam();
                                                Service.log.Write(10, new string[] { "Main - WO - Set - OPER: error getting variables on PAY" });
                                                continue;
                                            }

                                            // Only input 2 reads "auto", where 1 means true and 2
                                            // means false. Any other value is rejected. For input
                                            // 1, oper_auto keeps the false set by resetRequest.
                                            if (this.oper_input == 2) {
                                                switch (Global.getT2Int(section, "auto")) {
                                                    case 1:
                                                        this.oper_auto = true;
                                                        break;
                                                    case 2:
                                                        this.oper_auto = false;
                                                        break;
                                                    default:
                                                        tokenRequest = Global.setStatusErrorInputParam();
                                                        Service.log.Write(10, new string[] { "Main - WO - Set - OPER: error in variable auto on PAY" });
                                                        continue;
                                                }
                                            }

                                        break; }
                                    case 2: {
                                            this.oper_amount = Global.getT2Int(section, "amount");
                                            this.oper_currency = Global.getT2Int(section, "currency");
                                            this.oper_input = Global.getT2Int(section, "input");
                                            this.oper_bill_number = Global.getT2String(section, "bill_num");
                                            this.oper_date = Global.getT2DTString(section, "date");
                                            this.oper_trans_nt = Global.getT2String(section, "trans_nt");

                                            // A refund needs a non-empty bill number, an amount
                                            // above zero and a non-zero currency, whatever the
                                            // input.
                                            if (this.oper_bill_number == null || this.oper_bill_number.Length == 0 || this.oper_amount <= 0 || this.oper_currency == 0) {
                                                tokenRequest = Global.setStatusErrorInputParam();
                                                Service.log.Write(10, new string[] { "Main - WO - Set - OPER: error getting variables on REFUND" });
                                                continue;
                                            }
                                            // A refund with input 2 skips the date and trans_nt
                                            // checks, and those values pass through exactly as
                                            // read.
                                            if (this.oper_input != 2) {
                                                try {
                                                    // A date already in yyyy-MM-ddTHH:mm:ss form is kept
                                                    // as is; the parse only proves the format. An empty
                                                    // date skips all parsing and is accepted by the
                                                    // length check below.
                                                    if (this.oper_date.Length > 0) {
                                                        DateTime dtTemp = DateTime.ParseExact(this.oper_date, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                                                    }
                                                } catch (Exception) {
                                                    // The fallback formats dd/MM/yyyy HH:mm:ss and then
                                                    // dd-MM-yyyy HH:mm:ss are each rewritten to
                                                    // yyyy-MM-ddTHH:mm:ss. A date matching none of the
                                                    // three is rejected.
                                                    try {
                                                        if (this.oper_date.Length > 0) {
                                                            DateTime dtTemp = DateTime.ParseExact(this.oper_date, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                                                            this.oper_date = dtTemp.ToString("yyyy-MM-ddTHH:mm:ss");
                                                        }
                                                    } catch (Exception) {
                                                        try {
                                                            if (this.oper_date.Length > 0) {
                                                                DateTime dtTemp = DateTime.ParseExact(this.oper_date, "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                                                                this.oper_date = dtTemp.ToString("yyyy-MM-ddTHH:mm:ss");
                                                            }
                                                        } catch (Exception) {
                                                            tokenRequest = Global.setStatusErrorInputParam();
                                                            Service.log.Write(10, new string[] { "Main - WO - Set - OPER: error getting date on REFUND. Expected yyyy-MM-ddTHH:mm:ss" });
                                                            continue;
                                                        }
                                                    }
                                                }
                                                // Because this branch runs only when input is not 2,
                                                // the range test leaves input 1 as the one value
                                                // that passes. The date must be 19 characters (the
                                                // normalized form) or empty, and trans_nt may be
                                                // empty but not null.
                                                if (this.oper_input <= 0 || this.oper_input > 2 || ((this.oper_date.Length != 19 && this.oper_date.Length != 0) || this.oper_trans_nt == null)) {
                                                    tokenRequest = Global.setStatusErrorInputParam();
                                                    Service.log.Write(10, new string[] { "Main - WO - Set - OPER: error getting trans_nt or date on REFUND" });
                                                    continue;
                                                }
                                            }

                                        break; }
                                    case 3: {

                                            // Totals uses getT2String and accepts only yyyy-MM-dd,
                                            // unlike the date-time fields of refund and print.
                                            this.oper_date = Global.getT2String(section, "date");

                                            // The length check rejects null, and any text that is
                                            // not exactly ten characters, before parsing is tried.
                                            if (this.oper_date == null || this.oper_date.Length != 10) {
                                                tokenRequest = Global.setStatusErrorInputParam();
                                                Service.log.Write(10, new string[] { "Main - WO - Set - OPER: error getting date on TOTAL" });
                                                continue;
                                            }

                                            DateTime dtTemp;
                                            // TryParseExact also rejects well-shaped but
                                            // impossible values, such as month 13, without
                                            // throwing.
                                            if (!DateTime.TryParseExact(this.oper_date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dtTemp)) {
                                                tokenRequest = Global.setStatusErrorInputParam();
                                                Service.log.Write(10, new string[] { "Main - WO - Set - OPER: error getting date on TOTAL" });
                                                continue;
                                            }
                                            // Re-renders the parsed date in the same yyyy-MM-dd
                                            // pattern that was just accepted.
                                            this.oper_date = dtTemp.ToString("yyyy-MM-dd");

                                        break; }
                                    // A transaction print accepts a date in yyyy-MM-ddTHH:mm:ss or
                                    // dd/MM/yyyy HH:mm:ss. The second form is rewritten to the
                                    // first, and an empty date skips parsing.
                                    case 4: {
                                            this.oper_trans_nt = Global.getT2String(section, "trans_nt");
                                            this.oper_date = Global.getT2DTString(section, "date");
                                            try {
                                                if (this.oper_date.Length > 0) {
                                                    DateTime dtTemp = DateTime.ParseExact(this.oper_date, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                                                }
                                            } catch (Exception) {
                                                try {
                                                    if (this.oper_date.Length > 0) {
                                                        DateTime dtTemp = DateTime.ParseExact(this.oper_date, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                                                        this.oper_date = dtTemp.ToString("yyyy-MM-ddTHH:mm:ss");
                                                    }
                                                } catch (Exception) {
                                                    tokenRequest = Global.setStatusErrorInputParam();
                                                    Service.log.Write(10, new string[] { "Main - WO - Set - OPER: error getting date on PRINT_TRANS. Expected yyyy-MM-ddTHH:mm:ss" });
                                                    continue;
                                                }
                                            }
                                            // Passes only when trans_nt and date are both empty,
                                            // or when trans_nt is non-empty and the date has the
                                            // 19-character form. A trans_nt with an empty date, a
                                            // date with an empty trans_nt, or a null in either is
                                            // rejected.
                                            if (this.oper_trans_nt == null || this.oper_date == null || ((this.oper_trans_nt.Length <= 0 || this.oper_date.Length != 19) && (this.oper_trans_nt.Length != 0 || this.oper_date.Length != 0))) {
                                                tokenRequest = Global.setStatusErrorInputParam();
                                                Service.log.Write(10, new string[] { "Main - WO - Set - OPER: error getting variables on PRINT_TRANS" });
                                                continue;
                                            }

                                        break; }
                                    // Any type other than 1 to 4 is answered with the
                                    // input-parameter error.
                                    default: {

                                            tokenRequest = Global.setStatusErrorInputParam();
                                            Service.log.Write(10, new string[] { "Main - WO - Set - OPER: error type (" + this.oper_type + ") not found!" });
                                            continue;
                                        }

                                }

                                break; }
                            // The three action names share one branch, and each finds its data
                            // through the same key search.
                            case "cash":
                            case "saimapay":
                            case "safepay": {

                                    // Keys are tried in the order saimapay, safepay, cash,
                                    // whatever the action name was. An action of "cash" with its
                                    // data under "safepay" is therefore accepted.
                                    section = Global.getT2Token(tokenQueue, "saimapay");
                                    if (section == null) {
                                        section = Global.getT2Token(tokenQueue, "safepay");
                                    }
                                    if (section == null) {
                                        section = Global.getT2Token(tokenQueue, "cash");
                                    }

                                    if (section == null) {

                                        Service.log.Write(10, new string[] { "Main - WO - Set - CASH: error json, safepay not found\n" });
                                        tokenRequest = Global.setStatusErrorInputParam();
                                        continue;

                                    }

                                    // Reads all five fields for every cash type. Which of them
                                    // matter depends on the type checks below and the dispatch
                                    // switch later.
                                    this.user = Global.getT2String(section, "user");
                                    this.safepay_type = Global.getT2Int(section, "type");
                                    this.safepay_input = Global.getT2Int(section, "input");
                                    this.safepay_currency = Global.getT2Int(section, "currency");
                                    this.safepay_amount = Global.getT2Int(section, "amount");
                                    this.safepay_inventory = Global.getT2Token(section, "inventory");

                                    // Type must be 1 to 12. Types 1, 2 and 8 need a currency. Type
                                    // 4 takes input 1 or 2 and type 6 input 1 to 8. Types 9 and 10
                                    // take input 1 only and then need an inventory. Type 7 rejects
                                    // input above 2 only. Other types have no input rule here.
                                    if (this.safepay_type <= 0 || this.safepay_type > 12 ||
                                            ((this.safepay_type == 1 || this.safepay_type == 2 || this.safepay_type == 8) && this.safepay_currency == 0) ||
                                            (this.safepay_type == 4 && (this.safepay_input < 1 || this.safepay_input > 2)) ||
                                            (this.safepay_type == 6 && (this.safepay_input < 1 || this.safepay_input > 8)) ||
                                            (this.safepay_type == 9 && (this.safepay_input < 1 || this.safepay_input > 1 || this.safepay_inventory == null && this.safepay_input == 1)) ||
                                            (this.safepay_type == 10 && (this.safepay_input < 1 || this.safepay_input > 1 || this.safepay_inventory == null && this.safepay_input == 1)) ||
                                            (this.safepay_type == 7 && this.safepay_input > 2)) {
                                        Service.log.Write(10, new string[] { "Main - WO - Set - CASH: error getting variables on SAFEPAY\n" });
                                        tokenRequest = Global.setStatusErrorInputParam();
                                        continue;
                                    }

                                break; }
                            case "updoper": {

                                    // Only input and stop are read. In the third pass, a non-zero
                                    // upd_input asks for ONLINE_PAY and zero asks for ONLINE_STOP.
                                    updoperSection = Global.getT2Token(tokenQueue, "updoper");

                                    this.upd_input = Global.getT2Int(updoperSection, "input");
                                    this.upd_stop = Global.getT2Int(updoperSection, "stop");



                                break; }
                            // Cancel carries no fields; whether it is allowed depends only on the
                            // current state.
                            case "cancel": {
                                    break;
                                }

                            // An unknown action is logged and dropped without setting
                            // tokenRequest, so no reply is posted for it.
                            default: {

                                    Service.log.Write(10, new string[] { "Main - WO - Error: '" + action + "' action unknown\n" });
                                    continue;
                                }

                        }



                        // Second pass. It checks each parsed action against the current shared
                        // state before any request is built.
                        switch (action) {

                            case "oper": {
                                    // A new "oper" starts only while the current state is idle.
                                    // Otherwise the sender gets the busy status.
                                    if (Service.objThread.currentState.Action != ObjThread.ACTIONS.NONE) {
                                        Service.log.Write(10, new string[] { "Main - WO - Valid - OPER: cannot start operation if it isn't asleep." });
                                        tokenRequest = Global.setStatusBusy();
                                        continue;
                                    }
                                break; }
                            case "cash":
                            case "saimapay":
                            case "safepay": {
                                    // Cash messages have no common state check here; their state
                                    // rules depend on the type and are applied in the third pass.
                                    break;
                                }
                            case "cancel": {
                                    // Cancel while idle is answered with the MSG101 status and
                                    // nothing is dispatched.
                                    if (Service.objThread.currentState.Action == ObjThread.ACTIONS.NONE) {
                                        Service.log.Write(10, new string[] { "Main - WO - Valid - CANCEL: cancel when service is sleep" });
                                        tokenRequest = Global.setStatusOnly("MSG101");
                                        continue;
                                    }
                                    break;
                                }
                            case "updoper": {
                                    // An update while idle is answered with the MSG101 status, the
                                    // same reply cancel gives when idle.
                                    if (Service.objThread.currentState.Action == ObjThread.ACTIONS.NONE) {
                                        Service.log.Write(10, new string[] { "Main - WO - Valid - UO: cannot update oper when service is sleeping.\n" });
                                        tokenRequest = Global.setStatusOnly("MSG101");
                                        continue;
                                    }
                                    break;
                                }
                            default: {
                                    Service.log.Write(10, new string[] { "Main - WO - Valid - default: this action not exists. action: " + action + "\n" });
                                    tokenRequest = Global.setStatusErrorInputParam();
                                    continue;
                                }

                        }

                        // Third pass. It chooses requestState.Action and ActionType from the
                        // parsed fields and the current state.
                        if (action == "oper") {

                            Service.objThread.requestState.Action = ObjThread.ACTIONS.EMV;

                            // Input 2 selects the AUTO variant for payments and refunds, and any
                            // other input selects ONLINE. Types 3 and 4 map to totals and
                            // transaction print.
                            switch (this.oper_type) {
                                case 1: {
                                        if (this.oper_input == 2)
                                            Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.AUTO_PAY;
                                        else
                                            Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.ONLINE_PAY;
                                        break;
                                    }
                                case 2: {
                                        if (this.oper_input == 2)
                                            Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.AUTO_REFUND;
                                        else
                                            Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.ONLINE_REFUND;
                                        break;
                                    }
                                case 3: {
                                        Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.TOTALS_SET;
                                        break;
                                    }
                                case 4: {
                                        Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.PRINT_TRANS;
                                        break;
                                    }
                            }

                        } else if (action == "cash" || action == "safepay" || action == "saimapay") {

                            // From idle, any cash type except 2 and 8 starts a new cash request.
                            // The type, and for some types the input, selects the action type.
                            if (Service.objThread.currentState.Action == ObjThread.ACTIONS.NONE) {

                                // Types 2 and 8 finish a running cash session, so from idle they
                                // are refused with the MSG104/MSG101 status.
                                if (this.safepay_type == 2 || this.safepay_type == 8) {
                                    Service.log.Write(10, new string[] { "Main - WO - Valid - CASH: cannot do this action if cash isn't work." });
                                    tokenRequest = Global.setStatusMsg("MSG104", "MSG101");
                                    continue;
                                }

                                switch (this.safepay_type) {
                                    case 1: {
                                            Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.CASH_ENABLE;

                                            // Repeats the key search from the first pass to read
                                            // the optional "exchange" flag for enabling cash.
                                            JToken jtoken = Global.getT2Token(tokenQueue, "saimapay");
                                            if (jtoken == null) {
                                                jtoken = Global.getT2Token(tokenQueue, "safepay");
                                            }
                                            if (jtoken == null) {
                                                jtoken = Global.getT2Token(tokenQueue, "cash");
                                            }

                                            if (jtoken != null) {
                                                int exchange = Global.getT2Int(jtoken, "exchange");
                                                // Only exchange == 1 turns the shared static flag
                                                // on. Any other value, or no data found, turns it
                                                // off, so the flag never carries over from an
                                                // earlier enable.
                                                ObjThreadSafe.exchange = exchange == 1;
                                            }
                                            else
                                                ObjThreadSafe.exchange = false;

                                        break; }
                                    case 3: {
                                            Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.CASH_DISABLE;
                                            break;
                                        }
                                    // Input 1 collects, and input 2, the only other value
                                    // validation allows, returns coins.
                                    case 4: {
                                            if (this.safepay_input == 1)
                                                Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.CASH_COLLECT;
                                            else
                                                Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.CASH_RETURN_COINS;
                                            break;
                                        }
                                    case 5: {
                                            Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.CASHBOX_CHECK;
                                            break;
                                        }
                                    // Validation lets type 9 through only with input 1, which
                                    // selects setting the coin inventory.
                                    case 9: {
                                            switch (this.safepay_input) {
                                                case 1: {
                                                        Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.COINS_SET_INVENTORY;
                                                        break;
                                                    }
                                                case 2: {
                                                        Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.COINS_RESTORE_INVENTORY;
                                                        break;
                                                    }
                                                case 3: {
                                                        Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.COINS_GET_INVENTORY;
                                                        break;
                                                    }
                                            }
                                            break;
                                        }
                                    case 10: {
                                            switch (this.safepay_input) {
                                                case 1: {
                                                        Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.BILLS_SET_INVENTORY;
                                                        break;
                                                    }
                                            }
                                            break;
                                        }
                                    // Inputs 1 to 8 each select one cash maintenance action type;
                                    // validation has already limited input to that range.
                                    case 6: {
                                            switch (this.safepay_input) {
                                                case 1: {
                                                        Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.CASH_TEST;
                                                        break;
                                                    }
                                                case 2: {
                                                        Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.CASH_WITHDRAW;
                                                        break;
                                                    }
                                                case 3: {
                                                        Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.CASH_STORE;
                                                        break;
                                                    }
                                                case 4: {
                                                        Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.CASH_RESTORE;
                                                        break;
                                                    }
                                                case 5: {
                                                        Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.CASH_RETURN;
                                                        break;
                                                    }
                                                case 6: {
                                                        Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.CASH_CAPS_INOUT;
                                                        break;
                                                    }
                                                case 7: {
                                                        Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.CASH_SYNC;
                                                        break;
                                                    }
                                                case 8: {
                                                        Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.CASH_RESET;
                                                        break;
                                                    }
                                            }
                                            break;
                                        }
                                    // Validation for type 7 rejects only input above 2. Input 2
                                    // selects external inventory, and 1, 0 or a negative input
                                    // fall to COIN_CONTROL.
                                    case 7: {
                                            switch (this.safepay_input) {
                                                case 1: {
                                                        Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.COIN_CONTROL;
                                                        break;
                                                    }
                                                case 2: {
                                                        Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.EXTERNAL_INVENTORY;
                                                        break;
                                                    }
                                                // Reached for input values below 1, which pass the
                                                // type 7 validation.
                                                default: {
                                                        Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.COIN_CONTROL;
                                                        break;
                                                    }
                                            }
                                            break;
                                        }
                                    case 11: {
                                            Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.CASH_SETAMOUNT;
                                            break;
                                        }
                                    case 12: {
                                            Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.CASH_CHANGEREFILL;
                                            break;
                                        }
                                }
                                // Written after the action type, so both fields describe the same
                                // request when the fourth pass reads them.
                                Service.objThread.requestState.Action = ObjThread.ACTIONS.CASH;

                            } else if (Service.objThread.currentState.Action == ObjThread.ACTIONS.CASH) {
                                // While a cash session runs, only the finishing types 2 and 8 are
                                // accepted. Any other type gets the MSG104/MSG400 status. This
                                // branch sets only the action type.
                                if (this.safepay_type != 2 && this.safepay_type != 8) {
                                    Service.log.Write(10, new string[] { "Main - WO - Valid - CASH: cannot do this operation with cash in actual the actual state. Current State: " + Service.objThread.currentState.Action + "\n" });
                                    tokenRequest = Global.setStatusMsg("MSG104", "MSG400");
                                    continue;
                                }
                                // Type 2 asks for the disable-and-finish variant and type 8 for
                                // the plain finish.
                                if (this.safepay_type == 2) {
                                    Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.CASH_DISABLE_FINISH;
                                } else {
                                    Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.CASH_FINISH;
                                }
                            } else if ((Service.objThread.currentState.Action == ObjThread.ACTIONS.EMV && this.safepay_type == 12)) {
                                // During an EMV operation, only cash type 12 sets an action type.
                                // Other types, and other current states, set nothing in this pass
                                // and post no reply.
                                Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.CASH_CHANGEREFILL;
                            }

                        } else if (action == "cancel") {

                            // An EMV operation can be cancelled unless it is an online payment,
                            // which is refused with the MSG104/MSG330 status.
                            if (Service.objThread.currentState.Action == ObjThread.ACTIONS.EMV) {
                                if (Service.objThread.currentState.ActionType == ObjThread.ACTIONTYPE.ONLINE_PAY) {
                                    Service.log.Write(10, new string[] { "Main - WO - Valid - CANCEL: cannot cancel when service is paying with emv" });
                                    tokenRequest = Global.setStatusMsg("MSG104", "MSG330");
                                    continue;
                                } else {
                                    Service.objThread.requestState.Action = ObjThread.ACTIONS.CANCEL;
                                }
                            } else if (Service.objThread.currentState.Action == ObjThread.ACTIONS.CASH) {
                                // A cash session can be cancelled only while it is in the
                                // CASH_ENABLE step. Any other step gets the input-parameter error.
                                if (Service.objThread.currentState.ActionType != ObjThread.ACTIONTYPE.CASH_ENABLE) {
                                    Service.log.Write(10, new string[] { "Main - WO - Valid - CANCEL: cannot cancel when cash is working in this state. Current State: " + Service.objThread.currentState.Action + "\n" });
                                    tokenRequest = Global.setStatusErrorInputParam();
                                    continue;
                                } else {
                                    Service.objThread.requestState.Action = ObjThread.ACTIONS.CANCEL;
                                }
                            } else {
                                Service.log.Write(10, new string[] { "Main - WO - Valid - CANCEL: cannot cancel. Service is busy.\n" });
                                tokenRequest = Global.setStatusBusy();
                                continue;
                            }

                        } else if (action == "updoper") {

                            // An update is accepted only during an EMV operation that is not an
                            // online payment. Every other state gets the busy status.
                            if (Service.objThread.currentState.Action == ObjThread.ACTIONS.EMV) {
                                if (Service.objThread.currentState.ActionType == ObjThread.ACTIONTYPE.ONLINE_PAY) {
                                    Service.log.Write(10, new string[] { "Main - WO - Valid - UO: cannot update oper when service is paying with emv.\n" });
                                    tokenRequest = Global.setStatusMsg("MSG104", "MSG330");
                                    continue;
                                } else {
                                    Service.objThread.requestState.Action = ObjThread.ACTIONS.UPDOP;
                                    // Any non-zero upd_input counts as continue and asks for
                                    // ONLINE_PAY. Zero asks for ONLINE_STOP, which the fourth pass
                                    // turns into a stop flag.
                                    if (this.upd_input != 0) {
                                        Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.ONLINE_PAY;
                                    } else {
                                        Service.objThread.requestState.ActionType = ObjThread.ACTIONTYPE.ONLINE_STOP;
                                    }
                                }
                            } else {
                                Service.log.Write(10, new string[] { "Main - WO - Valid - UO: cannot update oper. Service is busy.\n" });
                                tokenRequest = Global.setStatusBusy();
                                continue;
                            }
                        }

                        // Copies the user to the shared state for every request that reaches this
                        // point. A null user becomes empty and a longer one is cut, so a
                        // 60-character name keeps its first 45.
                        if (this.user != null) {
                            if (this.user.Length <= size_user) {
                                Service.objThread.User = this.user;
                            } else {
                                Service.objThread.User = this.user.Substring(0, size_user);
                            }
                        } else {
                            Service.objThread.User = "";
                        }

                        // Fourth pass. It builds the request object for the chosen action and
                        // publishes it with a new id.
                        switch (Service.objThread.requestState.Action) {
                            case ObjThread.ACTIONS.EMV: {


                                    // Operation is the alias for App.Terminal.TransactionRecord
                                    // declared in the using list.
                                    Operation op = new Operation();
                                    switch (this.oper_type) {
                                        // A payment copies amount, currency, input, bill number,
                                        // the auto flag and the print setting. Type 1 is written
                                        // explicitly so the record's type does not depend on
                                        // oper_type later.
                                        case 1: {

                                                op.Amount = this.oper_amount;
                                                op.Currency = this.oper_currency;
                                                op.Input = this.oper_input;
                                                op.BillNumber = this.oper_bill_number;
                                                op.Type = 1;
                                                op.AutoExchange = this.oper_auto;
                                                op.Print = this.oper_print;
                                                // requestOp is stored before requestState.Id. The
                                                // new id therefore becomes visible only once its
                                                // operation is in place, and the id change pauses
                                                // input until currentState.Id matches it.
                                                lastId++;
                                                Service.objThread.requestOp = op;
                                                Service.objThread.requestState.Id = lastId;

                                            break; }
                                        // A refund also carries trans_nt and the normalized date
                                        // from the first pass.
                                        case 2: {
                                                op.Amount = this.oper_amount;
                                                op.Currency = this.oper_currency;
                                                op.Input = this.oper_input;
                                                op.BillNumber = this.oper_bill_number;
                                                op.TransNt = this.oper_trans_nt;
                                                op.Date = this.oper_date;
                                                op.Currency = this.oper_currency;
                                                op.Type = 2;
                                                op.Print = this.oper_print;
                                                lastId++;
                                                Service.objThread.requestOp = op;
                                                Service.objThread.requestState.Id = lastId;
                                                break;
                                            }
                                        // Totals needs only the yyyy-MM-dd date, and no print
                                        // setting is copied for it.
                                        case 3: {

                                                op.Date = this.oper_date;
                                                op.Type = 3;
                                                lastId++;
                                                Service.objThread.requestOp = op;
                                                Service.objThread.requestState.Id = lastId;

                                            break; }
                                        // A transaction print carries date and trans_nt, which are
                                        // both empty or both set, as the first pass checked.
                                        case 4: {
                                                op.Date = this.oper_date;
                                                op.TransNt = this.oper_trans_nt;
                                                op.Type = 4;
                                                op.Print = this.oper_print;
                                                lastId++;
                                                Service.objThread.requestOp = op;
                                                Service.objThread.requestState.Id = lastId;
                                                break;
                                            }
                                    }
                                break; }
                            case ObjThread.ACTIONS.CASH: {
                                    // Starts as valid, so cash types that need no inventory go
                                    // straight to building the request.
                                    bool valid_inventory = true;
                                    Inventory inventory = new Inventory();
                                    // An inventory is read only for setting coins (type 9, input
                                    // 1) or bills (type 10); validation has already required it to
                                    // be present for both.
                                    if ((this.safepay_type == 9 && this.safepay_input == 1) || this.safepay_type == 10) {
                                        if (this.safepay_inventory != null) {
                                            try {
                                                inventory.Currency = Global.getT2Int(this.safepay_inventory, "currency").ToString();
                                                // Any exception while reading the currency, the
                                                // denominations array or a single entry marks the
                                                // inventory invalid, and the request is refused.
                                                JArray denominations = Global.getT2Array(this.safepay_inventory, "denominations");
                                                int i = 0;
                                                foreach (JToken denomination in denominations.Children()) {
                                                    // Entries fill the inventory's Denomination slots in
                                                    // array order from slot 0. Each slot takes the
                                                    // entry's value and number with the inventory
                                                    // currency.
                                                    inventory.Denomination[i] = new Denomination(Global.getT2Int(denomination, "value"), Global.getT2Int(denomination, "number"), 1, inventory.Currency, 2);
                                                    i++;
                                                }
                                            } catch (Exception) {
                                                valid_inventory = false;
                                            }
                                        } else {
                                            valid_inventory = false;
                                        }
                                    }
                                    // A missing or unreadable inventory is answered with the
                                    // input-parameter error and nothing is published.
                                    if (!valid_inventory) {
                                        Service.log.Write(10, new string[] { "Main - WO - Set - CASH: error getting inventory on SAFEPAY\n" });
                                        tokenRequest = Global.setStatusErrorInputParam();
                                        continue;
                                    }
                                    // The shared SafePay object is reset before its fields are set
                                    // for this request, and then handed out again as requestCash.
                                    cash.reset();
                                    cash.Input = this.safepay_input;
                                    cash.Type = this.safepay_type;
                                    cash.Currency = this.safepay_currency;
                                    cash.Amount = this.safepay_amount;
                                    cash.inventory = inventory;
                                    // As with operations, the cash request is stored before the
                                    // new id is published, which pauses input until the current
                                    // state reports this id.
                                    lastId++;
                                    Service.objThread.requestCash = cash;
                                    Service.objThread.requestState.Id = lastId;
                                    break;
                                }
                            // Cancel publishes a new id, which pauses input until the current
                            // state reports it. It also sets the current action to NONE at once,
                            // so a following "oper" passes the idle check.
                            case ObjThread.ACTIONS.CANCEL: {
                                    lastId++;
                                    Service.objThread.requestState.Id = lastId;
                                    Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
                                    break;
                                }
                            case ObjThread.ACTIONS.UPDOP: {
                                    // Only a stop request touches the shared update object. No new
                                    // id is published, so the next message is not held back by the
                                    // id check.
                                    if (Service.objThread.requestState.ActionType == ObjThread.ACTIONTYPE.ONLINE_STOP) {
                                        Service.objThread.requestUpdOper.Stop = true;
                                    }
                                    break;
                                }
                        }
                    }
                }
            }

            // Reached only after _shutdown is set and the current pass has finished.
            Service.log.Write(5, new string[] { "MAIN: Shut down done" });
        }
        /// <summary>
        /// Called before each message is parsed. It clears the shared request state together with
        /// the oper and update fields, so values from an earlier message do not reach a new
        /// operation.
        /// </summary>
        private void resetRequest() {

            Service.objThread.resetRequest();
            this.oper_amount = 0;
            this.oper_auto = false;
            this.oper_currency = 0;
            this.oper_input = 0;
            this.oper_type = 0;
            this.oper_bill_number = "";
            this.oper_date = "";
            this.oper_trans_nt = "";

            this.upd_input = 0;
            this.upd_stop = 0;


        }
        /// <summary>
        /// Asks both loops to stop by setting the shared flag. It does not wait for them.
        /// WorkerThread finishes its current pass, and PrinterThread finishes its current scan and
        /// sleep.
        /// </summary>
        public void shutdown() {
            Service.log.Write(5, new string[] { "MAIN: Shutting down" });
            this._shutdown = true;
        }
    }
}
