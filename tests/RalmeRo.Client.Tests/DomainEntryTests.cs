using System.Text.Json;
using RalmeRo.App.Services;
using RalmeRo.App.Services.Domains;

namespace RalmeRo.Client.Tests;

/// <summary>
/// Checks a domain entry: locally when no service is connected, or from the service's JSON reply
/// through ParseResult.
/// </summary>
public class DomainEntryTests
{
    [Fact]
    public async Task WithoutTheServiceTheEntryIsCheckedLocally()
    {
        await using var client = new ServiceClient();

        // With no service the entry is trimmed and lowercased, and the wildcard prefix is dropped.
        // "localhost" gives an empty check, the same as a default one.
        Assert.Equal("example.com", (await client.CheckDomainEntryAsync(" *.Example.COM ")).Entry);
        Assert.Equal(new DomainEntryCheck(), await client.CheckDomainEntryAsync("localhost"));
    }

    [Theory]
    [InlineData("""{"ok":true,"rule":"*.ex*.com"}""", "*.ex*.com", null)]
    [InlineData("""{"ok":false,"reason":" needs at least two labels "}""", null, "needs at least two labels")]
    [InlineData("""{"ok":false,"reason":" "}""", null, null)]
    public void TheServicesAnswerGivesTheRuleOrTheReason(string reply, string? entry, string? error)
    {
        var check = DomainEntries.ParseResult(JsonDocument.Parse(reply).RootElement);

        // A rule becomes Entry and a reason becomes Error, trimmed. A blank reason gives no error
        // at all.
        Assert.Equal((entry, error), (check!.Entry, check.Error));
    }

    [Theory]
    [InlineData("""{"ok":true}""")]
    [InlineData("""{"ok":"true","rule":"a.com"}""")]
    [InlineData("""[]""")]
    public void AnythingElseIsNoAnswer(string reply) =>
        Assert.Null(DomainEntries.ParseResult(JsonDocument.Parse(reply).RootElement));
}
