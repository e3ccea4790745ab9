/*
 * Stand-in for CCC.dll, the driver of the SafePay cash device (recycler with a cassette) that 001's
 * SafePayCommon P/Invokes (built as libCCC.so; SafePay.dll.config maps the name to it).
 * It keeps a cash store of EUR units (5 to 200 cents in coins, 500 to 5000 in notes, 20 of each
 * at start) and a cassette, the registered event handler (events 1 device status, 2 deposit
 * amount, 3 dispense amount: int data; 4 inventory list, 5 urgent message: text data; sent when
 * bit 1<<id of the mask is set) and the log callback.
 * Inserting cash: while a deposit is open the stand-in reads, every 100 ms, the file named by the
 * environment variable CCC_CASH_IN (default ccc_cash_in.txt in the current directory), one line
 * per insertion, "value" or "value count" in cents, and deletes it; units it does not handle are
 * refused. Each accepted insertion goes to the store and is reported by event 2 with the amount
 * deposited so far.
 * Texts: cash counts are "value:count" pairs joined by ',' (e.g. "500:1,20:2"), the inventory
 * list is the store's pairs, ';', the cassette's pairs; currency and unit lists are joined by ','.
 * A deposit fixed by SP_GetDeposit keeps its cash; SP_EndDeposit of one not fixed gives it back.
 * Results: 0 done; -1 protocol not started, device not open, no deposit open (or one still
 * accepting at SP_BeginDeposit); -2 currency not
 * handled; -3 the amount cannot be paid from the store (nothing is paid); 4 (invalid value) for a
 * raw index or value it does not know. CCC_ProtocolStartV answers 1 once started.
 * Status bits: 0x1 open, 0x2 dispensing, 0x4 depositing, 0x2000 a unit full, 0x4000 a unit empty;
 * full status sets bit 2i+1 for a full unit i, empty status bit 3i+1 for an empty one.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define UNITS 10
#define UNIT_CAPACITY 100
#define TEXT 512
static const int value[UNITS] = { 5, 10, 20, 50, 100, 200, 500, 1000, 2000, 5000 };
static const char *currency = "EUR";

typedef void (*event_handler)(unsigned short id, void *data, void *param);
typedef void (*log_handler)(const char *msg);

static int level[UNITS] = { 20, 20, 20, 20, 20, 20, 20, 20, 20, 20 };
static int cassette[UNITS], inserted[UNITS], dispensed[UNITS];
static int started, opened, depositing, fixed, paused, status, last_dispensed;
static event_handler on_event; static unsigned char event_mask; static void *event_param;
static log_handler on_log; static unsigned char log_level; static FILE *log_file;
static char message[TEXT], raw_text[32][TEXT];
static int raw_number[32];
static pthread_t acceptor; static int accepting;
static pthread_mutex_t lock;
static pthread_once_t once = PTHREAD_ONCE_INIT;

static void init(void)
{
    pthread_mutexattr_t a;
    pthread_mutexattr_init(&a);
    pthread_mutexattr_settype(&a, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&lock, &a);
}
static void enter(void) { pthread_once(&once, init); pthread_mutex_lock(&lock); }
static void leave(void) { pthread_mutex_unlock(&lock); }

static void log_line(const char *msg)
{
    if (on_log && log_level > 0) on_log(msg);
    if (log_file) { fprintf(log_file, "%s\n", msg); fflush(log_file); }
}

static void event_int(unsigned short id, int data)
{
    if (on_event && (event_mask & (1 << id))) on_event(id, &data, event_param);
}

static void event_text(unsigned short id, const char *data)
{
    if (on_event && (event_mask & (1 << id))) on_event(id, (void *)data, event_param);
}

static int unit_of(int v)
{
    int i;
    for (i = 0; i < UNITS; i++) if (value[i] == v) return i;
    return -1;
}

static int sum(const int *count)
{
    int i, s = 0;
    for (i = 0; i < UNITS; i++) s += value[i] * count[i];
    return s;
}

static void pairs(char *out, const int *count, int all)
{
    int i, n = 0;
    out[0] = 0;
    for (i = UNITS - 1; i >= 0; i--)
        if (all || count[i])
            n += snprintf(out + n, TEXT - n, "%s%d:%d", n ? "," : "", value[i], count[i]);
}

static void inventory(char *out)
{
    char store[TEXT], box[TEXT];
    pairs(store, level, 1);
    pairs(box, cassette, 1);
    snprintf(out, TEXT, "%s;%s", store, box);
}

static int full_status(void)
{
    int i, s = 0;
    for (i = 0; i < UNITS; i++) if (level[i] >= UNIT_CAPACITY) s |= 1 << (2 * i + 1);
    return s;
}

static int empty_status(void)
{
    int i, s = 0;
    for (i = 0; i < UNITS; i++) if (level[i] == 0) s |= 1 << (3 * i + 1);
    return s;
}

static void set_status(void)
{
    int s = (opened ? 0x1 : 0) | (depositing ? 0x4 : 0) | (full_status() ? 0x2000 : 0) | (empty_status() ? 0x4000 : 0);
    if (s != status) { status = s; event_int(1, s); }
}

static void report_inventory(void)
{
    char list[TEXT];
    inventory(list);
    event_text(4, list);
    set_status();
}

static int insert(int v, int count)
{
    int u = unit_of(v);
    char msg[64];
    if (!depositing || fixed || u < 0 || count <= 0) {
        snprintf(msg, sizeof msg, "refused %d x%d", v, count);
        log_line(msg);
        return -1;
    }
    inserted[u] += count;
    level[u] += count;
    event_int(2, sum(inserted));
    return 0;
}

static const char *cash_in_file(void)
{
    const char *f = getenv("CCC_CASH_IN");
    return f && *f ? f : "ccc_cash_in.txt";
}

static void *accept_cash(void *unused)
{
    for (;;) {
        FILE *f;
        usleep(100000);
        enter();
        if (!accepting) { leave(); return NULL; }
        if (!paused && (f = fopen(cash_in_file(), "r"))) {
            char line[64];
            unlink(cash_in_file());
            while (fgets(line, sizeof line, f)) {
                int v = 0, count = 1;
                if (sscanf(line, "%d %d", &v, &count) >= 1) insert(v, count);
            }
            fclose(f);
        }
        leave();
    }
}

static void stop_accepting(void)
{
    int joining;
    enter();
    joining = accepting;
    accepting = 0;
    leave();
    if (!joining) return;
    if (pthread_equal(acceptor, pthread_self())) pthread_detach(acceptor);
    else pthread_join(acceptor, NULL);
}

/* Plans the units paying amount from the store, largest first; 0 when it pays it exactly. */
static int plan(int amount, int *units)
{
    int i;
    for (i = UNITS - 1; i >= 0; i--) {
        units[i] = amount / value[i] < level[i] ? amount / value[i] : level[i];
        amount -= units[i] * value[i];
    }
    return amount == 0 ? 0 : -3;
}

static int pay_out(int *amount, const int *units, char *cash_cnt, char *cur)
{
    int i;
    char text[TEXT];
    for (i = 0; i < UNITS; i++) { level[i] -= units[i]; dispensed[i] = units[i]; }
    last_dispensed = *amount = sum(units);
    status |= 0x2;
    event_int(1, status);
    event_int(3, *amount);
    pairs(text, units, 0);
    if (cash_cnt) strcpy(cash_cnt, text);
    if (cur) strcpy(cur, currency);
    report_inventory();
    return 0;
}

int CCC_RegisterEventHandler(event_handler handler, unsigned char evmask, void *param)
{
    enter();
    on_event = handler; event_mask = evmask; event_param = param;
    leave();
    return 0;
}

int CCC_ProtocolSelect(const char *conn_str) { return 0; }

int CCC_ProtocolStartV(short major, short minor)
{
    enter();
    started = 1;
    log_line("protocol started");
    leave();
    return 1;
}

int CCC_ProtocolStop(void)
{
    stop_accepting();
    enter();
    started = opened = depositing = 0;
    leave();
    return 0;
}

void CCC_LogCallback(unsigned char level_, log_handler handler) { enter(); log_level = level_; on_log = handler; leave(); }

void CCC_LoggingStart(unsigned char level_, const char *logfile)
{
    enter();
    if (log_file) fclose(log_file);
    log_file = logfile && *logfile ? fopen(logfile, "a") : NULL;
    leave();
}

void CCC_LoggingStop(void) { enter(); if (log_file) fclose(log_file); log_file = NULL; leave(); }

int SP_Open(const char *oper, const char *datetime)
{
    enter();
    if (!started) { leave(); return -1; }
    opened = 1;
    set_status();
    leave();
    return 0;
}

int SP_Close(void)
{
    enter();
    opened = 0;
    set_status();
    leave();
    return 0;
}

int SP_BeginDeposit(const char *cur)
{
    enter();
    if (!started || !opened || (depositing && !fixed)) { leave(); return -1; }
    if (!cur || strcmp(cur, currency) != 0) { leave(); return -2; }
    memset(inserted, 0, sizeof inserted);
    depositing = 1; fixed = 0; paused = 0; accepting = 1;
    pthread_create(&acceptor, NULL, accept_cash, NULL);
    set_status();
    event_int(2, 0);
    leave();
    return 0;
}

int SP_Deposit(int *amount, char *cash_cnt, char *cur)
{
    enter();
    *amount = sum(inserted);
    pairs(cash_cnt, inserted, 0);
    strcpy(cur, currency);
    leave();
    return depositing ? 0 : -1;
}

/* Fixes the deposit: acceptance stops and the cash inserted is kept. */
int SP_GetDeposit(int *amount, unsigned char trans_type, char *cash_cnt, char *cur)
{
    int r;
    stop_accepting();
    enter();
    r = depositing ? 0 : -1;
    if (depositing) fixed = 1;
    *amount = sum(inserted);
    pairs(cash_cnt, inserted, 0);
    strcpy(cur, currency);
    leave();
    return r;
}

/* Ends the deposit; one not fixed gives back the cash inserted. */
int SP_EndDeposit(void)
{
    int amount;
    stop_accepting();
    enter();
    if (!depositing) { leave(); return -1; }
    depositing = 0;
    if (!fixed) pay_out(&amount, inserted, NULL, NULL);
    set_status();
    leave();
    return 0;
}

int SP_Dispense(int *amount, unsigned char trans_type, char *cash_cnt, char *cur)
{
    int units[UNITS], r;
    enter();
    if (!started || !opened) { leave(); return -1; }
    r = plan(*amount, units);
    if (r == 0) pay_out(amount, units, cash_cnt, cur);
    else { *amount = 0; snprintf(message, TEXT, "cannot dispense from the store"); }
    leave();
    return r;
}

int SP_SimulateDispense(int *amount, char *cash_cnt, char *cur)
{
    int units[UNITS], r;
    enter();
    r = plan(*amount, units);
    *amount = sum(units);
    pairs(cash_cnt, units, 0);
    strcpy(cur, currency);
    leave();
    return r;
}

int CCC_Status(int *s) { enter(); *s = status; leave(); return started ? 0 : -1; }
int CCC_FullStatus(int *s) { enter(); *s = full_status(); leave(); return started ? 0 : -1; }
int CCC_EmptyStatus(int *s) { enter(); *s = empty_status(); leave(); return started ? 0 : -1; }
int CCC_Check(void) { return started ? 0 : -1; }

int CCC_Message(char *buf)
{
    enter();
    strcpy(buf, message);
    message[0] = 0;
    leave();
    return 0;
}

int CCC_OpenCover(unsigned char cover_id) { log_line("cover opened"); return started ? 0 : -1; }

/* Moves the store's cash to the cassette. */
int SP_NoteTransfer(short dump_mode)
{
    int i;
    enter();
    if (!started || depositing) { leave(); return -1; }
    for (i = 0; i < UNITS; i++) { cassette[i] += level[i]; level[i] = 0; }
    report_inventory();
    leave();
    return 0;
}

/* The cassette taken out comes back empty. */
int SP_ReleaseCassette(unsigned char cassette_loc)
{
    enter();
    if (!started) { leave(); return -1; }
    memset(cassette, 0, sizeof cassette);
    report_inventory();
    leave();
    return 0;
}

static void value_list(char *out)
{
    int i, n = 0;
    for (i = 0; i < UNITS; i++) n += snprintf(out + n, TEXT - n, "%s%d", i ? "," : "", value[i]);
}

int CCC_GetCurrencyInfo(char *support, char *accept) { strcpy(support, currency); strcpy(accept, currency); return 0; }

int CCC_GetCurrencyUnitInfo(char *cur, char *unit_support, char *unit_accept)
{
    strcpy(cur, currency);
    value_list(unit_support);
    value_list(unit_accept);
    return 0;
}

int CCC_GetCashCount(const char *cur, char *cash_cnt)
{
    if (!cur || strcmp(cur, currency) != 0) return -2;
    enter();
    pairs(cash_cnt, level, 1);
    leave();
    return 0;
}

int CCC_GetInventoryList(char *list) { enter(); inventory(list); leave(); return 0; }

/* The note in the inlet is taken as one unit of the value given. */
int CCC_ForceNoteAs(unsigned int v)
{
    int r;
    enter();
    r = insert((int)v, 1);
    leave();
    return r;
}

/* Cash given as "value:count" pairs, e.g. the dispense cash count written through CCC_RAW. */
static int parse_pairs(const char *text, int *units)
{
    int v, c, n, u;
    memset(units, 0, sizeof(int) * UNITS);
    while (sscanf(text, "%d:%d%n", &v, &c, &n) == 2) {
        if ((u = unit_of(v)) < 0 || c < 0) return 4;
        units[u] += c;
        text += n;
        if (*text == ',') text++;
    }
    return *text ? 4 : 0;
}

static int command(int idx)
{
    int units[UNITS], amount, i;
    char cnt[TEXT], cur[8];
    switch (idx) {
    case 1: /* DISPENSE_CASH: the units of DISPENSE_CASH_COUNT */
        enter();
        i = !started || !opened ? -1 : parse_pairs(raw_text[8], units);
        for (amount = 0; i == 0 && amount < UNITS; amount++) if (units[amount] > level[amount]) i = -3;
        if (i == 0) pay_out(&amount, units, raw_text[8], NULL);
        leave();
        return i;
    case 2: /* DISPENSE_CHANGE: DISPENSE_AMOUNT */
        amount = raw_number[15];
        i = SP_Dispense(&amount, (unsigned char)raw_number[24], cnt, cur);
        if (i == 0) strcpy(raw_text[8], cnt);
        return i;
    case 3: case 13: return started ? 0 : -1; /* READ_CASH_COUNT, LATCH_CASSETTE */
    case 4: return SP_BeginDeposit(raw_text[1][0] ? raw_text[1] : currency);
    case 5: return SP_GetDeposit(&amount, (unsigned char)raw_number[24], cnt, cur);
    case 6: return SP_EndDeposit();
    case 7: return SP_Open(raw_text[17], raw_text[18]);
    case 8: return SP_Close();
    case 9: return CCC_Check();
    case 10: return SP_ReleaseCassette((unsigned char)raw_number[19]);
    case 11: return CCC_OpenCover(1);
    case 12: return SP_NoteTransfer((short)raw_number[21]);
    case 14: case 15: /* PAUSE_DEPOSIT, RESUME_DEPOSIT */
        enter();
        i = depositing ? 0 : -1;
        if (depositing) paused = idx == 14;
        leave();
        return i;
    }
    return 4;
}

static int read_number(int idx, int *out)
{
    switch (idx) {
    case 12: *out = status; return 0;
    case 13: *out = full_status(); return 0;
    case 15: *out = last_dispensed; return 0;
    case 16: *out = sum(inserted); return 0;
    case 28: *out = empty_status(); return 0;
    case 10: *out = 0; return 0;
    case 26: *out = event_mask; return 0;
    case 19: case 21: case 22: case 24: *out = raw_number[idx]; return 0;
    }
    return 4;
}

static int read_text(int idx, char *out)
{
    switch (idx) {
    case 1: strcpy(out, raw_text[1][0] ? raw_text[1] : currency); return 0;
    case 2: case 3: strcpy(out, currency); return 0;
    case 4: case 5: case 6: value_list(out); return 0;
    case 7: pairs(out, inserted, 0); return 0;
    case 8: pairs(out, dispensed, 0); return 0;
    case 9: pairs(out, level, 1); return 0;
    case 14: strcpy(out, started ? "OK" : "NOT STARTED"); return 0;
    case 27: inventory(out); return 0;
    case 17: case 18: strcpy(out, raw_text[idx]); return 0;
    }
    return 4;
}

int CCC_RAW(char op, unsigned short idx, void *data, short len)
{
    int r = 4, n = 0;
    char text[TEXT];
    if (op == 'C') return command(idx);
    enter();
    if (idx < 32 && op == 'R' && len < 0 && (r = read_number(idx, &n)) == 0) {
        if (len == -3) *(unsigned char *)data = (unsigned char)n;
        else if (len == -2) *(short *)data = (short)n;
        else *(int *)data = n;
    } else if (idx < 32 && op == 'R' && len > 0 && (r = read_text(idx, text)) == 0)
        snprintf((char *)data, len, "%s", text);
    else if (idx < 32 && op == 'W' && len < 0) {
        n = len == -3 ? *(unsigned char *)data : len == -2 ? *(short *)data : *(int *)data;
        r = (idx == 15 || idx == 19 || idx == 21 || idx == 24) ? 0 : 4;
        if (idx == 26) { event_mask = (unsigned char)n; r = 0; }
        if (idx == 22) r = insert(n, 1) ? 4 : 0;
        if (r == 0) raw_number[idx] = n;
    } else if (idx < 32 && op == 'W' && len >= 0 && (idx == 1 || idx == 8 || idx == 17 || idx == 18)) {
        r = (idx == 1 && strcmp((char *)data, currency) != 0) ? 4 : 0;
        if (r == 0) snprintf(raw_text[idx], TEXT, "%.*s", len, (char *)data);
    }
    leave();
    return r;
}
