/*
 * Holds the terminal's shared runtime state: settings read from the registry, a local SQLite
 * store, paired request and current records for the operation, cash, action and input, queues of
 * transaction and device entries, and a set of flags. Nearly every field is static, so all
 * instances read and write the same state, and each construction re-creates the shared records and
 * queues. Callers fill the request records and then call SyncSnapshots to publish them as the
 * current ones. ResetRequests clears the cash and input requests afterwards. Most accessors take
 * the one static lock, and a few bypass it.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using QuateLio;
using Newtonsoft.Json.Linq;

namespace App.Terminal
{
    /// <summary>
    /// Every instance shares the static state below. Building a second instance replaces the shared
    /// records, queues and settings that the first one set up.
    /// </summary>
    class SaimaPayTerminal
    {
        /// <summary>
        /// Static, so one lock guards the state of all instances. Accessors that take it only
        /// protect the swap of a field. Members of an object returned from a getter can still be
        /// changed after the lock is released.
        /// </summary>
        private static readonly Object syncRoot = new Object();

        /// <summary>
        /// These three strings and _idDb are the only per-instance fields. All the other state
        /// lives in static fields.
        /// </summary>
        private string      _user = StringDecoder.Decode("");
        private string      _terminalName = StringDecoder.Decode("");
        private string      _mac = StringDecoder.Decode("");

        /// <summary>
        /// Stays 0 until ID_DB is set. Nothing in this class assigns it.
        /// </summary>
        private int _idDb = 0;

        /// <summary>
        /// Filled by the constructor from a ';'-separated registry value. It is never left null
        /// after construction, and failures produce an empty array.
        /// </summary>
        private static String[] _ccMail;
        private static String _toMail;

        /// <summary>
        /// The request records are written by callers. SyncSnapshots copies them into the current
        /// ones, so current values only change when it runs.
        /// </summary>
        private static ActionRecord _currentState;
        private static ActionRecord _requestState;
        private static ActionRecord _beforeReset;

        private static TransactionRecord _currentOp;
        private static TransactionRecord _requestOp;
        private static ExchangeRequest _recoverOp;

        private static ConcurrentQueue<TransactionState> _statEntries;
        private static ConcurrentQueue<TransactionState> _infoEntries;
        private static ConcurrentQueue<DeviceState> _events;

        /// <summary>
        /// Not set by the constructor, so it stays null until StatusCash is assigned.
        /// </summary>
        private static BitArray _statusCash;

        private static TicketRecord _ticket;
        private static TicketRecord _ticketSummary;

        private static CancelState _cancel;

        private static DispenserState _currentCash;
        private static DispenserState _requestCash;

        private static InputState _currentUpdOper;
        private static InputState _requestUpdOper;

        private static DailySummary _total;
        private static DenominationSet _inventory;

        /// <summary>
        /// The constructor clears this to null. Readers must handle the case where no recovery data
        /// has been set.
        /// </summary>
        private static JToken _recoveryJToken;
        private static int _idRecovery;

        internal static QuateLio.CyteviaPayDB SaimaPayDatabase;

        private static bool _idle;

        private static bool _auto = false;
        private static bool _onlyEmv = false;
        private static bool _hasEmv = false;
        private static bool _hasCash = false;
        private static bool _test = false;
        private static bool _printTrans = false;
        private static bool _totalReq = false;

        private static int _cashInput = 0;

        private static String _uuid = StringDecoder.Decode("");
        private static String _endpoint = StringDecoder.Decode("");
        
        /// <summary>
        /// Both default to true, and the constructor can only clear them. Because they are static,
        /// a value cleared by one construction is still false when the next instance is built.
        /// </summary>
        private static bool _enableEmv = true;
        private static bool _enableCash = true;

        /// <summary>
        /// Starts as true, so the terminal counts as failed until something sets it otherwise.
        /// </summary>
        private static bool _hasFailed = true;

        private static int _frauded = 0;
        private static int _requestReset = 0;

        private static int _amountDispenseCoins = 0;
        private static int _amountDispenseNotes = 0;

        /// <summary>
        /// Recovery starts as true and RecoveryReset as false.
        /// </summary>
        private static bool _recovery = true;
        private static bool _recoveryReset = false;

        private static bool _sendTicket = false;

        private static bool _findRecoveryReset = false;

        /// <summary>
        /// Everything runs under syncRoot. The property setters called inside take the same lock
        /// again, and Monitor allows this re-entry on the same thread.
        /// </summary>
        internal SaimaPayTerminal()
        {
            lock (syncRoot)
            {
                try
                {
                    // A registry read failure only logs the exception with code -1. The uuid and
                    // endpoint then keep their earlier values, and construction goes on.
                    _uuid = PaymentHelpers.ReadRegistryEntry(StringDecoder.Decode(""));
                    // The endpoint is built from three parts, with the registry value in the
                    // middle between two fixed pieces.
                    _endpoint = StringDecoder.Decode("") + PaymentHelpers.ReadRegistryEntry(StringDecoder.Decode("")) + StringDecoder.Decode("");
                }
                catch (Exception ex){ TerminalService.WriteLog(-1, new string[] { ex.ToString() }); }

                // The store file sits in the directory of the running assembly.
                string storeFile = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + StringDecoder.Decode("");
                // The file's existence is recorded before the database object is built. Only a
                // file that was missing at that moment gets created and has the schema run on it.
                bool storeMissing = !System.IO.File.Exists(storeFile);
                Database = new QuateLio.CyteviaPayDB(storeFile);
                if (storeMissing)
                {
                    try
                    {
                        System.Data.SQLite.SQLiteConnection.CreateFile(storeFile);
                        // The schema comes from schema.sql in the service directory and is run as
                        // one script on the new file.
                        Database.runSQL(System.IO.File.ReadAllText(PaymentHelpers.ServiceDirectory + "schema.sql"));
                    }
                    catch (Exception ex) { }
                }
                
                // Fresh records replace any earlier ones. References that other code obtained
                // before this point keep pointing at the old objects.
                this.currentState = new ActionRecord();
                this.requestState = new ActionRecord();
                this.currentOp    = new TransactionRecord();
                this.RecoverOp    = new ExchangeRequest();
                this.requestOp    = new TransactionRecord();

                StatEntries       = new ConcurrentQueue<TransactionState>();
                InfoEntries       = new ConcurrentQueue<TransactionState>();
                Events            = new ConcurrentQueue<DeviceState>();

                ticket            = new TicketRecord();
                // The ticket summary starts as null, unlike ticket. Callers must check for null
                // before using it.
                ticketSummary     = null;

                RecoveryJToken    = null;

                this.cancel       = new CancelState();
                this.currentCash  = new DispenserState();
                this.requestCash  = new DispenserState();
                this.requestUpdOper = new InputState();
                this.currentUpdOper = new InputState();
                
                this.total        = new DailySummary();

                try
                {
                    // A value such as "x;y" splits into two entries. An empty value gives an empty
                    // array, and any exception, including one from the read itself, also gives an
                    // empty array.
                    var str = PaymentHelpers.ReadRegistryEntry32(StringDecoder.Decode(""));
                    if (str.Length > 0)
                        CCMail = str.Split(';');
                    else
                        CCMail = new string[0];
                }
                catch (Exception ex)
                {
                    CCMail = new string[0];
                }

                // This read is not inside a try block, so an exception from it propagates out of
                // the constructor. An empty result falls back to a fixed decoded value.
                ToMail = PaymentHelpers.ReadRegistryEntry32(StringDecoder.Decode(""));
                if (ToMail.Length <= 0)
                    ToMail = StringDecoder.Decode("");

                inventory = new DenominationSet();
                _idle = false;

                try 
                {
                    // Each feature is switched off when its registry value differs from the
                    // expected decoded value. An exception here leaves both flags as they were.
                    if (PaymentHelpers.ReadRegistryEntry32(StringDecoder.Decode("")) != StringDecoder.Decode(""))
                        enableEmv = false;

                    if (PaymentHelpers.ReadRegistryEntry32(StringDecoder.Decode("")) != StringDecoder.Decode(""))
                        enableCash = false;
                }
                catch (Exception ex){}
            }
        }

        /// <summary>
        /// All four copies happen under one lock, so no locked setter can interleave with them.
        /// Each current field is reassigned rather than mutated, so a reference obtained earlier
        /// still sees the previous snapshot. Only currentOp goes through Clone; the other three use
        /// ShallowCopy. Calling ResetRequests before this method would publish the cleared cash and
        /// input requests.
        /// </summary>
        internal void SyncSnapshots()
        {
            lock (syncRoot)
            {
                this.currentOp = (TransactionRecord)requestOp.Clone();
                this.currentCash = (DispenserState)requestCash.ShallowCopy();
                this.currentState = (ActionRecord)requestState.ShallowCopy();
                this.currentUpdOper = (InputState)requestUpdOper.ShallowCopy();
            }
        }

        /// <summary>
        /// Only the cash and input requests are reset. requestOp and requestState keep their
        /// contents.
        /// </summary>
        internal void ResetRequests()
        {
            lock (syncRoot)
            {
                requestCash.Reset();
                requestUpdOper.Reset();
            }
        }

        /// <summary>
        /// Neither dispense amount takes the lock. Single int reads and writes are atomic, but a
        /// read-modify-write on these from two threads can lose an update.
        /// </summary>
        internal int AmountDispenseCoins
        {
            get
            {
                return _amountDispenseCoins;
            }

            set
            {
                _amountDispenseCoins = value;
            }
        }

        internal int AmountDispenseNotes
        {
            get
            {
                return _amountDispenseNotes;
            }

            set
            {
                _amountDispenseNotes = value;
            }
        }
        /// <summary>
        /// Starts at 0. It is an int rather than a flag, so callers can store counts or codes in
        /// it.
        /// </summary>
        internal int Frauded
        {
            get
            {
                lock (syncRoot)
                {
                    return _frauded;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _frauded = value;
                }
            }
        }

        internal int RequestReset
        {
            get
            {
                lock (syncRoot)
                {
                    return _requestReset;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _requestReset = value;
                }
            }
        }

        internal bool Recovery
        {
            get
            {
                lock (syncRoot)
                {
                    return _recovery;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _recovery = value;
                }
            }
        }

        internal bool RecoveryReset
        {
            get
            {
                lock (syncRoot)
                {
                    return _recoveryReset;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _recoveryReset = value;
                }
            }
        }

        /// <summary>
        /// Unlike Recovery and RecoveryReset, this flag is read and written without syncRoot.
        /// </summary>
        internal bool FindRecoveryReset
        {
            get
            {
                return _findRecoveryReset;
            }
            set
            {
                _findRecoveryReset = value;
            }
        }

        internal int ID_DB
        {
            get
            {
                lock (syncRoot)
                {
                    return _idDb;
                }
            }
            set
            {
                lock (syncRoot)
                {
                    _idDb = value;
                }
            }
        }

        /// <summary>
        /// This is an instance view over the static SaimaPayDatabase. Setting it through any
        /// instance changes the store seen by all of them and by direct users of the static field.
        /// </summary>
        internal QuateLio.CyteviaPayDB Database
        {
            get
            {
                return SaimaPayDatabase;
            }
            set
            {
                SaimaPayDatabase = value;
            }
        }

        internal bool HasFailed
        {
            get
            {
                return _hasFailed;
            }
            set
            {
                _hasFailed = value;
            }
        }

        /// <summary>
        /// The lower-case name matches the public accessors used for this state elsewhere in the
        /// class. HasCash also reads this property.
        /// </summary>
        internal bool enableEmv
        {
            get
            {
                lock (syncRoot)
                {
                    return _enableEmv;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _enableEmv = value;
                }
            }
        }

        internal bool enableCash
        {
            get
            {
                lock (syncRoot)
                {
                    return _enableCash;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _enableCash = value;
                }
            }
        }

        internal bool IdleState
        {
            get
            {
                lock (syncRoot)
                {
                    return _idle;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _idle = value;
                }
            }
        }

        /// <summary>
        /// Read-only here. Only the constructor assigns the uuid, from the registry.
        /// </summary>
        internal String SaimaPayUuid
        {
            get
            {
                lock (syncRoot)
                {
                    return _uuid;
                }
            }
        }

        internal String SaimaPayEndpoint
        {
            get
            {
                lock (syncRoot)
                {
                    return _endpoint;
                }
            }
            set
            {
                lock (syncRoot)
                {
                    _endpoint = value;
                }
            }
        }

        internal DailySummary total
        {
            get
            {
                lock (syncRoot)
                {
                    return _total;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _total = value;
                }
            }
        }

        internal BitArray StatusCash
        {
            get
            {
                lock (syncRoot)
                {
                    return _statusCash;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _statusCash = value;
                }
            }
        }

        internal bool Auto
        {
            get
            {
                lock (syncRoot)
                {
                    return _auto;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _auto = value;
                }
            }
        }

        /// <summary>
        /// Returns the shared array itself, so changing an element also changes what every other
        /// caller sees.
        /// </summary>
        internal String[] CCMail
        {
            get
            {
                lock (syncRoot)
                {
                    return _ccMail;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _ccMail = value;
                }
            }
        }

        internal String ToMail
        {
            get
            {
                lock (syncRoot)
                {
                    return _toMail;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _toMail = value;
                }
            }
        }

        internal String Mac
        {
            get
            {
                lock (syncRoot)
                {
                    return _mac;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _mac = value;
                }
            }
        }

        internal String TerminalName
        {
            get
            {
                lock (syncRoot)
                {
                    return _terminalName;
                }
            }

            // Null or empty input is ignored and the previous name stays. For example, a
            // 25-character name is stored as its first 20 characters, and a 12-character name is
            // stored unchanged.
            set
            {
                lock (syncRoot)
                {
                    if (value == null || value.Length <= 0)
                        return;
                    else if (value.Length > 20)
                        _terminalName = value.Substring(0, 20);
                    else
                        _terminalName = value;
                }
            }
        }

        internal bool SendTicket
        {
            get
            {
                return _sendTicket;
            }

            set
            {
                _sendTicket = value;
            }
        }

        internal String User
        {
            get
            {
                lock (syncRoot)
                {
                    return _user;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _user = value;
                }
            }
        }

        /// <summary>
        /// Returns the raw flag ANDed with enableCash. For example, after setting HasCash to true
        /// while enableCash is false, the getter returns false. Reading enableCash re-enters
        /// syncRoot, which Monitor allows on the same thread.
        /// </summary>
        internal bool HasCash
        {
            get
            {
                lock (syncRoot)
                {
                    return _hasCash & enableCash;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _hasCash = value;
                }
            }
        }

        internal int CashInput
        {
            get
            {
                lock (syncRoot)
                {
                    return _cashInput;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _cashInput = value;
                }
            }
        }

        /// <summary>
        /// Reads _enableEmv directly instead of through the property, since the lock is already
        /// held. With _hasEmv true and _enableEmv false, the result is false.
        /// </summary>
        internal bool HasEmv
        {
            get
            {
                lock (syncRoot)
                {
                    return _hasEmv & _enableEmv;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _hasEmv = value;
                }
            }
        }

        internal bool Test
        {
            get
            {
                lock (syncRoot)
                {
                    return _test;
                }
            }
            set
            {
                lock (syncRoot)
                {
                    _test = value;
                }
            }
        }

        internal bool PrintTrans
        {
            get
            {
                lock (syncRoot)
                {
                    return _printTrans;
                }
            }
            set
            {
                lock (syncRoot)
                {
                    _printTrans = value;
                }
            }
        }

        internal bool TotalReq
        {
            get
            {
                lock (syncRoot)
                {
                    return _totalReq;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _totalReq = value;
                }
            }
        }

        internal bool OnlyEmv
        {
            get
            {
                lock (syncRoot)
                {
                    return _onlyEmv;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _onlyEmv = value;
                }
            }
        }
        
        /// <summary>
        /// Holds the snapshot published by SyncSnapshots. Writers that set it directly skip that
        /// copy step.
        /// </summary>
        internal ActionRecord currentState
        {
            get
            {
                lock (syncRoot)
                {
                    return _currentState;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _currentState = value;
                }
            }
        }
        internal ActionRecord beforeReset
        {
            get
            {
                lock (syncRoot)
                {
                    return _beforeReset;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _beforeReset = value;
                }
            }
        }
        /// <summary>
        /// Callers change this request record, or replace it, before calling SyncSnapshots. The
        /// current record does not see the change until then.
        /// </summary>
        internal ActionRecord requestState
        {
            get
            {
                lock (syncRoot)
                {
                    return _requestState;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _requestState = value;
                }
            }
        }

        internal InputState currentUpdOper
        {
            get
            {
                lock (syncRoot)
                {
                    return _currentUpdOper;
                }
            }


            set
            {
                lock (syncRoot)
                {
                    _currentUpdOper = value;
                }
            }
        }
        internal InputState requestUpdOper
        {
            get
            {
                lock (syncRoot)
                {
                    return _requestUpdOper;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _requestUpdOper = value;
                }
            }
        }
        internal DispenserState currentCash
        {
            get
            {
                lock (syncRoot)
                {
                    return _currentCash;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _currentCash = value;
                }
            }
        }

        /// <summary>
        /// The getter hands out the live request object. ResetRequests calls Reset on whatever
        /// object this holds at that moment.
        /// </summary>
        internal DispenserState requestCash
        {
            get
            {
                lock (syncRoot)
                {
                    return _requestCash;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _requestCash = value;
                }
            }
        }

        internal CancelState cancel
        {
            get
            {
                lock (syncRoot)
                {
                    return _cancel;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _cancel = value;
                }
            }
        }

        /// <summary>
        /// Read and written without the lock, unlike the other records.
        /// </summary>
        internal ExchangeRequest RecoverOp
        {
            get
            {
                return _recoverOp;
            }

            set
            {
                _recoverOp = value;
            }
        }

        /// <summary>
        /// Set from requestOp through Clone in SyncSnapshots, rather than the ShallowCopy used for
        /// the other pairs.
        /// </summary>
        internal TransactionRecord currentOp
        {
            get
            {
                lock (syncRoot)
                {
                    return _currentOp;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _currentOp = value;
                }
            }
        }
        
        internal TransactionRecord requestOp
        {
            get
            {
                lock (syncRoot)
                {
                    return _requestOp;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _requestOp = value;
                }
            }
        }

        /// <summary>
        /// The queues take no lock because ConcurrentQueue is safe for concurrent enqueue and
        /// dequeue. Swapping a queue through a setter does not move the entries already queued in
        /// the old one.
        /// </summary>
        internal System.Collections.Concurrent.ConcurrentQueue<TransactionState> StatEntries
        {
            get
            {
                return _statEntries;
            }
            set
            {
                _statEntries = value;
            }
        }
        internal System.Collections.Concurrent.ConcurrentQueue<TransactionState> InfoEntries
        {
            get
            {
                return _infoEntries;
            }
            set
            {
                _infoEntries = value;
            }
        }
        internal System.Collections.Concurrent.ConcurrentQueue<DeviceState> Events
        {
            get
            {
                return _events;
            }
            set
            {
                _events = value;
            }
        }

        internal DenominationSet inventory
        {
            get
            {
                lock (syncRoot)
                {
                    return _inventory;
                }
            }
            set
            {
                lock (syncRoot)
                {
                    _inventory = value;
                }
            }
        }

        /// <summary>
        /// Both helpers work on the field directly, so they always use whichever queue StatEntries
        /// currently holds. TryDequeueStat returns false on an empty queue and sets t to the
        /// default value.
        /// </summary>
        internal void EnqueueStat(TransactionState t) { _statEntries.Enqueue(t); }
        internal bool TryDequeueStat(out TransactionState t)
        {
            return _statEntries.TryDequeue(out t);
        }

        /// <summary>
        /// Not touched by the constructor, so it keeps its value across instances and starts at 0.
        /// </summary>
        internal int IdRecovery
        {
            get
            {
                return _idRecovery;
            }
            set
            {
                _idRecovery = value;
            }
        }

        /// <summary>
        /// No lock is taken. Readers must expect null, since the constructor clears this token.
        /// </summary>
        internal JToken RecoveryJToken
        {
            get
            {
                return _recoveryJToken;
            }
            set
            {
                _recoveryJToken = value;
            }
        }

        /// <summary>
        /// Starts as null after construction, while ticket starts as a new record. Code that prints
        /// or sends a summary must check for null first.
        /// </summary>
        internal TicketRecord ticketSummary
        {
            get
            {
                lock (syncRoot)
                {
                    return _ticketSummary;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _ticketSummary = value;
                }
            }
        }

        /// <summary>
        /// The getter returns the shared record, so fields set on it by one caller are seen by
        /// every other caller.
        /// </summary>
        internal TicketRecord ticket
        {
            get
            {
                lock (syncRoot)
                {
                    return _ticket;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    _ticket = value;
                }
            }
        }
    }
}
