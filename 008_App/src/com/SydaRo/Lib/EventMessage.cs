namespace com.SydaRo.Lib
{
    internal class EventMessage
    {
        internal int EventId;

        internal int Integer;

        internal string Str;

        internal EventMessage(int eventId, int integer)
        {
            EventId = eventId;
            Integer = integer;
        }

        internal EventMessage(int eventId, string str)
        {
            EventId = eventId;
            Str = str;
        }
    }
}
