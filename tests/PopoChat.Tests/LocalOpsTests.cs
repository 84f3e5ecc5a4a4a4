/*
 * Drives the message bridge through a test window's web view: posts enter through
 * PostWebMessageFromPage and replies are read back from MessagesToPage, one per post the app
 * answers.
 */
using System.Text.Json.Nodes;

namespace PopoChat.Tests;

public class LocalOpsTests
{
    [Fact]
    public void ThePageGetsAppInfoBackUnderItsOwnId()
    {
        Ui.WithWindow((_, web) =>
        {
            Assert.Contains(LocalOps.InjectScript(), web.Scripts);
            // Single below also proves the post got exactly one reply.
            web.PostWebMessageFromPage("""{"id":7,"op":"appInfo"}""");
            var reply = JsonNode.Parse(web.MessagesToPage.Single())!;
            Assert.Equal(7, (int)reply["id"]!);
            Assert.True((bool)reply["ok"]!);
            Assert.Equal(Program.ProductName, (string?)reply["result"]!["name"]);
            Assert.Equal("1.1.1.0", (string?)reply["result"]!["version"]);
            // A data page may load in the view, but its posts get no local operations.
            Ui.Load(web, () => web.Navigate("data:text/html,<p>hi</p>"));
            web.PostWebMessageFromPage("""{"id":8,"op":"appInfo"}""");
            Assert.Single(web.MessagesToPage);
        });
    }

    [Fact]
    public void MalformedMissingAndUnknownRequestsAreAnsweredWithOkFalse()
    {
        Ui.WithWindow((_, web) =>
        {
            // One unparsable post, one with no op and one with an unknown op; the first has no
            // readable id, so its reply's id is null.
            foreach (var message in new[] { "{not json", """{"id":"a"}""", """{"id":"b","op":"format"}""" })
                web.PostWebMessageFromPage(message);
            var replies = web.MessagesToPage.Select(m => JsonNode.Parse(m)!).ToList();
            Assert.Equal(new[] { null, "a", "b" }, replies.Select(r => (string?)r["id"]));
            Assert.All(replies, r => Assert.False((bool)r["ok"]!));
            Assert.Equal(new[] { "missing op", "unknown op: format" }, replies.Skip(1).Select(r => (string?)r["error"]));
        });
    }
}
