namespace App.Terminal
{
    internal static class RSt
    {
        internal enum Action
        {
            START_OP = 1,
            START_REGISTER = 3,
        }
    }
}
