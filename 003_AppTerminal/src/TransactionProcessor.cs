/*
 * Runs the terminal's request loop on its own thread, around the shared
 * TerminalService.CurrentTerminal. Each pass moves device events, info entries and finished
 * transaction states from the terminal's queues into the outgoing status and response queues.
 * While the terminal is idle, it then takes at most one JSON request, checks it by action name and
 * operation type, and publishes it by filling requestState, requestOp or requestCash and advancing
 * requestState.Id. A new request is read only when currentState.Id equals requestState.Id, and a
 * rejection is kept in a local reply that is sent at the start of the next pass. BuildResponse
 * turns transaction states into JSON, and certain statuses clear the current Action or set
 * IdleState, which lets requests through again.
 */
using System;
using System.Threading;
using Newtonsoft.Json.Linq;
using System.Globalization;
using QuateLio;

namespace App.Terminal
{
    /// <summary>
    /// Keeps the fields of the request being handled between RunLoop's checking pass and its
    /// publishing pass; Stop is the only way out of RunLoop.
    /// </summary>
    class TransactionProcessor
    {
        /// <summary>
        /// Longest user string copied to CurrentTerminal.User; a longer value is cut to its first
        /// 45 characters, so a 60-character user keeps only characters 0 to 44.
        /// </summary>
        private const int MaxUserLength = 45;
        
        /// <summary>
        /// Set by Stop and tested before each pass of RunLoop; RunLoop sets it to false when it
        /// starts, so a Stop made before RunLoop begins does not end the loop.
        /// </summary>
        private bool stopRequested = false;

        /// <summary>
        /// Amount for operation types 1 and 2; type 1 accepts zero, type 2 needs a value above
        /// zero.
        /// </summary>
        private int amount = 0;
        /// <summary>
        /// Must be non-zero for operation types 1 and 2, and is copied into their records.
        /// </summary>
        private int currency = 0;
        /// <summary>
        /// Input for types 1 and 2: 2 takes the cash path, which needs HasCash, and 1 takes the EMV
        /// path, which needs enableEmv.
        /// </summary>
        private int input = 0;
        /// <summary>
        /// Operation type from the requestop body: 1 maps to pay, 2 to refund, 3 to total and 4 to
        /// print_trans, with pay and refund taking their EMV forms when input is not 2.
        /// </summary>
        private int opType = 0;
        /// <summary>
        /// Copied into records of types 1, 2 and 4; ClearRequest does not reset it, and each
        /// requestop request overwrites it.
        /// </summary>
        private int print = 0;
        /// <summary>
        /// Must be non-empty for types 1 and 2.
        /// </summary>
        private string billNumber; // bill number
        /// <summary>
        /// Held in dd-MM-yyyy HH:mm:ss form once normalised; type 3 requires it, while type 2 on
        /// the EMV path and type 4 accept it empty.
        /// </summary>
        private string date; // date
        /// <summary>
        /// For type 4 it must be non-empty exactly when a date is given.
        /// </summary>
        private string transNt; // provider transaction number
        /// <summary>
        /// Set only for cash input from haveCash, where 1 gives true and 2 gives false; copied to
        /// CurrentTerminal.Auto and into type 1 records.
        /// </summary>
        private bool autoExchange = false; // auto exchange
        /// <summary>
        /// Accepted from 1 to 12; types 2 and 8 are only taken while a START_REGISTER action is
        /// current.
        /// </summary>
        private int cashOpType = 0; // cash operation type
        private int cashCurrency = 0; // cash operation currency
        /// <summary>
        /// Its meaning depends on cashOpType: the cassette for 4, an offset from 57 for 6 and from
        /// 68 for 9; it is copied into DispenserState.Input.
        /// </summary>
        private int cashSubType = 0; // cash operation subtype
        /// <summary>
        /// Copied as read into DispenserState.Amount when a register request is published.
        /// </summary>
        private int cashAmount = 0; // cash operation amount
        /// <summary>
        /// Required for cash types 9 and 10; it is parsed into a DenominationSet only when the
        /// request is published.
        /// </summary>
        private JToken cashInventory = null; // cash inventory
        /// <summary>
        /// The checks accept only 0, which maps a registerpayment request to ActionType 7.
        /// </summary>
        private int paymentInOut = 0; // register payment inout
        private int paymentActionType = 0; // register action type
        /// <summary>
        /// Read from requestop and registerop bodies; a null value becomes the AuxStrings empty
        /// entry when copied to the terminal.
        /// </summary>
        private string user = "";

        /// <summary>
        /// Fraud is checked before reset, so a terminal flagged for both reports the fraud message.
        /// On true, t holds the error reply, which RunLoop sends at the start of its next pass.
        /// </summary>
        private bool CheckBlocked(ref JToken t)
        {
            if (CheckFrauded(ref t)) return true;
            return CheckResetRequested(ref t);
        }

        /// <summary>
        /// Blocks while RequestReset is positive: t is replaced by a reply built from the
        /// soapdPOSBusy entry and the reset message, and the detection is logged at level 10. On
        /// false, t is left unchanged.
        /// </summary>
        private bool CheckResetRequested(ref JToken t)
        {
            if (TerminalService.CurrentTerminal.RequestReset > 0)
            {
                string s = AuxStrings.z((int)AuxStrings.s.msg_reset);
                t = PaymentHelpers.BuildJsonText(AuxStrings.z((int)AuxStrings.s.soapdPOSBusy), s);
                TerminalService.WriteLog(10, new string[] { AuxStrings.z((int)AuxStrings.s.restdetectado) });
                return true;
            }
            return false;
        }

        /// <summary>
        /// Frauded values 1 and 2 each have their own message, and any larger value uses
        /// msg_frauded; zero or a negative value does not block.
        /// </summary>
        private bool CheckFrauded(ref JToken t)
        {
            if (TerminalService.CurrentTerminal.Frauded > 0)
            {
                string s = AuxStrings.z((int)AuxStrings.s.msg_frauded);
                if (TerminalService.CurrentTerminal.Frauded == 1) s = AuxStrings.z((int)AuxStrings.s.msg_frauded_first);
                else if (TerminalService.CurrentTerminal.Frauded == 2) s = AuxStrings.z((int)AuxStrings.s.some_failed);

                t = PaymentHelpers.BuildJsonText(AuxStrings.z((int)AuxStrings.s.soapdPOSFrauded), s);
                TerminalService.WriteLog(10, new string[] { AuxStrings.z((int)AuxStrings.s.fdetectado) });
                return true;
            }
            return false;
        }

        /// <summary>
        /// Main loop of the processor thread, which runs until Stop. Each pass first sends what the
        /// previous pass produced, drains the terminal's queues, sleeps 50 ms and then handles at
        /// most one request. A request goes through two passes over its action name, one that reads
        /// and range-checks the body into fields and one that checks the terminal's current Action
        /// and sets requestState, before a final switch publishes it.
        /// </summary>
        internal void RunLoop()
        {
            JToken request = null;
            int logLevel = 10;
            TerminalService.WriteLog(logLevel, new string[] { string.Concat(AuxStrings.z((int)AuxStrings.s.threadIs), Thread.CurrentThread.Name, AuxStrings.z((int)AuxStrings.s.threadStarting)) });
            // A single DispenserState is used for every cash request: it is reset, refilled and
            // assigned to requestCash each time.
            DispenserState s = new DispenserState();
            // These act as out targets for the queue drains, and TryDequeue replaces their first
            // objects.
            TransactionState t = new TransactionState();
            TransactionState infoState = new TransactionState();
            DeviceState deviceState = new DeviceState();
            // Reply to the current request; a non-null value is queued on responseTokens at the
            // top of the next pass.
            JToken jt = null;
            // Local copy of the request Id. Each published request increments it and writes it
            // back to requestState.Id, so the Id grows by one per published request, starting from
            // the value read here.
            int stateid = TerminalService.CurrentTerminal.requestState.Id;
            this.stopRequested = false;
            // Clears the current Action so the first requestop passes the busy check in the second
            // pass.
            TerminalService.CurrentTerminal.currentState.Action = 0;
            TerminalService.WriteLog(logLevel, new string[] { AuxStrings.z((int)AuxStrings.s.threadLOOP) });
            for (; !this.stopRequested; )
            {
                if (jt != null)
                {
                    // Sent here, at the start of the following pass, so a branch that sets jt and
                    // ends with continue still gets its reply delivered.
                    TerminalService.responseTokens.Enqueue(jt);
                    jt = null;
                }
                // Each info entry gets the terminal's cash and EMV flags, plus the pending ticket
                // summary and recovery token when they exist, before it goes to statusTokens.
                while (TerminalService.CurrentTerminal.InfoEntries.TryDequeue(out infoState))
                {
                    infoState.HasCash = TerminalService.CurrentTerminal.HasCash ? 1 : 0;
                    infoState.HasEmv = TerminalService.CurrentTerminal.HasEmv ? 1 : 0;
                    JToken js;
                    if (TerminalService.CurrentTerminal.ticketSummary != null)
                    {
                        // The summary is read and cleared together, so it is attached to one
                        // status message only.
                        JToken k = TerminalService.CurrentTerminal.ticketSummary.ToJsonSummary();
                        TerminalService.CurrentTerminal.ticketSummary = null;
                        js = PaymentHelpers.SetJsonValue(infoState.ToJson(), AuxStrings.z((int)AuxStrings.s.ticket), k);
                    }
                    else
                    {
                        js = infoState.ToJson();
                    }
                    if (TerminalService.CurrentTerminal.RecoveryJToken != null)
                    {
                        js = PaymentHelpers.SetJsonValue(js, AuxStrings.z((int)AuxStrings.s.recovery), TerminalService.CurrentTerminal.RecoveryJToken);
                        // Cleared after use, so the recovery token also goes out with a single
                        // status message.
                        TerminalService.CurrentTerminal.RecoveryJToken = null;
                    }
                    if (infoState.Info != null)
                    {
                        PaymentHelpers.SetJsonValue(js, AuxStrings.z((int)AuxStrings.s.info), infoState.Info);
                    }
                    TerminalService.statusTokens.Enqueue(js);
                }
                while (TerminalService.CurrentTerminal.Events.TryDequeue(out deviceState)) TerminalService.responseTokens.Enqueue(deviceState.ToJson());
                while (TerminalService.CurrentTerminal.StatEntries.TryDequeue(out t)) TerminalService.responseTokens.Enqueue(BuildResponse(t));
                // Polling interval: queue entries and requests wait up to 50 ms before they are
                // handled.
                Thread.Sleep(50);
                // While the terminal is busy, a due request is taken from the queue and answered
                // with the fallback reply; it is not kept for later.
                if (!TerminalService.CurrentTerminal.IdleState)
                {
                    if (TerminalService.CurrentTerminal.requestState.Id == TerminalService.CurrentTerminal.currentState.Id && TerminalService.requestTokens.TryDequeue(out request)) jt = PaymentHelpers.CreateFallbackJson();
                    continue;
                }
                // The Id check holds new requests back until currentState.Id has reached the last
                // published requestState.Id.
                if (TerminalService.CurrentTerminal.requestState.Id == TerminalService.CurrentTerminal.currentState.Id && TerminalService.requestTokens.TryDequeue(out request))
                {
                    // Resets the terminal's pending requests and the fields listed in ClearRequest
                    // before the new body is read.
                    ClearRequest();
                    string actionName = PaymentHelpers.GetStringValue(request, AuxStrings.z((int)AuxStrings.s.action_name));
                    // A request without an action name gets the default reply and is logged.
                    if (actionName == null)
                    {
                        jt = PaymentHelpers.CreateDefaultJson();
                        TerminalService.WriteLog(logLevel, new string[] { AuxStrings.z((int)AuxStrings.s.strFaultMade) });
                        continue;
                    }
                    // First pass: read and range-check the body. A continue inside a switch case
                    // leaves the switch and restarts the for loop, so the reply is sent and no
                    // later step runs.
                    if (actionName == AuxStrings.z((int)AuxStrings.s.requestop))
                    {
                        JToken requestBody = PaymentHelpers.GetJsonToken(request, AuxStrings.z((int)AuxStrings.s.requestop));
                        if (requestBody == null)
                        {
                            jt = PaymentHelpers.CreateDefaultJson();
                            TerminalService.WriteLog(logLevel, new string[] { AuxStrings.z((int)AuxStrings.s.requestop_error) });
                            continue;
                        }
                        // type, print and user are read for every operation type before the
                        // per-type checks.
                        opType = PaymentHelpers.GetIntValue(requestBody, AuxStrings.z((int)AuxStrings.s.type));
                        print = PaymentHelpers.GetIntValue(requestBody, AuxStrings.z((int)AuxStrings.s.print));
                        user = PaymentHelpers.GetStringValue(requestBody, AuxStrings.z((int)AuxStrings.s.user));
                        switch (opType)
                        {
                            case 1:
                                amount = PaymentHelpers.GetIntValue(requestBody, AuxStrings.z((int)AuxStrings.s.amount));
                                currency = PaymentHelpers.GetIntValue(requestBody, AuxStrings.z((int)AuxStrings.s.currency));
                                input = PaymentHelpers.GetIntValue(requestBody, AuxStrings.z((int)AuxStrings.s.input));
                                billNumber = PaymentHelpers.GetStringValue(requestBody, AuxStrings.z((int)AuxStrings.s.billnumber));
                                // Type 1 needs a non-negative amount, a non-zero currency, input 1
                                // or 2 and a non-empty bill number; an amount of 0 passes.
                                if (amount < 0 || currency == 0 || input <= 0 || input > 2 || billNumber == null || billNumber.Length == 0)
                                {
                                    TerminalService.WriteLog(logLevel, new string[] { AuxStrings.z((int)AuxStrings.s.invalid_op_params) });
                                    jt = PaymentHelpers.CreateDefaultJson();
                                    continue;
                                }
                                // Cash input also needs haveCash set to 1 or 2, and any other
                                // value is rejected.
                                if (input == 2)
                                {
                                    switch (PaymentHelpers.GetIntValue(requestBody, "haveCash"))
                                    {
                                        case 1:
                                            autoExchange = true;
                                            break;
                                        case 2:
                                            autoExchange = false;
                                            break;
                                        default:
                                            jt = PaymentHelpers.CreateDefaultJson();
                                            TerminalService.WriteLog(logLevel, new string[] { AuxStrings.z((int)AuxStrings.s.invalid_haveCash) });
                                            continue;
                                    }
                                }
                                break;
                            case 2:
                                amount = PaymentHelpers.GetIntValue(requestBody, AuxStrings.z((int)AuxStrings.s.amount));
                                currency = PaymentHelpers.GetIntValue(requestBody, AuxStrings.z((int)AuxStrings.s.currency));
                                input = PaymentHelpers.GetIntValue(requestBody, AuxStrings.z((int)AuxStrings.s.input));
                                billNumber = PaymentHelpers.GetStringValue(requestBody, AuxStrings.z((int)AuxStrings.s.billnumber));
                                date = PaymentHelpers.GetStringProperty(requestBody, AuxStrings.z((int)AuxStrings.s.date));
                                transNt = PaymentHelpers.GetStringValue(requestBody, AuxStrings.z((int)AuxStrings.s.transnt));
                                // Unlike type 1, type 2 rejects an amount of 0.
                                if (billNumber == null || billNumber.Length == 0 || amount <= 0 || currency == 0)
                                {
                                    TerminalService.WriteLog(logLevel, new string[] { AuxStrings.z((int)AuxStrings.s.invalid_op_params) });
                                    jt = PaymentHelpers.CreateDefaultJson();
                                    continue;
                                }
                                // For cash refunds, where input is 2, the date and transNt checks
                                // below are skipped.
                                if (input != 2)
                                {
                                    // The date is normalised to dd-MM-yyyy HH:mm:ss by trying
                                    // three formats in turn: a full value is kept, a value without
                                    // seconds gains seconds and a date alone gains midnight. An
                                    // empty date is left empty.
                                    try
                                    {
                                        if (date.Length > 0)
                                        {
                                            // This parse only validates, and a value that matches
                                            // is kept unchanged.
                                            DateTime dt = DateTime.ParseExact(date, "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                                        }
                                    }
                                    catch (Exception) // may be dd-MM-yyyy HH:mm or dd-MM-yyyy
                                    {
                                        try
                                        {
                                            if (date.Length > 0)
                                            {
                                                // Minute form: seconds are added, so a time of 14:30
                                                // becomes 14:30:00.
                                                DateTime dt = DateTime.ParseExact(date, "dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture);
                                                date = dt.ToString("dd-MM-yyyy HH:mm:ss");
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            try
                                            {
                                                if (date.Length > 0)
                                                {
                                                    // Date-only form: 00:00:00 is appended.
                                                    DateTime dt = DateTime.ParseExact(date, "dd-MM-yyyy", CultureInfo.InvariantCulture);
                                                    date = dt.ToString("dd-MM-yyyy HH:mm:ss");
                                                }
                                            }
                                            catch (Exception)
                                            {
                                                // None of the three formats matched, so the request
                                                // is rejected.
                                                jt = PaymentHelpers.CreateDefaultJson();
                                                TerminalService.WriteLog(logLevel, new string[] { AuxStrings.z((int)AuxStrings.s.invalid_op_date) });
                                                continue;
                                            }
                                        }
                                    }
                                    // After normalisation a date that is given has 19 characters,
                                    // the length of dd-MM-yyyy HH:mm:ss. Since cash input skipped
                                    // this block, only input 1 passes here, and transNt must exist
                                    // but may be empty.
                                    if (input <= 0 || input > 2 || (date.Length != 19 && date.Length != 0) || transNt == null)
                                    {
                                        jt = PaymentHelpers.CreateDefaultJson();
                                        TerminalService.WriteLog(logLevel, new string[] { AuxStrings.z((int)AuxStrings.s.invalid_op_transnt) });
                                        continue;
                                    }
                                }
                                break;
                            case 3:
                                // Sets the loop thread's culture, which stays set for all later
                                // requests on this thread and so applies to the culture-dependent
                                // ToString calls here and in later passes.
                                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-IN");
                                date = PaymentHelpers.GetStringValue(requestBody, AuxStrings.z((int)AuxStrings.s.date));
                                // Type 3 needs a date of exactly ten characters in dd-MM-yyyy
                                // form; it is stored with 00:00:00 appended.
                                if (date == null || date.Length != 10)
                                {
                                    jt = PaymentHelpers.CreateDefaultJson();
                                    TerminalService.WriteLog(logLevel, new string[] { AuxStrings.z((int)AuxStrings.s.invalid_op_date_certificate) });
                                    continue;
                                }
                                try
                                {
                                    DateTime dt = DateTime.ParseExact(date, "dd-MM-yyyy", CultureInfo.InvariantCulture);
                                    date = dt.ToString("dd-MM-yyyy HH:mm:ss");
                                }
                                catch (Exception)
                                {
                                    jt = PaymentHelpers.CreateDefaultJson();
                                    TerminalService.WriteLog(logLevel, new string[] { AuxStrings.z((int)AuxStrings.s.invalid_op_date_certificate2) });
                                    continue;
                                }
                                break;
                            case 4:
                                // Type 4 accepts a full date or one without seconds, but not a
                                // date alone.
                                transNt = PaymentHelpers.GetStringValue(requestBody, AuxStrings.z((int)AuxStrings.s.transnt));
                                date = PaymentHelpers.GetStringProperty(requestBody, AuxStrings.z((int)AuxStrings.s.date));
                                try
                                {
                                    if (date.Length > 0)
                                    {
                                        DateTime dt = DateTime.ParseExact(date, "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                                    }
                                }
                                catch (Exception) // may be dd-MM-yyyy HH:mm
                                {
                                    try
                                    {
                                        if (date.Length > 0)
                                        {
                                            DateTime dt = DateTime.ParseExact(date, "dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture);
                                            date = dt.ToString("dd-MM-yyyy HH:mm:ss");
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        jt = PaymentHelpers.CreateDefaultJson();
                                        TerminalService.WriteLog(logLevel, new string[] { AuxStrings.z((int)AuxStrings.s.invalid_op_date) });
                                        continue;
                                    }
                                }
                                // transNt and the date must both be given, with the date at 19
                                // characters after normalisation, or both be empty; one without
                                // the other is rejected.
                                if (transNt == null || date == null || !((transNt.Length > 0 && date.Length == 19) || (transNt.Length == 0 && date.Length == 0)))
                                {
                                    jt = PaymentHelpers.CreateDefaultJson();
                                    TerminalService.WriteLog(logLevel, new string[] { AuxStrings.z((int)AuxStrings.s.invalid_op_date_certificate3) });
                                    continue;
                                }
                                break;
                            // Any other operation type is rejected, and the type number is logged.
                            default:
                                jt = PaymentHelpers.CreateDefaultJson();
                                TerminalService.WriteLog(logLevel, new string[] { string.Concat(AuxStrings.z((int)AuxStrings.s.opcode_error), opType, StringDecoder.Decode("")) });
                                continue;
                        }
                    }
                    else if (actionName == AuxStrings.z((int)AuxStrings.s.registerop) || actionName == StringDecoder.Decode("") || actionName == StringDecoder.Decode(""))
                    {
                        // registerop and its two other action names share a body, which is looked
                        // up under three keys in order; the first match wins.
                        JToken requestBody = PaymentHelpers.GetJsonToken(request, AuxStrings.z((int)AuxStrings.s.registerop));
                        if (requestBody == null) requestBody = PaymentHelpers.GetJsonToken(request, AuxStrings.z((int)AuxStrings.s.registerop2));
                        if (requestBody == null) requestBody = PaymentHelpers.GetJsonToken(request, AuxStrings.z((int)AuxStrings.s.registerop3));
                        if (requestBody == null)
                        {
                            TerminalService.WriteLog(logLevel, new string[] { AuxStrings.z((int)AuxStrings.s.registerop_error) });
                            jt = PaymentHelpers.CreateDefaultJson();
                            continue;
                        }
                        user = PaymentHelpers.GetStringValue(requestBody, AuxStrings.z((int)AuxStrings.s.user));
                        cashOpType = PaymentHelpers.GetIntValue(requestBody, AuxStrings.z((int)AuxStrings.s.register_optype));
                        cashSubType = PaymentHelpers.GetIntValue(requestBody, AuxStrings.z((int)AuxStrings.s.register_subtype));
                        cashCurrency = PaymentHelpers.GetIntValue(requestBody, AuxStrings.z((int)AuxStrings.s.register_currency));
                        cashAmount = PaymentHelpers.GetIntValue(requestBody, AuxStrings.z((int)AuxStrings.s.register_amount));
                        cashInventory = PaymentHelpers.GetJsonToken(requestBody, AuxStrings.z((int)AuxStrings.s.register_inventory));
                        // The cash type must be 1 to 12. Also, 1, 2 and 8 need a currency, 4 takes
                        // subtype 1 or 2, 6 takes 1 to 8, 9 and 10 need subtype 1 and an
                        // inventory, and 7 rejects subtypes above 2.
                        bool valid = cashOpType > 0 && cashOpType <= 12;
                        if (valid && (cashOpType == 1 || cashOpType == 2 || cashOpType == 8) && cashCurrency == 0) valid = false;
                        if (valid && cashOpType == 4 && (cashSubType < 1 || cashSubType > 2)) valid = false;
                        if (valid && cashOpType == 6 && (cashSubType < 1 || cashSubType > 8)) valid = false;
                        if (valid && (cashOpType == 9 || cashOpType == 10) && (cashSubType != 1 || cashInventory == null)) valid = false;
                        if (valid && cashOpType == 7 && cashSubType > 2) valid = false;
                        if (!valid)
                        {
                            TerminalService.WriteLog(logLevel, new string[] { AuxStrings.z((int)AuxStrings.s.invalid_op_params) });
                            jt = PaymentHelpers.CreateDefaultJson();
                            continue;
                        }
                    }
                    else if (actionName == AuxStrings.z((int)AuxStrings.s.registerpayment))
                    {
                        JToken requestBody = PaymentHelpers.GetJsonToken(request, AuxStrings.z((int)AuxStrings.s.registerpayment));
                        if (requestBody == null)
                        {
                            TerminalService.WriteLog(logLevel, new string[] { AuxStrings.z((int)AuxStrings.s.registerpayment_error) });
                            jt = PaymentHelpers.CreateDefaultJson();
                            continue;
                        }
                        paymentInOut = PaymentHelpers.GetIntValue(requestBody, "inout");
                        paymentActionType = PaymentHelpers.GetIntValue(requestBody, "actiontype");
                        // Only inout 0 together with actiontype 0 is accepted.
                        if (paymentInOut != 0 || paymentActionType != 0)
                        {
                            TerminalService.WriteLog(logLevel, new string[] { AuxStrings.z((int)AuxStrings.s.invalid_op_params) });
                            jt = PaymentHelpers.CreateDefaultJson();
                            continue;
                        }
                    }
                    else if (actionName != StringDecoder.Decode(""))
                    {
                        // Any other action name is rejected. The one name compared here has no
                        // body to read and is handled in the second pass.
                        TerminalService.WriteLog(logLevel, new string[] { string.Concat(AuxStrings.z((int)AuxStrings.s.action_error), actionName, StringDecoder.Decode("")) });
                        jt = PaymentHelpers.CreateDefaultJson();
                        continue;
                    }

                    // Second pass: check the terminal's current Action, then choose
                    // requestState.Action and ActionType for the request that passed the first
                    // pass.
                    if (actionName == AuxStrings.z((int)AuxStrings.s.requestop))
                    {
                        // A requestop while any Action is current is refused with the fallback
                        // reply.
                        if (TerminalService.CurrentTerminal.currentState.Action != 0)
                        {
                            TerminalService.WriteLog(logLevel, new string[] { StringDecoder.Decode("") });
                            jt = PaymentHelpers.CreateFallbackJson();
                            continue;
                        }
                        // Action is set before the per-type checks; if one of them rejects, the
                        // pass ends without advancing requestState.Id.
                        TerminalService.CurrentTerminal.requestState.Action = (int)RSt.Action.START_OP;
                        switch (opType)
                        {
                            case 1:
                                if (input == 2)
                                {
                                    // Cash payments are refused while fraud or a reset is flagged,
                                    // and jt then holds the reply built by CheckBlocked.
                                    if (CheckBlocked(ref jt)) continue;
                                    if (TerminalService.CurrentTerminal.HasCash)
                                    {
                                        // Auto passes the haveCash choice to the terminal.
                                        TerminalService.CurrentTerminal.Auto = autoExchange;
                                        TerminalService.CurrentTerminal.requestState.ActionType = Constants.Operations.pay;
                                    }
                                    else
                                    {
                                        TerminalService.WriteLog(logLevel, new string[] { StringDecoder.Decode("") });
                                        jt = PaymentHelpers.ParseJsonText(StringDecoder.Decode(""));
                                        continue;
                                    }
                                }
                                else
                                {
                                    // A payment that is not cash needs EMV to be enabled.
                                    if (TerminalService.CurrentTerminal.enableEmv)
                                    {
                                        TerminalService.CurrentTerminal.requestState.ActionType = Constants.Operations.pay_emv;
                                    }
                                    else
                                    {
                                        TerminalService.WriteLog(logLevel, new string[] { StringDecoder.Decode("") });
                                        jt = PaymentHelpers.ParseJsonText(StringDecoder.Decode(""));
                                        continue;
                                    }
                                }
                                break;
                            case 2:
                                if (input == 2)
                                {
                                    // Cash refunds follow the same blocking and HasCash rules as
                                    // cash payments.
                                    if (CheckBlocked(ref jt)) continue;
                                    if (TerminalService.CurrentTerminal.HasCash)
                                    {
                                        TerminalService.CurrentTerminal.Auto = autoExchange;
                                        TerminalService.CurrentTerminal.requestState.ActionType = Constants.Operations.refund;
                                    }
                                    else
                                    {
                                        TerminalService.WriteLog(logLevel, new string[] { StringDecoder.Decode("") });
                                        jt = PaymentHelpers.ParseJsonText(StringDecoder.Decode(""));
                                        continue;
                                    }
                                }
                                else
                                {
                                    if (TerminalService.CurrentTerminal.enableEmv)
                                    {
                                        TerminalService.CurrentTerminal.requestState.ActionType = Constants.Operations.refund_emv;
                                    }
                                    else
                                    {
                                        TerminalService.WriteLog(logLevel, new string[] { StringDecoder.Decode("") });
                                        jt = PaymentHelpers.ParseJsonText(StringDecoder.Decode(""));
                                        continue;
                                    }
                                }
                                break;
                            case 3:
                                // Totals and transaction printing also need EMV to be enabled.
                                if (TerminalService.CurrentTerminal.enableEmv)
                                {
                                    TerminalService.CurrentTerminal.requestState.ActionType = Constants.Operations.total;
                                }
                                else
                                {
                                    TerminalService.WriteLog(logLevel, new string[] { StringDecoder.Decode("") });
                                    jt = PaymentHelpers.ParseJsonText(StringDecoder.Decode(""));
                                    continue;
                                }
                                break;
                            case 4:
                                if (TerminalService.CurrentTerminal.enableEmv)
                                {
                                    TerminalService.CurrentTerminal.requestState.ActionType = Constants.Operations.print_trans;
                                }
                                else
                                {
                                    TerminalService.WriteLog(logLevel, new string[] { StringDecoder.Decode("") });
                                    jt = PaymentHelpers.ParseJsonText(StringDecoder.Decode(""));
                                    continue;
                                }
                                break;
                        }
                    }
                    else if (actionName == AuxStrings.z((int)AuxStrings.s.registerop) || actionName == StringDecoder.Decode("") || actionName == StringDecoder.Decode(""))
                    {
                        // With no Action current, a new register action starts. While
                        // START_REGISTER is current, only the stop types 2 and 8 are accepted, and
                        // any other Action gets the fallback reply.
                        if (TerminalService.CurrentTerminal.currentState.Action == 0)
                        {
                            // Types 2 and 8 are refused here because they are only taken while a
                            // START_REGISTER action is current.
                            if (cashOpType == 2 || cashOpType == 8)
                            {
                                TerminalService.WriteLog(logLevel, new string[] { StringDecoder.Decode("") });
                                jt = PaymentHelpers.BuildJsonText(StringDecoder.Decode(""), StringDecoder.Decode(""));
                                continue;
                            }
                            switch (cashOpType)
                            {
                                case 1:
                                    // Collecting, dispensing and types 6, 9 and 10 are refused
                                    // while fraud or a reset is flagged; opening, cassette
                                    // release, inventory and the resets are not.
                                    if (CheckBlocked(ref jt)) continue;
                                    TerminalService.CurrentTerminal.requestState.ActionType = Constants.Operations.start_collect;
                                    break;
                                case 3:
                                    TerminalService.CurrentTerminal.requestState.ActionType = Constants.Operations.open_nr;
                                    break;
                                case 4:
                                    // Subtype 1 gives release_cassette_a and subtype 2 gives
                                    // release_cassette_b, the only two values the first pass lets
                                    // through.
                                    if (cashSubType == 1) TerminalService.CurrentTerminal.requestState.ActionType = Constants.Operations.release_cassette_a;
                                    else TerminalService.CurrentTerminal.requestState.ActionType = Constants.Operations.release_cassette_b;
                                    break;
                                case 5:
                                    if (CheckBlocked(ref jt)) continue;
                                    TerminalService.CurrentTerminal.requestState.ActionType = Constants.Operations.dispense;
                                    break;
                                case 9:
                                    if (CheckBlocked(ref jt)) continue;
                                    // ActionType is 68 plus the subtype; the first pass allows
                                    // only subtype 1 for this type, which gives 69.
                                    if (cashSubType >= 1 && cashSubType <= 3) TerminalService.CurrentTerminal.requestState.ActionType = 68 + cashSubType;
                                    break;
                                case 10:
                                    if (CheckBlocked(ref jt)) continue;
                                    TerminalService.CurrentTerminal.requestState.ActionType = Constants.Operations.dispense_pickup;
                                    break;
                                case 6:
                                    if (CheckBlocked(ref jt)) continue;
                                    // ActionType is 57 plus the subtype, so subtypes 1 to 8 map to
                                    // 58 to 65.
                                    if (cashSubType >= 1 && cashSubType <= 8) TerminalService.CurrentTerminal.requestState.ActionType = 57 + cashSubType;
                                    break;
                                case 7:
                                    // Subtype 2 gives inventory_dispensable, and every other
                                    // accepted subtype gives inventory.
                                    if (cashSubType == 2) TerminalService.CurrentTerminal.requestState.ActionType = Constants.Operations.inventory_dispensable;
                                    else TerminalService.CurrentTerminal.requestState.ActionType = Constants.Operations.inventory;
                                    break;
                                case 11:
                                    TerminalService.CurrentTerminal.requestState.ActionType = Constants.Operations.reset_levels;
                                    break;
                                case 12:
                                    TerminalService.CurrentTerminal.requestState.ActionType = Constants.Operations.reset;
                                    break;
                            }
                            // Set after the switch, so every accepted type starts a START_REGISTER
                            // action.
                            TerminalService.CurrentTerminal.requestState.Action = (int)RSt.Action.START_REGISTER;
                        }
                        else if (TerminalService.CurrentTerminal.currentState.Action == (int)RSt.Action.START_REGISTER)
                        {
                            if (cashOpType == 2 || cashOpType == 8)
                            {
                                // While START_REGISTER is current, type 2 gives stop_collect and
                                // type 8 gives stop_collect_exchange.
                                if (cashOpType == 2) TerminalService.CurrentTerminal.requestState.ActionType = Constants.Operations.stop_collect;
                                else TerminalService.CurrentTerminal.requestState.ActionType = Constants.Operations.stop_collect_exchange;
                            }
                            else
                            {
                                TerminalService.WriteLog(logLevel, new string[] { string.Concat(StringDecoder.Decode(""), TerminalService.CurrentTerminal.currentState.Action, StringDecoder.Decode("")) });
                                jt = PaymentHelpers.BuildJsonText(StringDecoder.Decode(""), StringDecoder.Decode(""));
                                continue;
                            }
                        }
                        else
                        {
                            TerminalService.WriteLog(logLevel, new string[] { string.Concat(StringDecoder.Decode(""), TerminalService.CurrentTerminal.currentState.Action, StringDecoder.Decode("")) });
                            jt = PaymentHelpers.CreateFallbackJson();
                            continue;
                        }
                    }
                    else if (actionName == StringDecoder.Decode(""))
                    {
                        // This action acts only on an Action that is already current, so with none
                        // it is refused.
                        if (TerminalService.CurrentTerminal.currentState.Action == 0)
                        {
                            TerminalService.WriteLog(logLevel, new string[] { StringDecoder.Decode("") });
                            jt = PaymentHelpers.ParseJsonText(StringDecoder.Decode(""));
                            continue;
                        }
                        if (TerminalService.CurrentTerminal.currentState.Action == (int)RSt.Action.START_OP)
                        {
                            // Refused for an EMV payment; any other START_OP type sets
                            // requestState.Action to 2.
                            if (TerminalService.CurrentTerminal.currentState.ActionType == Constants.Operations.pay_emv)
                            {
                                TerminalService.WriteLog(logLevel, new string[] { StringDecoder.Decode("") });
                                jt = PaymentHelpers.BuildJsonText(StringDecoder.Decode(""), StringDecoder.Decode(""));
                                continue;
                            }
                            TerminalService.CurrentTerminal.requestState.Action = 2;
                        }
                        else if (TerminalService.CurrentTerminal.currentState.Action == (int)RSt.Action.START_REGISTER)
                        {
                            // In START_REGISTER, only start_collect can take this action.
                            if (TerminalService.CurrentTerminal.currentState.ActionType != Constants.Operations.start_collect)
                            {
                                TerminalService.WriteLog(logLevel, new string[] { string.Concat(StringDecoder.Decode(""), TerminalService.CurrentTerminal.currentState.Action, StringDecoder.Decode("")) });
                                jt = PaymentHelpers.CreateDefaultJson();
                                continue;
                            }
                            TerminalService.CurrentTerminal.requestState.Action = 2;
                        }
                        else
                        {
                            TerminalService.WriteLog(logLevel, new string[] { StringDecoder.Decode("") });
                            jt = PaymentHelpers.CreateFallbackJson();
                            continue;
                        }
                    }
                    else if (actionName == AuxStrings.z((int)AuxStrings.s.registerpayment))
                    {
                        // registerpayment needs a current START_OP that is not an EMV payment; it
                        // then sets Action 4.
                        if (TerminalService.CurrentTerminal.currentState.Action == 0)
                        {
                            TerminalService.WriteLog(logLevel, new string[] { StringDecoder.Decode("") });
                            jt = PaymentHelpers.ParseJsonText(StringDecoder.Decode(""));
                            continue;
                        }
                        if (TerminalService.CurrentTerminal.currentState.Action != (int)RSt.Action.START_OP)
                        {
                            TerminalService.WriteLog(logLevel, new string[] { StringDecoder.Decode("") });
                            jt = PaymentHelpers.CreateFallbackJson();
                            continue;
                        }
                        if (TerminalService.CurrentTerminal.currentState.ActionType == Constants.Operations.pay_emv)
                        {
                            TerminalService.WriteLog(logLevel, new string[] { StringDecoder.Decode("") });
                            jt = PaymentHelpers.BuildJsonText(StringDecoder.Decode(""), StringDecoder.Decode(""));
                            continue;
                        }
                        TerminalService.CurrentTerminal.requestState.Action = 4;
                        if (paymentInOut == 0)
                        {
                            TerminalService.CurrentTerminal.requestState.ActionType = 7;
                        }
                        else if (TerminalService.CurrentTerminal.enableEmv)
                        {
                            TerminalService.CurrentTerminal.requestState.ActionType = 1;
                        }
                        else
                        {
                            TerminalService.WriteLog(logLevel, new string[] { StringDecoder.Decode("") });
                            jt = PaymentHelpers.ParseJsonText(StringDecoder.Decode(""));
                            continue;
                        }
                    }
                    else
                    {
                        // Any action name not matched above gets the default reply.
                        TerminalService.WriteLog(logLevel, new string[] { string.Concat(StringDecoder.Decode(""), actionName, StringDecoder.Decode("")) });
                        jt = PaymentHelpers.CreateDefaultJson();
                        continue;
                    }

                    // Each request that gets this far copies its user to the terminal, cut to
                    // MaxUserLength; a null user becomes the AuxStrings empty entry.
                    if (user != null)
                    {
                        if (user.Length > MaxUserLength) TerminalService.CurrentTerminal.User = user.Substring(0, MaxUserLength);
                        else TerminalService.CurrentTerminal.User = user;
                    }
                    else TerminalService.CurrentTerminal.User = AuxStrings.z((int)AuxStrings.s.empty);
                    // Publishes by requestState.Action, and each case that publishes stores its
                    // data before it writes the new Id.
                    switch (TerminalService.CurrentTerminal.requestState.Action)
                    {
                        case (int)RSt.Action.START_OP: // = 1
                            // Only the fields each operation type uses are copied: type 3 carries
                            // just the date, and type 4 the date, transNt and print.
                            TransactionRecord n = new TransactionRecord();
                            switch (opType)
                            {
                                case 1:
                                    n.Amount = amount;
                                    n.Currency = currency;
                                    n.Input = input;
                                    n.BillNumber = billNumber;
                                    n.AutoExchange = autoExchange;
                                    n.Type = 1;
                                    n.Print = print;
                                    // stateid changes only when a request is published, so
                                    // rejected requests leave the Id sequence as it is.
                                    stateid++;
                                    TerminalService.CurrentTerminal.requestOp = n;
                                    TerminalService.CurrentTerminal.requestState.Id = stateid;
                                    break;
                                case 2:
                                    n.Amount = amount;
                                    n.Currency = currency;
                                    n.Input = input;
                                    n.BillNumber = billNumber;
                                    n.TransNt = transNt;
                                    n.Date = date;
                                    n.Type = 2;
                                    n.Print = print;
                                    stateid++;
                                    TerminalService.CurrentTerminal.requestOp = n;
                                    TerminalService.CurrentTerminal.requestState.Id = stateid;
                                    break;
                                case 3:
                                    n.Date = date;
                                    n.Type = 3;
                                    stateid++;
                                    TerminalService.CurrentTerminal.requestOp = n;
                                    TerminalService.CurrentTerminal.requestState.Id = stateid;
                                    break;
                                case 4:
                                    n.Date = date;
                                    n.TransNt = transNt;
                                    n.Type = 4;
                                    n.Print = print;
                                    stateid++;
                                    TerminalService.CurrentTerminal.requestOp = n;
                                    TerminalService.CurrentTerminal.requestState.Id = stateid;
                                    break;
                            }
                            break;
                        // Inventory is parsed only for type 9 with subtype 1 and for type 10. A
                        // missing inventory or any exception while reading it gives the
                        // invalid_inventory reply, and nothing is published.
                        case (int)RSt.Action.START_REGISTER: // = 3
                            bool good = true;
                            DenominationSet requestedInventory = new DenominationSet();
                            if ((cashOpType == 9 && cashSubType == 1) || cashOpType == 10)
                            {
                                if (cashInventory != null)
                                {
                                    try
                                    {
                                        // Currency is read as a number and stored as its decimal
                                        // string, so 12 becomes "12".
                                        requestedInventory.Currency = PaymentHelpers.GetIntValue(cashInventory, AuxStrings.z((int)AuxStrings.s.currency)).ToString();
                                        JArray l = PaymentHelpers.GetJsonArray(cashInventory, AuxStrings.z((int)AuxStrings.s.denominations));
                                        foreach (JToken j in l)
                                        {
                                            // Each entry adds a Denomination built from denom and
                                            // denomCount, with 1 as the third argument for every
                                            // entry.
                                            requestedInventory.Denom.Add(new Denomination(PaymentHelpers.GetIntValue(j, AuxStrings.z((int)AuxStrings.s.denom)), PaymentHelpers.GetIntValue(j, AuxStrings.z((int)AuxStrings.s.denomCount)), 1));
                                        }
                                    }
                                    catch (Exception) { good = false; }
                                }
                                else good = false;
                            }
                            // With good false, the request ends here and the Id is not advanced.
                            if (!good)
                            {
                                TerminalService.WriteLog(logLevel, new string[] { AuxStrings.z((int)AuxStrings.s.invalid_inventory) });
                                jt = PaymentHelpers.CreateDefaultJson();
                                continue;
                            }
                            // The shared DispenserState is reset before it is refilled, so values
                            // from an earlier cash request do not remain.
                            s.Reset();
                            s.Input = cashSubType;
                            s.Type = cashOpType;
                            s.Currency = cashCurrency;
                            s.Amount = cashAmount;
                            // For every other cash type, inventory stays the new, empty
                            // DenominationSet.
                            s.inventory = requestedInventory;
                            stateid++;
                            // requestCash is assigned the same object each time, and it is written
                            // before the new Id.
                            TerminalService.CurrentTerminal.requestCash = s;
                            TerminalService.CurrentTerminal.requestState.Id = stateid;
                            break;
                        // Action 2 carries no data, so only the Id is advanced.
                        case 2:
                            stateid++;
                            TerminalService.CurrentTerminal.requestState.Id = stateid;
                            break;
                        // Action 4 with ActionType 7 sets Stop on requestUpdOper and does not
                        // advance the Id.
                        case 4:
                            if (TerminalService.CurrentTerminal.requestState.ActionType == 7)
                            {
                                TerminalService.CurrentTerminal.requestUpdOper.Stop = true;
                            }
                            break;
                    }
                }
            }
            // Logged once the loop has ended after Stop.
            TerminalService.WriteLog(logLevel, new string[] { string.Concat(AuxStrings.z((int)AuxStrings.s.threadIs), Thread.CurrentThread.Name, AuxStrings.z((int)AuxStrings.s.threadClosing)) });
        }

        /// <summary>
        /// Called before each new request is read. Resets the terminal's pending requests and the
        /// request fields below; print, user, cashSubType, cashAmount and cashInventory are not
        /// reset here and keep their last values until a later request sets them.
        /// </summary>
        private void ClearRequest()
        {
            TerminalService.CurrentTerminal.ResetRequests();
            amount = 0;
            autoExchange = false; // auto exchange
            currency = 0;
            input = 0;
            opType = 0;
            billNumber = ""; // bill number
            date = "";
            transNt = "";
            cashOpType = 0; // cash operation
            cashCurrency = 0; // cash operation currency
            paymentInOut = 0; // register payment inout
            paymentActionType = 0; // register action type
        }

        /// <summary>
        /// Turns a transaction state into a response. It works on a shallow copy, so the flags and
        /// message set here do not change t. The status of t then decides which extra objects are
        /// attached and whether the current Action is cleared or IdleState is set.
        /// </summary>
        internal JToken BuildResponse(TransactionState t)
        {
            TransactionState st = (TransactionState)t.ShallowCopy();
            st.HasCash = TerminalService.CurrentTerminal.HasCash ? 1 : 0;
            st.HasEmv = TerminalService.CurrentTerminal.HasEmv ? 1 : 0;
            st.CashInput = TerminalService.CurrentTerminal.CashInput;
            // A status of "0" while fraud or a reset is flagged gets a blocking message: Frauded
            // values 1, 2 and 3 each have their own, and any other value, including 0 when only a
            // reset is pending, gets msg_blocked.
            if (t.status == "0" && (TerminalService.CurrentTerminal.Frauded > 0 || TerminalService.CurrentTerminal.RequestReset > 0))
            {
                switch (TerminalService.CurrentTerminal.Frauded)
                {
                    case 1:
                        st.Msg = AuxStrings.z((int)AuxStrings.s.msg_frauded_collect);
                        break;
                    case 2:
                        st.Msg = StringDecoder.Decode("");
                        break;
                    case 3:
                        st.Msg = StringDecoder.Decode("");
                        break;
                    default:
                        st.Msg = AuxStrings.z((int)AuxStrings.s.msg_blocked);
                        break;
                }
            }
            // Serialised after the message is chosen, so the blocking message is part of the
            // reply.
            JToken s = st.ToJson();
            // Ticket data is attached for these statuses. GetTicketJson resets the terminal's
            // ticket after serialising it, so each ticket is sent once.
            if (t.status == "0" || t.status == "" || t.status == AuxStrings.z((int)AuxStrings.s.status_ticket) || t.status == StringDecoder.Decode(""))
            {
                s = PaymentHelpers.SetJsonValue(s, AuxStrings.z((int)AuxStrings.s.ticket), GetTicketJson());
            }
            // Totals are attached for one status and are reset after they are read.
            if (t.status == StringDecoder.Decode(""))
            {
                s = PaymentHelpers.SetJsonValue(s, AuxStrings.z((int)AuxStrings.s.total), GetTotalJson());
            }
            // Inventory is attached for these statuses and is not reset.
            if (t.status == AuxStrings.z((int)AuxStrings.s.inventory) || t.status == StringDecoder.Decode("") || t.status == StringDecoder.Decode("") || t.status == StringDecoder.Decode(""))
            {
                s = PaymentHelpers.SetJsonValue(s, AuxStrings.z((int)AuxStrings.s.stypes), GetInventoryJson());
            }
            // An empty status skips the checks that clear Action and set IdleState.
            if (t.status.Length > 0)
            {
                // Only the first five characters are compared: a 3-character status is compared
                // whole, and an 8-character one by its first five.
                string prefix = t.status.Substring(0, Math.Min(5, t.status.Length));
                if ((TerminalService.CurrentTerminal.OnlyEmv && (prefix == AuxStrings.z((int)AuxStrings.s.ended) || prefix == StringDecoder.Decode(""))) || prefix == StringDecoder.Decode(""))
                {
                    // Clearing Action lets the next requestop pass the busy check in RunLoop's
                    // second pass.
                    TerminalService.CurrentTerminal.currentState.Action = 0;
                }
                string code = t.status;
                if (code == StringDecoder.Decode("") || code == StringDecoder.Decode("") || code == StringDecoder.Decode("")
                    || code == StringDecoder.Decode("") || code == StringDecoder.Decode("") || code == StringDecoder.Decode("")
                    || code == StringDecoder.Decode("") || code == StringDecoder.Decode("") || code == StringDecoder.Decode(""))
                {
                    // Setting IdleState lets RunLoop take requests again; until then, due requests
                    // are answered with the fallback reply.
                    TerminalService.CurrentTerminal.IdleState = true;
                }
            }
            // Info from the state is added when it is present.
            if (t.Info != null)
            {
                PaymentHelpers.SetJsonValue(s, StringDecoder.Decode("mŭɤͮ"), t.Info);
            }
            return s;
        }

        /// <summary>
        /// Serialises the terminal's inventory without changing it.
        /// </summary>
        internal JToken GetInventoryJson()
        {
            DenominationSet inventory = TerminalService.CurrentTerminal.inventory;
            return inventory.ToJson();
        }
        /// <summary>
        /// Serialises the daily totals and then resets them, so each call returns the totals
        /// gathered since the previous call.
        /// </summary>
        internal JToken GetTotalJson()
        {
            DailySummary total = TerminalService.CurrentTerminal.total;
            JToken st = total.ToJson();
            TerminalService.CurrentTerminal.total.Reset();
            return st;
        }
        /// <summary>
        /// Serialises the current ticket and then resets it, so two calls in a row return the
        /// ticket and then a reset one.
        /// </summary>
        internal JToken GetTicketJson()
        {
            TicketRecord ticket = TerminalService.CurrentTerminal.ticket;
            JToken st = ticket.ToJson();
            TerminalService.CurrentTerminal.ticket.Reset();
            return st;
        }
        /// <summary>
        /// Asks RunLoop to exit after it finishes its current pass, including any wait in its 50 ms
        /// sleep; the stop is logged at level 5.
        /// </summary>
        internal void Stop()
        {
            TerminalService.WriteLog(5, new string[] { AuxStrings.z((int)AuxStrings.s.threadStopped) });
            stopRequested = true;
        }
    }

}
