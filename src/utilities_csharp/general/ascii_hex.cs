/*
 * Static helpers that convert between byte arrays, hex digit strings and ASCII text, plus two
 * checks on whether a string contains only hex or only decimal digits.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace utilities_csharp.general
{
    class ascii_hex
    {
        /// <summary>
        /// Modifies the array it is handed, so callers hand it a copy: each byte outside printable
        /// ASCII 32..126 becomes 0x01. Example: {0x41,0x0A} becomes {0x41,0x01}.
        /// </summary>
        private static byte[] Filter_ascii(byte[] buf)
        {
            for (int i = 0; i < buf.Length; i++)
            {
                if ((buf[i] < 32) || (buf[i] > 126))
                {
                    buf[i] = 0x01;
                }
            }
            return buf;
        }

        /// <summary>
        /// An empty string fails because + needs at least one digit. \Z also matches before one
        /// final newline, so "1F\n" passes.
        /// </summary>
        public static bool OnlyHexInString(string text)
        {
            return Regex.IsMatch(text, @"\A\b[0-9a-fA-F]+\b\Z");
        }

        public static bool OnlyDecInString(string text)
        {
            // Only digits 0 to 9 count, with no sign. As with \Z above, $ accepts a single
            // trailing newline.
            return Regex.IsMatch(text, @"^[0-9]+$");
        }

        public static string Hex2Ascii(byte[] buf)
        {
            // Encoding.ASCII turns each byte above 127 into '?'.
            return Encoding.ASCII.GetString(buf);
        }

        public static string Hex2Ascii_Filtered(byte[] buf)
        {
            // The clone keeps the caller's array unchanged.
            return Encoding.ASCII.GetString(Filter_ascii((byte[])buf.Clone()));
        }

        public static string Hex2Ascii(byte b)
        {
            return Hex2Ascii(new byte[] { b });
        }

        public static string Hex2Ascii_Filtered(byte b)
        {
            return Hex2Ascii_Filtered(new byte[] { b });
        }

        /// <summary>
        /// Reads two hex digits per character, so "4142" becomes "AB". An odd length or a non-hex
        /// pair throws; the message goes to the console and the result is empty, not partial.
        /// </summary>
        public static string Hex2Ascii(string hexString)
        {
            try
            {
                string ascii = string.Empty;

                for (int i = 0; i < hexString.Length; i += 2)
                {
                    string hs = hexString.Substring(i, 2);
                    uint decval = Convert.ToUInt32(hs, 16);
                    char character = Convert.ToChar(decval);
                    ascii += character;
                }
                return ascii;
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); }
            return string.Empty;
        }

        public static string Hex2Hex(byte[] array)
        {
            string temp = string.Empty;

            if ((array != null))
            {
                for (int i = 0; i < array.Length; i++)
                {
                    // Writes two upper-case digits per byte, so {0x0A,0xFF} becomes "0AFF". A null
                    // array gives an empty string.
                    temp += array[i].ToString("X2");
                }
            }
            return temp;
        }

        /// <summary>
        /// "0A1F" becomes {0x0A,0x1F}. Characters that are not hex digits make Convert.ToByte
        /// throw.
        /// </summary>
        public static byte[] Hex2Hex(string hexString)
        {
            if (hexString.Length % 2 == 1)
                throw new Exception("The binary key cannot have an odd number of digits");

            byte[] arr = new byte[hexString.Length >> 1];
            int size = hexString.Length >> 1;

            for (int i = 0; i < size; i++)
            {
                arr[i] = Convert.ToByte(hexString.Substring(i << 1, 2), 16);
            }
            return arr;
        }

        public static byte[] Ascii2Hex(string str)
        {
            // Characters outside ASCII become '?' (0x3F).
            return new ASCIIEncoding().GetBytes(str);
        }
    }
}
