using Xunit;
using Zalneza.Common.Utils;

namespace Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void EncodeThenDecodeWithAGivenKeyGivesTheInputBack()
        {
            var Encoded = Utilities.Encode("module", "some key");
            Assert.NotEqual("module", Encoded);
            Assert.Equal("module", Utilities.Decode(Encoded, "some key"));
        }

        [Fact]
        public void EncodeThenDecodeWithTheConfiguredKeyGivesTheInputBack()
        {
            Assert.Equal("changeme", Utilities.Decode(Utilities.Encode("changeme")));
            // the seeded administrator's gatekey is Encode of the password under the configured key
            Assert.Equal("UqRi4dFrvLntU4%2fnv1LC%2bg%3d%3d", Utilities.Encode("changeme"));
        }

        [Fact]
        public void DecodeOfADamagedValueReturnsNull()
        {
            var Encoded = Utilities.Encode("module", "some key");
            Assert.Null(Utilities.Decode("x" + Encoded.Substring(2), "some key"));
            Assert.Null(Utilities.Decode(Encoded, "another key"));
        }
    }
}
