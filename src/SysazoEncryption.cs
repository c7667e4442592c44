/*
 * Turns a string into reversible hex text and back: each character is XORed with 9000, cut to one
 * byte, written as two hex digits, and the whole hex string is then reversed. DecryptString undoes
 * these steps in the opposite order.
 */
using System;
using System.Linq;

namespace LansaZo
{
    public static class SysazoEncryption
    {
        
        public static string EncryptString(string input)
        {
            string encryptionString = string.Empty;
            try
            {
                int len = input.Length;
                for (int i = 0; i < len; i++)
                {
                    // The XOR acts on the character's numeric code, and the byte cast keeps only
                    // the result's low eight bits.
                    int b = input[i];
                    b = b ^ 9000;
                    byte b1 = (byte)(b);
                    encryptionString += b1.ToString("X2");
                }
                // Reversal flips single hex digits, not pairs, so "4A1B" becomes "B1A4".
                encryptionString = new string(encryptionString.Reverse().ToArray());
            }
            catch { }
            return encryptionString;
        }
        public static string DecryptString(string input)
        {

            string decryptionString = "";
            try
            {
                // Undoes the final reversal first, so that the two-digit pairs line up again
                // before they are parsed.
                input = new string(input.Reverse().ToArray());
                while (input.Length > 0)
                {
                    // A trailing odd digit is parsed on its own rather than dropped.
                    string a = input.Length > 1 ? input.Substring(0, 2) : input;
                    input = input.Length > 2 ? input.Substring(2) : "";
                    byte b = Convert.ToByte(a, 16);
                    int c = b;
                    c = c ^ 9000;
                    byte b1 = (byte)(c);
                    decryptionString += (char)(b1);
                }
            }
            catch { }
            return decryptionString;
        }
    }
}
