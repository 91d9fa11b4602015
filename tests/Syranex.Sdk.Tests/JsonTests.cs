using System.Collections;
using System.Collections.Generic;
using Syranex.Core.JsonTools;
using Xunit;

namespace Syranex.Sdk.Tests
{
    public class JsonTests
    {
        [Fact]
        public void DecodeReadsNestingNumbersAndEscapes()
        {
            Hashtable table = (Hashtable)Json.JsonDecode("{\"a\": [1, 2.5, -3e2, {\"b\": null}], \"s\": \"q\\\"\\n\\u00e9\", \"t\": true}");

            ArrayList list = (ArrayList)table["a"];
            // Every number decodes as a double, so 1 gives 1.0 and -3e2 gives -300.0.
            Assert.Equal(new object[] { 1.0, 2.5, -300.0 }, list.GetRange(0, 3).ToArray());
            // A null member keeps its key, so ContainsKey and a null value must both hold.
            Assert.True(((Hashtable)list[3]).ContainsKey("b"));
            Assert.Null(((Hashtable)list[3])["b"]);
            Assert.Equal("q\"\n\u00e9", table["s"]);
            Assert.Equal(true, table["t"]);
        }

        [Theory]
        [InlineData("")]
        [InlineData("<html>Not Found</html>")]
        public void DecodeGivesNullForEmptyOrMalformedText(string text)
        {
            Assert.Null(Json.JsonDecode(text));
        }

        [Fact]
        public void EncodeWritesWhatDecodeReadsBack()
        {
            Hashtable table = new Hashtable()
            {
                { "text", "say \"hi\"\\\n" },
                { "number", 2.5 },
                { "count", 3 },
                { "flag", false },
                { "none", null },
                { "list", new ArrayList() { 1, "two" } },
                { "deeplink", new Dictionary<string, string>() { { "source", "mail" } } }
            };

            Hashtable back = (Hashtable)Json.JsonDecode(Json.JsonEncode(table));

            Assert.Equal("say \"hi\"\\\n", back["text"]);
            Assert.Equal(2.5, back["number"]);
            // The int 3 comes back as 3.0 because decoding turns every number into a double.
            Assert.Equal(3.0, back["count"]);
            Assert.Equal(false, back["flag"]);
            Assert.True(back.ContainsKey("none"));
            Assert.Equal(new object[] { 1.0, "two" }, ((ArrayList)back["list"]).ToArray());
            // A Dictionary<string, string> is written as an object and read back as a Hashtable.
            Assert.Equal("mail", ((Hashtable)back["deeplink"])["source"]);
        }

        [Fact]
        public void EncodeWritesNumbersInTheInvariantCulture()
        {
            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
            // German formatting uses a comma as decimal separator, so culture-bound output would
            // give "2,5" here.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                // 0.25 is exact as a float, so the float prints as 0.25 with no widening digits.
                Assert.Equal("[2.5,0.25]", Json.JsonEncode(new ArrayList() { 2.5, 0.25f }));
            }
            finally
            {
                // Restored in finally so a failed assert cannot leave later code on this thread in
                // German formatting.
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
