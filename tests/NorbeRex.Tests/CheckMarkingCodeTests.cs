/*
 * Checks how CheckMarkingCode splits a scanned marking code into its identifying part and a
 * product code, from Base64 or raw text, and how Trim shortens a code according to its length.
 */
using System;
using System.Text;
using NorbeRex.Helpers;
using Xunit;

namespace NorbeRex.Tests
{
    public class CheckMarkingCodeTests
    {
        [Fact]
        public void Base64MarkingCodeGivesTheCodeWithoutCryptoTailAndTheBarcode()
        {
            var scanned = "0104780069000017215abcDEF\u001d93ab12";
            var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(scanned));

            var result = CheckMarkingCode.Base64MarkingCode(base64);

            Assert.Equal(("0104780069000017215abcDEF", "4780069000017"), (result.qrCode, result.barcode));
            // Empty input gives a null pair rather than an exception.
            Assert.Equal((null, null), CheckMarkingCode.Base64MarkingCode(""));
        }

        [Theory]
        [InlineData("010478006900001721ABCDEFGHIJKLM93dGVz", "010478006900001721ABCDEFGHIJKLM", "4780069000017")]
        [InlineData("0114780069000017215abcDEF93ab12", "0114780069000017215abcDEF", "14780069000017")]
        [InlineData("04780069000017ABCDEFG1234", "04780069000017ABCDEFG", "4780069000017")]
        [InlineData("not a marking code", "not a marking code", null)]
        public void MarkingCodeRecognisesEachLayout(string scanned, string code, string spic)
        {
            Assert.Equal((code, spic), CheckMarkingCode.MarkingCode(scanned));
        }

        /// <summary>
        /// Codes of 29, 46 and 84 characters are cut to 21, 25 and 31, while one of 30 is kept
        /// whole.
        /// </summary>
        [Theory]
        [InlineData(29, 21)]
        [InlineData(46, 25)]
        [InlineData(84, 31)]
        [InlineData(30, 30)]
        public void TrimKeepsTheIdentifyingPartByLength(int length, int kept)
        {
            var code = new string('7', length);
            Assert.Equal(kept, CheckMarkingCode.Trim(code).Length);
        }
    }
}
