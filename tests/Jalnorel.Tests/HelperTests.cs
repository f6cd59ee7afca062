/*
 * Plain unit tests with no web site, one set for password strength scoring and one for state
 * compression. The theory rows build up a password trait by trait: lowercase only, then a digit,
 * then an uppercase letter, then a symbol. The fact compresses repetitive UTF-8 text and requires
 * a smaller output that decompresses to identical bytes.
 */
using System.Linq;
using System.Text;
using JALNOREL.talnovio.Helpers;
using Xunit;

namespace Jalnorel.Tests
{
    public class HelperTests
    {
        [Theory]
        [InlineData("", PasswordScore.Blank)]
        [InlineData("Ab1!", PasswordScore.VeryWeak)]
        [InlineData("abcdefgh", PasswordScore.Weak)]
        [InlineData("abcdefg1", PasswordScore.Medium)]
        [InlineData("Abcdefg1", PasswordScore.Strong)]
        [InlineData("Abcdef1!", PasswordScore.VeryStrong)]
        public void CheckStrength_scores_length_digits_mixed_case_and_symbols(string password, PasswordScore expected)
        {
            Assert.Equal(expected, PasswordHelper.CheckStrength(password));
        }

        [Fact]
        public void ZipState_round_trip_gives_back_the_data_smaller()
        {
            // 200 repeats of a phrase with Turkish letters give multi-byte, highly repetitive
            // data, which makes the smaller-size check dependable.
            var data = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("Jalnorel talnovio state ğüşiöç ", 200)));
            var compressed = ZipState.Compress(data);
            Assert.True(compressed.Length < data.Length);
            Assert.Equal(data, ZipState.Decompress(compressed));
        }
    }
}
