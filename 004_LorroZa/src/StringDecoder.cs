/*
 * Each character's low byte is XORed with its distance from the end, its high byte with its index,
 * and the result is interned.
 */
using System;

public class StringDecoder
{
    public StringDecoder()
    {
    }

    public static string Decode(string str)
    {
        int n = str.Length;
        char[] enc = new char[n];
        int i = 0;

        while (i < n)
        {
            char code = str[i];
            byte s1 = (byte)(code ^ n - i);
            byte s2 = (byte)(((code >> 8) ^ i));
            enc[i] = (char)((s2 << 8) | s1);
            i++;
        }

        return String.Intern(new String(enc));
    }
}
