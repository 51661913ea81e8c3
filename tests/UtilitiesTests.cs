/*
 * Pins the behaviour of the shared utility library with fixed inputs and expected outputs. It
 * covers reversible encodings and their keys, hashes, input filters and formatters, number and
 * card checks, a receipt code, date parameters, CSV parsing, compression, holidays, and the URL
 * and select rendering helpers. The constructor calls AppConfig.Keep before every test. Most
 * checks are round trips or exact strings, so any change to a format shows up as a failing
 * literal.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Threading;
using Xunit;
using Zalneza.Common.Utils;

namespace Tests
{
    public class UtilitiesTests
    {
        public UtilitiesTests() { AppConfig.Keep(); }

        [Fact]
        public void EncodeThenDecodeWithAGivenKeyGivesTheInputBack()
        {
            // The encoded text must differ from the input and decode back only with the same key.
            var Encoded = Utilities.Encode("module", "some key");
            Assert.NotEqual("module", Encoded);
            Assert.Equal("module", Utilities.Decode(Encoded, "some key"));
        }

        [Fact]
        public void EncodeThenDecodeWithTheConfiguredKeyGivesTheInputBack()
        {
            // With no key argument, both calls use the configured key.
            Assert.Equal("changeme", Utilities.Decode(Utilities.Encode("changeme")));
            // the seeded administrator's gatekey is Encode of the password under the configured key
            Assert.Equal("UqRi4dFrvLntU4%2fnv1LC%2bg%3d%3d", Utilities.Encode("changeme"));
        }

        [Fact]
        public void DecodeOfADamagedValueReturnsNull()
        {
            var Encoded = Utilities.Encode("module", "some key");
            // Replacing the first two characters with a single x damages the encoded text; Decode
            // returns null both for that text and for the wrong key, rather than throwing.
            Assert.Null(Utilities.Decode("x" + Encoded.Substring(2), "some key"));
            Assert.Null(Utilities.Decode(Encoded, "another key"));
        }

        [Fact]
        public void HashesAreUpperHexOfUtf16AndLowerHexOfTheTextWithTheSaltAppended()
        {
            // GenerateHash gives upper-case hex and SHA1Hash lower-case hex. A numeric or string
            // salt is appended to the text before hashing, so each salted call equals the unsalted
            // hash of the joined text.
            Assert.Equal("9F04F41A848514162050E3D68C1A7ABB441DC2B5", Utilities.GenerateHash("abc"));
            Assert.Equal(Utilities.GenerateHash("abc5"), Utilities.GenerateHash("abc", 5));
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", Utilities.SHA1Hash("abc"));
            Assert.Equal(Utilities.SHA1Hash("abcs"), Utilities.SHA1Hash("abc", "s"));
            // Empty or null text gives an empty string rather than a hash.
            Assert.Equal("", Utilities.GenerateHash(""));
            Assert.Equal("", Utilities.SHA1Hash(null, "s"));
        }

        [Fact]
        public void SimpleEncodeIsAnXorOfTheKeyThatSimpleDecodeTakesBack()
        {
            // The encoded output is URL-escaped (%3d), and decoding takes that escaped form.
            Assert.Equal("A1YVB1xZHFwLB1c%3d", Utilities.SimpleEncode("hello world", "k3y"));
            Assert.Equal("hello world", Utilities.SimpleDecode("A1YVB1xZHFwLB1c%3d", "k3y"));
            // Characters that URL escaping changes survive the round trip under the default key.
            Assert.Equal("a+b/c=d?", Utilities.SimpleDecode(Utilities.SimpleEncode("a+b/c=d?")));
            // Non-ASCII text also makes the round trip under a given key.
            Assert.Equal("café crème", Utilities.SimpleDecode(Utilities.SimpleEncode("café crème", "k3y"), "k3y"));
            // Each character is XORed with the one-character key: 'a' 0x61 ^ 'k' 0x6B = 0x0A, 'b'
            // 0x62 ^ 0x6B = 0x09, 'c' 0x63 ^ 0x6B = 0x08.
            Assert.Equal(new byte[] { 0x0A, 0x09, 0x08 }, Utilities.XOR("abc", "k"));
        }

        [Fact]
        public void EncodersAndFormattersShapeTheirInput()
        {
            // Single quotes are doubled, the five XML special characters become entities, and null
            // gives an empty string.
            Assert.Equal("O''Brien", Utilities.SQLEncode("O'Brien"));
            Assert.Equal("&lt;a b=&quot;&amp;&apos;&quot;&gt;", Utilities.XMLEncode("<a b=\"&'\">"));
            Assert.Equal("", Utilities.XMLEncode(null));
            // The phone format depends on the digit count: 7, 10 and 11 digits get the shapes
            // shown, and 5 digits come back unchanged.
            Assert.Equal("555-1234|(305) 555-1234|+1 (305) 555-1234|12345", string.Join("|",
                Utilities.FormatPhone("5551234"), Utilities.FormatPhone("3055551234"), Utilities.FormatPhone("13055551234"), Utilities.FormatPhone("12345")));
            // Nine digits get a hyphen after the second; eight digits are left as they are.
            Assert.Equal("12-3456789", Utilities.FormatFEIN("123456789"));
            Assert.Equal("12345678", Utilities.FormatFEIN("12345678"));
            // 13 or more characters keep the first 6 and the last 4, shorter ones their last half
            Assert.Equal("411111******1111", Utilities.ObfuscateCardOrBankNumber("4111111111111111"));
            // Six characters keep the last three, and one character keeps none; input that already
            // holds stars, as in the last case, comes back unchanged.
            Assert.Equal("***456", Utilities.ObfuscateCardOrBankNumber("123456"));
            Assert.Equal("*", Utilities.ObfuscateCardOrBankNumber("1"));
            Assert.Equal("41**1", Utilities.ObfuscateCardOrBankNumber("41**1"));
        }

        [Fact]
        public void FiltersKeepOnlyTheirCharacters()
        {
            // Each filter drops the characters outside its set rather than rejecting the input;
            // ByteFilter keeps 0 and 1, so 10a21 gives 101.
            Assert.Equal("101", Utilities.ByteFilter("10a21"));
            Assert.Equal("-123", Utilities.IntegerFilter("-12b3"));
            // The true flag lets IntegerFilter keep stars as well, for masked numbers.
            Assert.Equal("41**11", Utilities.IntegerFilter("41 ** 11", true));
            Assert.Equal("-1.5", Utilities.FloatFilter("-1.5x"));
            // Spaces and angle brackets are removed from a URL, while its query characters are
            // kept.
            Assert.Equal("http://a.b/c?d=1x", Utilities.URLFilter("http://a.b/c?d=1 <x>"));
            Assert.Equal("abc", Utilities.AlphaFilter("ab1 c"));
            Assert.Equal("ab1c", Utilities.AlphaNumericFilter("ab1 c!"));
            Assert.Equal("ab1 c", Utilities.AlphaNumericWithSpacesFilter("ab1 c!"));
            Assert.Equal("12 Main St., #4 b", Utilities.AddressFilter("12 Main St., #4 <b>"));
            Assert.Equal("12345-6789", Utilities.PostalCodeFilter("12345-6789!"));
            Assert.Equal("O'Neil, J. x", Utilities.NameFilter("O'Neil, J. <x>"));
            Assert.Equal("a.b@c.com", Utilities.EmailFilter("a.b@c.com<>"));
            Assert.Equal("CONFIG:Xy", Utilities.TextIdentityFilter("CONFIG:X y"));
            Assert.Equal("CONFIG:X y", Utilities.TextIdentityWithSpacesFilter("CONFIG:X y!"));
            Assert.Equal("default-sortx", Utilities.PreferenceNameFilter("default-sort!x"));
            // Only hex digits are kept after the #, so FFgg00 loses gg.
            Assert.Equal("#FF00", Utilities.HEXColorFilter("#FFgg00"));
            // In these cases BooleanFilter gives True or False when the input contains that word,
            // and an empty string otherwise.
            Assert.Equal("True", Utilities.BooleanFilter("Truex"));
            Assert.Equal("False", Utilities.BooleanFilter("xFalse"));
            Assert.Equal("", Utilities.BooleanFilter("yes"));
        }

        [Fact]
        public void NumbersRoutingAndCardNumbersAreChecked()
        {
            Assert.True(Utilities.IsNumeric("-1.5"));
            Assert.False(Utilities.IsNumeric("1a"));
            // A valid nine-digit routing number passes; changing its last digit or dropping a
            // digit makes it fail.
            Assert.True(Utilities.IsValidRoutingNumber("021000021"));
            Assert.False(Utilities.IsValidRoutingNumber("021000022"));
            Assert.False(Utilities.IsValidRoutingNumber("02100002"));
            // Changing the last digit of a valid number makes it fail, and so does a five-digit
            // number.
            Assert.True(Utilities.IsValidCreditCardNumber("4111111111111111"));
            Assert.False(Utilities.IsValidCreditCardNumber("4111111111111112"));
            Assert.False(Utilities.IsValidCreditCardNumber("41111"));
        }

        [Theory]
        [InlineData("378282246310005", "American Express")]
        [InlineData("30569309025904", "Diners Club Carte Blanche")]
        [InlineData("6011111111111117", "Discover Card")]
        [InlineData("6370000000000000", "InstaPayment")]
        [InlineData("3530111333300000", "JCB")]
        [InlineData("6304000000000000", "Laser")]
        [InlineData("5018000000000", "Maestro")]
        [InlineData("5105105105105100", "Mastercard")]
        [InlineData("6334000000000000", "Solo")]
        [InlineData("4903000000000000", "Switch")]
        [InlineData("4026000000000000", "Visa Electron")]
        [InlineData("4111 1111 1111 1111", "Visa")]
        [InlineData("411111******1111", "Visa")]
        [InlineData("1234", "")]
        public void AcquireCardTypeNamesTheCardFamily(string CardNumber, string Expected)
        {
            // Spaced and masked numbers still get a family name, and a number that matches no
            // family gives an empty string.
            Assert.Equal(Expected, Utilities.AcquireCardType(CardNumber));
        }

        /// <summary>
        /// Times with and without seconds take different paths through the code, so a code is
        /// pinned for each.
        /// </summary>
        [Fact]
        public void ReceiptCodeIsBuiltFromTheDateAmountAndReceipt()
        {
            // 20240315 % 123 = 50, % 45 = 35, receipt % day 15 = 6; digit sum 19 / 30 seconds = 0.63...
            Assert.Equal("0000005035066", Utilities.GenerateReceiptCode(new DateTime(2024, 3, 15, 10, 20, 30), 123.45m, 987654321UL));
            // no seconds: the digit sum 5 as "5.0"
            Assert.Equal("5000000000050", Utilities.GenerateReceiptCode(new DateTime(2024, 3, 15, 10, 20, 0), 0m, 5UL));
        }

        [Fact]
        public void ADateTimeParameterIsAttachedAndKeptInRangeUnderADayFirstCulture()
        {
            var Culture = Thread.CurrentThread.CurrentCulture;
            // A day-first culture checks that the date value passes through unchanged whatever the
            // culture; finally restores the thread's culture for the tests that follow.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");
            try
            {
                // AttachParam returns the parameter it added, and it accepts a name without the @.
                Assert.Equal(new DateTime(2024, 3, 15), new SqlCommand().AttachParam("When", new DateTime(2024, 3, 15), DbType.DateTime).Value);
                // Dates earlier than the SQL datetime type allows are raised to its earliest
                // value.
                Assert.Equal(new DateTime(1753, 1, 1), new SqlCommand().AttachParam("@When", new DateTime(1700, 1, 1), DbType.DateTime).Value);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = Culture;
            }
        }

        [Fact]
        public void SuffixesCsvCompressionAndHolidays()
        {
            // The suffix follows the last digit, except for endings 11 to 13, so 111 takes th and
            // 101 takes st.
            Assert.Equal("1st 2nd 3rd 4th 11th 12th 13th 21st 22nd 101st 111th", string.Join(" ",
                Array.ConvertAll(new uint[] { 1, 2, 3, 4, 11, 12, 13, 21, 22, 101, 111 }, n => n + Utilities.NumericSuffix(n))));
            // Quoted fields may contain commas, and their quotes are removed.
            Assert.Equal(new[] { "a", "b,c", "d", "e" }, Utilities.AcquireCSVData("a,\"b,c\",d,\"e\""));
            // Long repetitive text with a non-ASCII character makes the round trip through
            // Compress and Decompress.
            var Text = new string('x', 5000) + "é";
            Assert.Equal(Text, Utilities.Decompress(Utilities.Compress(Text)));
            // fixed and observed holidays, the nth and the last weekday of a month
            foreach (var Day in new[] { "2024-01-01", "2023-01-02", "2021-12-31", "2024-01-15", "2024-02-19", "2024-05-27", "2026-07-03",
                "2024-09-02", "2024-10-14", "2024-11-11", "2024-11-28", "2021-12-24", "2024-12-25" })
                Assert.True(Utilities.IsFederalHoliday(DateTime.Parse(Day)), Day);
            // A Saturday holiday is observed on the Friday before, so the Saturday itself is not a
            // holiday; a day one week before a Monday or Thursday holiday is not one either.
            foreach (var Day in new[] { "2026-07-04", "2024-05-20", "2024-11-21", "2024-03-15" })
                Assert.False(Utilities.IsFederalHoliday(DateTime.Parse(Day)), Day);
        }

        [Fact]
        public void SanitizeUrlDropsTheNonRepeatableAndEmptyParameters()
        {
            // The named parameters and any parameter with an empty value are removed, while the
            // order of the rest and the fragment are kept.
            Assert.Equal("http://h/p.aspx?a=1&c=x#top", WebUtilities.SanitizeURL("http://h/p.aspx?a=1&sort=2&page=3&b=&c=x#top", "sort", "page"));
            // the configured sort, page and list view parameters
            Assert.Equal("http://h/p.aspx?type=m", WebUtilities.SanitizeURL("http://h/p.aspx?sort=2&type=m&listview=1&page=3"));
            // Empty input gives empty output.
            Assert.Equal("", WebUtilities.SanitizeURL(""));
        }

        [Fact]
        public void RenderNumericSelectionListsTheStepsAndSelectsTheCurrent()
        {
            // Options step from the low bound to the high bound inclusive, and the current value
            // is marked selected.
            Assert.Equal("<select id=\"n\" name=\"n\" class=\"c\"><option value=\"0\">0</option><option value=\"10\" selected=\"true\">10</option><option value=\"20\">20</option></select>",
                WebUtilities.RenderNumericSelection(10, 0, 20, 10, "n", "c"));
            // Without an id and class, only the options are returned, with no select element
            // around them.
            Assert.Equal("<option value=\"1\" selected=\"true\">1</option><option value=\"2\">2</option>", WebUtilities.RenderNumericSelection(1, 1, 2, 1));
        }
    }
}
