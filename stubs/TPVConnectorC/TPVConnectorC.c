/*
 * Stand-in for TPVConnectorC_17.dll, the driver of the card PIN pad that 011's TPVConnectorWrapped
 * P/Invokes (built as libTPVConnectorC_17.so; TPVConnector.dll.config maps the name to it).
 * It keeps the callbacks given to tpvconnector_register and answers every call through them, on
 * the caller's thread, as the PIN pad does: pay and refund approve a transaction with a new id,
 * the amount and currency asked, the stand-in's card number and an authorisation number; total
 * gives the bank totals of the transactions made on the day asked (yyyy-MM-dd or, as the terminal
 * service sends it, dd-MM-yyyy; today when the text given is no date); print_trans gives back the
 * transaction asked for (the last one when no id is given). An amount that is not a positive
 * number, or a transaction it never made, goes to the error callback (INPUT_PARAMS).
 * Strings cross as 8-bit C strings, structs by value with the layouts TPVConnectorWrapped declares.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct {
    char trans_id[11]; char date[20]; char op_type; char amount[11]; int curr_code;
    char contactless; char entry_mode; char verif_mode;
    char commerce_name[21]; char commerce_city[21]; char commerce_fuc[25]; char HCP[17];
    int op_num; char auth_num[7]; char card_holder[27]; char PAN[20]; char AID[33]; char DDF[33];
    char app_lbl[17]; char ARC[5]; char BIN[7]; char commerce_bcode[5]; char text[257]; int set;
} trans_details;

typedef struct {
    char FUC[25]; char bank_code[5]; char pay_num[11]; char pay_total[17];
    char ref_num[11]; char ref_total[17]; int set;
} bank_total;

typedef struct { char date[20]; int num; bank_total *banks; int set; } total_details;
typedef struct {
    char amount1[13]; char term1[4]; char amount2[13]; char term2[4];
    char amount3[13]; char term3[4]; char amount4[13]; char term4[4]; int set;
} df_options;
typedef struct { int code; char desc[257]; } trans_error;

enum { COMM_TOUT, COMM_UNK_CMD, COMM_ERROR, TRANS_DENIED, TRANS_NOT_FIN, EXCEPTION, INPUT_PARAMS, VERSION_NAK };

typedef void (*fn_trans_ok)(trans_details);
typedef void (*fn_total_ok)(total_details);
typedef void (*fn_err)(trans_error);
typedef void (*fn_msg)(const char *);
typedef void (*fn_df_opt)(df_options);

static fn_trans_ok on_trans; static fn_total_ok on_total; static fn_err on_err;
static fn_msg on_msg, on_dbg; static fn_df_opt on_df_opt;
static char terminal[21] = "";

#define MAX_TRANS 1000
static trans_details made[MAX_TRANS];
static int made_count;
static unsigned next_id;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void error(int code, const char *desc)
{
    trans_error e;
    memset(&e, 0, sizeof e);
    e.code = code;
    snprintf(e.desc, sizeof e.desc, "%s", desc);
    if (on_err) on_err(e);
}

static void now_text(char *out, size_t size)
{
    time_t t = time(NULL);
    strftime(out, size, "%Y-%m-%dT%H:%M:%S", localtime(&t));
}

static int valid_amount(const char *amount)
{
    char *end;
    long v = strtol(amount, &end, 10);
    return *amount && !*end && v > 0;
}

int tpvconnector_register(fn_trans_ok trans_ok, fn_total_ok total_ok, fn_err err, fn_msg msg, fn_msg dbg, fn_df_opt df_opt, const char *host)
{
    on_trans = trans_ok; on_total = total_ok; on_err = err; on_msg = msg; on_dbg = dbg; on_df_opt = df_opt;
    snprintf(terminal, sizeof terminal, "%s", host ? host : "");
    if (on_dbg) on_dbg("PIN pad stand-in registered");
    return 0;
}

/* Makes, keeps and answers one approved transaction: op_type 'C' for a payment, 'D' for a refund. */
static int transaction(char op_type, const char *amount, int currency_code)
{
    trans_details d;
    if (!valid_amount(amount)) {
        error(INPUT_PARAMS, "invalid amount");
        return -1;
    }
    pthread_mutex_lock(&lock);
    if (!next_id) next_id = (unsigned)time(NULL) % 1000000000u;
    memset(&d, 0, sizeof d);
    snprintf(d.trans_id, sizeof d.trans_id, "%u", ++next_id);
    now_text(d.date, sizeof d.date);
    d.op_type = op_type;
    snprintf(d.amount, sizeof d.amount, "%s", amount);
    d.curr_code = currency_code;
    d.contactless = 'f'; d.entry_mode = 'C'; d.verif_mode = 'P';
    snprintf(d.commerce_name, sizeof d.commerce_name, "%s", terminal);
    d.op_num = made_count + 1;
    snprintf(d.auth_num, sizeof d.auth_num, "%06u", next_id * 7919u % 1000000u);
    snprintf(d.PAN, sizeof d.PAN, "************0019");
    if (made_count < MAX_TRANS) made[made_count++] = d;
    pthread_mutex_unlock(&lock);
    if (on_trans) on_trans(d);
    return 0;
}

int tpvconnector_pay(const char *bill_number, const char *amount, int currency_code)
{
    return transaction('C', amount, currency_code);
}

int tpvconnector_refund(const char *trans_id, const char *trans_date, const char *bill_number, const char *amount, int currency_code)
{
    return transaction('D', amount, currency_code);
}

int tpvconnector_print_trans(const char *trans_id, const char *trans_date)
{
    trans_details d;
    int i, found = 0;
    pthread_mutex_lock(&lock);
    for (i = 0; i < made_count && !found; i++)
        if (strcmp(made[i].trans_id, trans_id) == 0 || (!*trans_id && i == made_count - 1)) { d = made[i]; found = 1; }
    pthread_mutex_unlock(&lock);
    if (!found) {
        error(INPUT_PARAMS, "transaction not found");
        return -1;
    }
    if (on_trans) on_trans(d);
    return 0;
}

int tpvconnector_total(const char *trans_date)
{
    char day[11];
    long pay_total = 0, ref_total = 0;
    int i, pay_num = 0, ref_num = 0;
    bank_total bank;
    total_details t;
    if (strlen(trans_date) >= 10 && trans_date[4] == '-' && trans_date[7] == '-')
        snprintf(day, sizeof day, "%.10s", trans_date);
    else if (strlen(trans_date) >= 10 && trans_date[2] == '-' && trans_date[5] == '-')
        snprintf(day, sizeof day, "%.4s-%.2s-%.2s", trans_date + 6, trans_date + 3, trans_date);
    else {
        char now[20];
        now_text(now, sizeof now);
        snprintf(day, sizeof day, "%.10s", now);
    }
    pthread_mutex_lock(&lock);
    for (i = 0; i < made_count; i++) {
        if (strncmp(made[i].date, day, 10) != 0) continue;
        if (made[i].op_type == 'C') { pay_num++; pay_total += atol(made[i].amount); }
        else { ref_num++; ref_total += atol(made[i].amount); }
    }
    pthread_mutex_unlock(&lock);
    memset(&bank, 0, sizeof bank);
    snprintf(bank.pay_num, sizeof bank.pay_num, "%d", pay_num);
    snprintf(bank.pay_total, sizeof bank.pay_total, "%ld", pay_total);
    snprintf(bank.ref_num, sizeof bank.ref_num, "%d", ref_num);
    snprintf(bank.ref_total, sizeof bank.ref_total, "%ld", ref_total);
    memset(&t, 0, sizeof t);
    snprintf(t.date, sizeof t.date, "%sT00:00:00", day);
    t.num = 1;
    t.banks = &bank;
    if (on_total) on_total(t);
    return 0;
}

int tpvconnector_df_term(int df_options)
{
    return 0;
}
