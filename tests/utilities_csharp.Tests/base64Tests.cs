/*
 * Round-trips base64 for a string and for raw bytes; the byte overload returns the encoded text as
 * UTF-8 bytes.
 */
using System.Text;
using utilities_csharp.general;
using Xunit;

namespace utilities_csharp.Tests
{
    public class base64Tests
    {
        [Fact]
        public void Encode_and_decode_a_string()
        {
            Assert.Equal("aGVsbG8=", base64.Base64Encode("hello"));
            Assert.Equal("hello", base64.Base64Decode("aGVsbG8="));
        }

        [Fact]
        public void Encode_and_decode_a_byte_array()
        {
            var raw = new byte[] { 0x00, 0x01, 0xFE, 0xFF, 0x80 };
            byte[] encoded = base64.Base64Encode(raw);
            Assert.Equal("AAH+/4A=", Encoding.UTF8.GetString(encoded));
            Assert.Equal(raw, base64.Base64Decode(encoded));
            // Five input bytes encode to eight characters with one padding sign, and the length
            // helper must give that same eight.
            Assert.Equal(encoded.Length, base64.GetBase64LengthafterEncryption(raw.Length));
        }
    }
}
