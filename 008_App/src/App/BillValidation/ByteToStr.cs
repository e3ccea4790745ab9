namespace App.BillValidation
{
    internal static class ByteToStr
    {
        internal static string Format(byte value)
        {
            return value.ToString("X2");
        }
    }
}
