/*
 * Round-trips a nested dictionary through Json.Write and Json.Parse and checks that Parse
 * tolerates blank, truncated and malformed text. It also checks that Json.Clone hands back new
 * containers, and checks the fallback values for missing or mistyped keys.
 */
using System.Collections.Generic;
using Xunit;

namespace SeltaVik.Tests
{
    public class JsonTests
    {
        [Fact]
        public void WriteThenParseKeepsValues()
        {
            // The string carries an escaped quote, a newline and a control character, so each kind
            // of escaping is exercised. The float and the int are there to show how numbers come
            // back.
            var data = new Dictionary<string, object> { ["name"] = "a \"q\"\n\u0001", ["n"] = 1.5f, ["list"] = new List<object> { 1, true, null } };
            var back = (Dictionary<string, object>)Json.Parse(Json.Write(data));
            Assert.Equal("a \"q\"\n\u0001", back["name"]);
            Assert.Equal(1.5, back["n"]);
            // Numbers come back as double, so the list must hold 1.0: a boxed int 1 does not equal
            // a boxed double 1.0.
            Assert.Equal(new List<object> { 1.0, true, null }, back["list"]);
        }

        [Fact]
        public void ParseIsLenientAboutBrokenText()
        {
            Assert.Null(Json.Parse("  "));
            // The text has an empty slot from the doubled comma, a repeated key and an unclosed
            // array and object. It is expected to keep the later "a" (2.0) and the array items
            // read before the text ran out.
            var d = (Dictionary<string, object>)Json.Parse("{\"a\":1,,\"a\":2,\"b\":[1,2");
            Assert.Equal(2.0, d["a"]);
            Assert.Equal(new List<object> { 1.0, 2.0 }, d["b"]);
            // An unterminated string still yields its text, and a mismatched closing brace ends
            // the array with what it holds.
            Assert.Equal("x", Json.Parse("\"x") as string);
            Assert.Equal(new List<object> { 1.0 }, Json.Parse("[1}"));
        }

        [Fact]
        public void CloneCopiesContainersOnly()
        {
            var inner = new List<object> { 1.0 };
            var copy = (Dictionary<string, object>)Json.Clone(new Dictionary<string, object> { ["l"] = inner });
            ((List<object>)copy["l"]).Add(2.0);
            // The original list still has one element after the copy's list gained one, so the
            // nested list was copied rather than shared.
            Assert.Single(inner);
        }

        [Fact]
        public void AccessorsFallBackAndRoundHalfToEven()
        {
            var d = (Dictionary<string, object>)Json.Parse("{\"i\":2.5,\"j\":3.5,\"s\":\"7.25\",\"t\":\"true\",\"v\":[1],\"r\":[1,2,3,4]}");
            Assert.Equal(2, J.I(d, "i"));
            Assert.Equal(4, J.I(d, "j"));
            Assert.Equal(9, J.I(d, "missing", 9));
            Assert.Equal(7.25f, J.F(d, "s"));
            Assert.False(J.B(d, "t"));
            Assert.Equal("fb", J.S(d, "missing", "fb"));
            Assert.Equal(UnityEngine.Vector2.zero, J.V2(d["v"]));
            Assert.Equal(4f, J.R(d["r"]).height);
            J.Obj(d, "missing")["x"] = 1;
            Assert.False(J.Has(d, "missing"));
        }
    }
}
