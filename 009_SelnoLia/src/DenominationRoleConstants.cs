namespace SelnoLia
{
    // Denomination.cash_input: the unit a denomination is held in.
    internal static class DenominationRoleConstants
    {
        internal const int BILL = 1;
        internal const int COIN = 2;
    }
}
