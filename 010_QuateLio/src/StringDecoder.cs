/// <summary>
/// Rebuilds each character by XOR-ing its low byte with its distance from the end and its high byte
/// with its index, then interns the result.
/// </summary>
public class StringDecoder {
    public StringDecoder() {
    }


    public static string Decode(string s) {
        int n = s.Length;
        char[] ra = new char[n];
        for (int i = 0; i < ra.Length; i += 1) {
            char c = s[i];
            byte b1 = (byte) (c ^ (n-i));
            byte b2 = (byte) ((c >> 8) ^ i);
            ra[i] = (char) ((b2 << 8) | b1);
        }
        string r = new string(ra);
        return string.Intern(r);
    }
}
