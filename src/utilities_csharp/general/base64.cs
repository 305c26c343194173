/*
 * Thin wrappers around Convert's base64 methods. The string overloads use UTF-8 for the plain
 * text, and the byte overloads carry the base64 text itself as UTF-8 bytes.
 */
using System;
using System.Text;

namespace utilities_csharp.general
{
    class base64
    {
        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        /// <summary>
        /// Returns the encoded text's bytes, not decoded data.
        /// </summary>
        public static byte[] Base64Encode(byte[] plainTextBytes)
        {
            var base64 = System.Convert.ToBase64String(plainTextBytes);
            return Encoding.UTF8.GetBytes(base64);
        }

        public static string Base64Decode(string base64EncodedData)
        {
            var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }

        public static byte[] Base64Decode(byte[] base64Bytes)
        {
            return System.Convert.FromBase64String(Encoding.UTF8.GetString(base64Bytes, 0, base64Bytes.Length));
        }

        /// <summary>
        /// (rawlen + 2) / 3 rounds up to whole 3-byte groups, and each group becomes 4 characters
        /// including padding. For example, 4 gives 8 and 0 gives 0.
        /// </summary>
        public static int GetBase64LengthafterEncryption(int rawlen)
        {
            return (((rawlen + 2) / 3) * 4);
        }
    }
}
