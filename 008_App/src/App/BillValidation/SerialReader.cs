using System.IO.Ports;

namespace App.BillValidation
{
    internal class SerialReader
    {
        internal SerialPort sport;

        internal byte[] response;

        internal void ReadAck()
        {
            ReadByte();
        }

        internal void ReadStatus()
        {
            ReadByte();
        }

        internal void ReadLength()
        {
            ReadByte();
        }

        internal void ReadChecksum()
        {
            ReadByte();
        }

        private void ReadByte()
        {
            response[0] = (byte)sport.ReadByte();
        }
    }
}
