/// <summary>
/// Undoes a per-character XOR: at index i of an n-character string, the low byte is XORed with n−i
/// and the high byte with i. The result is interned.
/// </summary>
public class StringDecoder
{
  public static string Decode(string input)
  {
    int length = input.Length;
    char[] chars = new char[length];
    for (int index = 0; index < chars.Length; ++index)
    {
      char ch = input[index];
      byte low = (byte) ((int) ch ^ length - index);
      byte high = (byte) ((int) ch >> 8 ^ index);
      chars[index] = (char) ((int) high << 8 | (int) low);
    }
    return string.Intern(new string(chars));
  }
}
