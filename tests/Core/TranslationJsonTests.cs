/*
 * Checks the translation table's JSON writer and its strict parser. Write emits escaped values
 * with the keys ordered, so alpha comes before zeta even though zeta was added first. Parse
 * rejects anything outside that shape with a FormatException.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Cyribex.Crucible;
using Xunit;

namespace ZalraRia.Cyribex.Tests.Core;

public class TranslationJsonTests
{
    [Fact]
    public void WriteThenParse_RoundTripsEscapesAndOrdersKeys()
    {
        // The value mixes a quote, a backslash, a tab, a newline, a control character, non-ASCII
        // text, a {0} placeholder and doubled braces. The empty value checks that "" also
        // round-trips.
        var strings = new Dictionary<string, string>
        {
            ["zeta"] = "Quote \" slash \\ tab \t line\nend \u0001 ü {0} of {{1}}",
            ["alpha"] = "",
        };

        var text = TranslationJson.Write(strings);

        Assert.Equal(strings, TranslationJson.Parse(text));
        Assert.True(text.IndexOf("\"alpha\"", StringComparison.Ordinal) < text.IndexOf("\"zeta\"", StringComparison.Ordinal));
    }

    [Fact]
    public void Parse_AcceptsAnEmptyTableWrittenByWrite()
    {
        Assert.Empty(TranslationJson.Parse(TranslationJson.Write(new Dictionary<string, string>())));
    }

    [Theory]
    [InlineData(@"{ ""schema"": 2, ""strings"": {} }")]
    [InlineData(@"{ ""schema"": 1 }")]
    [InlineData(@"{ ""schema"": 1, ""strings"": {}, ""extra"": 1 }")]
    [InlineData(@"{ ""schema"": 1, ""strings"": { ""a"": ""x"", ""a"": ""y"" } }")]
    [InlineData(@"{ ""schema"": 1, ""strings"": { ""Bad-Key"": ""x"" } }")]
    [InlineData(@"{ ""schema"": 1, ""strings"": { ""a"": ""{x"" } }")]
    [InlineData(@"{ ""schema"": 1, ""strings"": { ""a"": ""x"" } } trailing")]
    [InlineData(@"{ ""schema"": 1, ""strings"": { ""a"": ""\q"" } }")]
    public void Parse_RefusesMalformedInput(string json)
    {
        // The rows give a wrong schema, no strings, an extra property, a duplicate key, a refused
        // key name, an unclosed placeholder brace, trailing text and an unknown escape.
        Assert.Throws<FormatException>(() => TranslationJson.Parse(json));
    }
}
