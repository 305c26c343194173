/*
 * Checks the general hex and ASCII conversions: bytes to hex text and back, hex text to
 * characters, replacement of unprintable bytes, checks for hex-only and digit-only text, and text
 * to its byte values.
 */
using System;
using utilities_csharp.general;
using Xunit;

namespace utilities_csharp.Tests
{
    public class ascii_hexTests
    {
        [Fact]
        public void Hex2Hex_both_ways()
        {
            Assert.Equal("0AFF41", ascii_hex.Hex2Hex(new byte[] { 0x0A, 0xFF, 0x41 }));
            // Parsing accepts lower case digits, while output is upper case.
            Assert.Equal(new byte[] { 0x0A, 0xFF, 0x41 }, ascii_hex.Hex2Hex("0aFF41"));
            // Hex text of odd length throws here, but Hex2Ascii returns an empty string instead.
            Assert.ThrowsAny<Exception>(() => ascii_hex.Hex2Hex("0AF"));
        }

        [Fact]
        public void Hex2Ascii_of_a_string_reads_pairs_and_gives_empty_for_odd_length()
        {
            Assert.Equal("AB", ascii_hex.Hex2Ascii("4142"));
            Assert.Equal(string.Empty, ascii_hex.Hex2Ascii("414"));
        }

        [Fact]
        public void Hex2Ascii_Filtered_replaces_unprintable_bytes_and_leaves_the_callers_array()
        {
            var raw = new byte[] { 0x41, 0x0A, 0x7F, 0x42 };
            Assert.Equal("A\u0001\u0001B", ascii_hex.Hex2Ascii_Filtered(raw));
            Assert.Equal(new byte[] { 0x41, 0x0A, 0x7F, 0x42 }, raw);
        }

        [Fact]
        public void OnlyHexInString_and_OnlyDecInString()
        {
            Assert.True(ascii_hex.OnlyHexInString("09afAF"));
            Assert.False(ascii_hex.OnlyHexInString("0G"));
            // An empty string counts as neither hex nor decimal.
            Assert.False(ascii_hex.OnlyHexInString(""));
            Assert.True(ascii_hex.OnlyDecInString("0123"));
            Assert.False(ascii_hex.OnlyDecInString("12a"));
            Assert.False(ascii_hex.OnlyDecInString(""));
        }

        [Fact]
        public void Ascii2Hex_gives_the_ascii_bytes()
        {
            Assert.Equal(new byte[] { 0x53, 0x46, 0x55 }, ascii_hex.Ascii2Hex("SFU"));
        }
    }
}
