namespace App.BillValidation
{
    internal class NoteRequest
    {
        internal int note;

        internal bool stack;

        internal void MarkMatching(Bill bill)
        {
            if (bill.Value == note)
            {
                bill.Stacked = stack;
            }
        }
    }
}
