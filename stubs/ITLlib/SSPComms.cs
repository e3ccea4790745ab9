// Stands in for the vendor's ITLlib eSSP library (not to be had) together with the two units on its
// port: the note validator with its payout store (SSP address 0) and the coin hopper (SSP address 16).
// Each unit answers the commands the cash library sends as the unit would, keeps its stored notes or
// coins, and reports in its poll replies the notes and coins a run puts in its Inserted queue (to the
// host that last commanded it, when two hosts in one process poll it).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace ITLlib
{
    public enum PORT_STATUS { SSP_REPLY_OK, SSP_CMD_TIMEOUT }

    public class SSP_FULL_KEY
    {
        public ulong FixedKey;
        public ulong VariableKey;
    }

    public class SSP_KEYS
    {
        public ulong Generator, Modulus, HostRandom, HostInter, SlaveInterKey, KeyHost;
    }

    public class SSP_COMMAND_INFO { }

    public class SSP_COMMAND
    {
        public string ComPort;
        public int BaudRate;
        public uint Timeout;
        public byte SSPAddress;
        public byte RetryLevel;
        public bool EncryptionStatus;
        public SSP_FULL_KEY Key = new SSP_FULL_KEY();
        public byte CommandDataLength;
        public byte[] CommandData = new byte[255];
        public PORT_STATUS ResponseStatus;
        public byte ResponseDataLength;
        public byte[] ResponseData = new byte[255];
    }

    public class SSPUnit
    {
        public byte UnitType;
        public string Currency = "EUR";
        public int[] Values;
        public int[] Stored;
        public bool[] ToCashbox;
        public int Cashbox;
        public bool Enabled, CoinMechEnabled;
        public readonly ConcurrentQueue<int> Inserted = new ConcurrentQueue<int>();
        internal SSP_COMMAND Host;
        internal readonly Queue<byte[]> events = new Queue<byte[]>();

        public SSPUnit(byte unitType, params int[] values)
        {
            UnitType = unitType;
            Values = values;
            Stored = new int[values.Length];
            ToCashbox = new bool[values.Length];
        }

        public int Level(int value)
        {
            int i = Array.IndexOf(Values, value);
            return i < 0 ? 0 : Stored[i];
        }
    }

    public class SSPComms
    {
        public static readonly Dictionary<byte, SSPUnit> Units = new Dictionary<byte, SSPUnit>
        {
            { 0, new SSPUnit(6, 500, 1000, 2000, 5000) },
            { 16, new SSPUnit(9, 5, 10, 20, 50, 100, 200) },
        };

        private bool open;

        public bool OpenSSPComPort(SSP_COMMAND cmd)
        {
            open = true;
            return true;
        }

        public bool CloseComPort()
        {
            open = false;
            return true;
        }

        public bool InitiateSSPHostKeys(SSP_KEYS keys, SSP_COMMAND cmd)
        {
            Random random = new Random();
            keys.Generator = 5;
            keys.Modulus = 2147483647;
            keys.HostRandom = (ulong)random.Next(2, int.MaxValue);
            keys.HostInter = ModPow(keys.Generator, keys.HostRandom, keys.Modulus);
            return true;
        }

        public bool CreateSSPHostEncryptionKey(SSP_KEYS keys)
        {
            keys.KeyHost = ModPow(keys.SlaveInterKey, keys.HostRandom, keys.Modulus);
            return true;
        }

        private static ulong ModPow(ulong b, ulong e, ulong m)
        {
            ulong r = 1;
            for (b %= m; e > 0; e >>= 1, b = b * b % m)
            {
                if ((e & 1) == 1) r = r * b % m;
            }
            return r;
        }

        public bool SSPSendCommand(SSP_COMMAND cmd, SSP_COMMAND_INFO info)
        {
            SSPUnit unit;
            if (!open || !Units.TryGetValue(cmd.SSPAddress, out unit))
            {
                cmd.ResponseStatus = PORT_STATUS.SSP_CMD_TIMEOUT;
                return false;
            }
            List<byte> reply;
            lock (unit)
            {
                if (cmd.CommandData[0] != 0x07) unit.Host = cmd;
                reply = Answer(unit, cmd.CommandData.Take(cmd.CommandDataLength).ToArray(), unit.Host == cmd);
            }
            reply.CopyTo(cmd.ResponseData);
            cmd.ResponseDataLength = (byte)reply.Count;
            cmd.ResponseStatus = PORT_STATUS.SSP_REPLY_OK;
            return true;
        }

        private static List<byte> Answer(SSPUnit unit, byte[] c, bool host)
        {
            List<byte> r = new List<byte> { 0xF0 };
            int n = unit.Values.Length;
            switch (c[0])
            {
                case 0x05: // setup request
                    r.Add(unit.UnitType);
                    r.AddRange(new byte[] { (byte)'0', (byte)'1', (byte)'0', (byte)'0' });
                    r.AddRange(unit.Currency.Select(ch => (byte)ch));
                    if (unit.UnitType == 9)
                    {
                        r.Add(8);
                        r.Add((byte)n);
                        foreach (int v in unit.Values) r.AddRange(BitConverter.GetBytes((short)v));
                        foreach (int v in unit.Values) r.AddRange(unit.Currency.Select(ch => (byte)ch));
                        break;
                    }
                    r.AddRange(new byte[] { 0, 0, 1 });
                    r.Add((byte)n);
                    foreach (int v in unit.Values) r.Add((byte)(v / 100));
                    foreach (int v in unit.Values) r.Add(2);
                    r.AddRange(new byte[] { 0, 0, 100, 8 });
                    foreach (int v in unit.Values) r.AddRange(unit.Currency.Select(ch => (byte)ch));
                    foreach (int v in unit.Values) r.AddRange(BitConverter.GetBytes(v / 100));
                    break;
                case 0x06: // host protocol version
                    if (c[1] > 8) r[0] = 0xF8;
                    break;
                case 0x0A: // enable
                    unit.Enabled = true;
                    break;
                case 0x09: // disable
                    unit.Enabled = false;
                    break;
                case 0x49: // coin mech global inhibit
                    unit.CoinMechEnabled = c[1] == 1;
                    break;
                case 0x0C: // serial number
                    r.AddRange(new byte[] { 0, 0, 0x30, 0x39 });
                    break;
                case 0x4C: // key exchange: the unit's intermediate key
                    r.AddRange(BitConverter.GetBytes(ModPow(5, (ulong)new Random().Next(2, int.MaxValue), 2147483647)));
                    break;
                case 0x22: // all levels
                    r.Add((byte)n);
                    for (int i = 0; i < n; i++)
                    {
                        r.AddRange(BitConverter.GetBytes((short)unit.Stored[i]));
                        r.AddRange(BitConverter.GetBytes(unit.Values[i]));
                        r.AddRange(unit.Currency.Select(ch => (byte)ch));
                    }
                    break;
                case 0x35: // denomination level
                    r.AddRange(BitConverter.GetBytes((short)unit.Level(BitConverter.ToInt32(c, 1))));
                    break;
                case 0x3B: // denomination route
                case 0x3C:
                    int route = Array.IndexOf(unit.Values, BitConverter.ToInt32(c, c[0] == 0x3B ? 2 : 1));
                    if (route < 0) return new List<byte> { 0xF5, 1 };
                    if (c[0] == 0x3B) unit.ToCashbox[route] = c[1] == 1;
                    else r.Add(unit.ToCashbox[route] ? (byte)1 : (byte)0);
                    break;
                case 0x3F: // empty all
                    for (int i = 0; i < n; i++) { unit.Cashbox += unit.Stored[i]; unit.Stored[i] = 0; }
                    break;
                case 0x46: // payout by denomination
                    return Payout(unit, c);
                case 0x07: // poll: the unit reports to the host that last commanded it
                    if (host) Poll(unit, r);
                    break;
            }
            return r;
        }

        private static List<byte> Payout(SSPUnit unit, byte[] c)
        {
            int[] take = new int[unit.Values.Length];
            int total = 0;
            for (int k = 0; k < c[1]; k++)
            {
                int i = Array.IndexOf(unit.Values, BitConverter.ToInt32(c, 4 + k * 9));
                if (i < 0) return new List<byte> { 0xF5, 4 };
                take[i] += BitConverter.ToInt16(c, 2 + k * 9);
                if (take[i] > unit.Stored[i]) return new List<byte> { 0xF5, 1 };
                total += BitConverter.ToInt16(c, 2 + k * 9) * unit.Values[i];
            }
            if (c[2 + c[1] * 9] == 0x58)
            {
                for (int i = 0; i < take.Length; i++) unit.Stored[i] -= take[i];
                byte[] amount = BitConverter.GetBytes(total).Concat(unit.Currency.Select(ch => (byte)ch)).ToArray();
                unit.events.Enqueue(new byte[] { 0xDA, 1 }.Concat(amount).ToArray());
                unit.events.Enqueue(new byte[] { 0xD2, 1 }.Concat(amount).ToArray());
            }
            return new List<byte> { 0xF0 };
        }

        private static void Poll(SSPUnit unit, List<byte> r)
        {
            if (unit.events.Count > 0)
            {
                r.AddRange(unit.events.Dequeue());
                return;
            }
            int value;
            if (!unit.Enabled)
            {
                r.Add(0xE8);
                return;
            }
            if ((unit.UnitType == 9 && !unit.CoinMechEnabled) || !unit.Inserted.TryDequeue(out value)) return;
            int i = Array.IndexOf(unit.Values, value);
            if (unit.UnitType == 9)
            {
                if (i < 0) return;
                r.Add(0xDF);
                r.AddRange(BitConverter.GetBytes(value));
                r.AddRange(unit.Currency.Select(ch => (byte)ch));
            }
            else if (i < 0)
            {
                r.AddRange(new byte[] { 0xEF, 0, 0xED, 0xEC });
                return;
            }
            else
            {
                r.AddRange(new byte[] { 0xEF, (byte)(i + 1), 0xEE, (byte)(i + 1), 0xCC });
                r.Add(unit.ToCashbox[i] ? (byte)0xEB : (byte)0xDB);
            }
            if (unit.ToCashbox[i]) unit.Cashbox++;
            else unit.Stored[i]++;
        }
    }
}
