/*
 * Holds the fixed integer codes the program uses for operations and for status results. Operations
 * groups a pay and refund code, each with an emv variant; print and total codes; inventory,
 * dispense, collect, reset and dump codes, with dump and cassette-release codes split into a and b
 * sets; and control codes from 20 up to 103. Status runs from 0 for OK through 10 for
 * RequestReset, one step apart. Each code within a class is distinct, so a single int can be
 * matched against these names with no ambiguity.
 */
namespace QuateLio
{
    public static class Constants
    {
        public static class Operations
        {
            public const int pay = 2;
            public const int pay_emv = 1;
            public const int refund = 4;
            public const int refund_emv = 3;
            public const int print_trans = 6;
            public const int total = 5;
            public const int inventory = 67;
            public const int inventory_dispensable = 72;
            public const int dispense = 66;
            public const int dispense_pickup = 73;
            public const int dispense_exchange = 69;
            public const int start_collect = 51;
            public const int stop_collect = 52;
            public const int reset = 75;
            public const int reset_levels = 74;
            public const int dump_work_a = 62;
            public const int dump_base_a = 60;
            public const int dump_amount_a = 64;
            public const int dump_all_a = 58;
            public const int dump_work_b = 63;
            public const int dump_base_b = 61;
            public const int dump_amount_b = 65;
            public const int dump_all_b = 59;
            public const int release_cassette_a = 54;
            public const int release_cassette_b = 55;
            public const int open_nr = 53;
            public const int stop_collect_exchange = 68;

            public const int cancel = 20;
            public const int halt = 100;
            public const int disconnect = 101;
            public const int connect = 102;
            public const int start_up = 103;
        }

        public static class Status
        {
            public const int OK = 0;
            public const int Start = 1;
            public const int Cancel = 2;
            public const int Halt = 3;
            public const int Reset = 4;
            public const int Unavailable = 5;
            public const int Unknown = 6;
            public const int KO = 7;
            public const int Fraud = 8;
            public const int Recovery = 9;
            public const int RequestReset = 10;
        }
    }
}
