/*
 * Each test starts the agent with its stub peers through a harness, queues one or more messages
 * under a sender type, then reads back the sends the stub recorded as JSON nodes carrying type,
 * content, to_id and shop_id. Two PNGs of known size are written first, so image sends can be
 * matched by their width and height. The tests cover agent text with images, splitting long text,
 * rendering bot payloads and the delayed campaign path.
 */
using System.Text.Json.Nodes;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

/// <summary>Sending: agent replies, long texts, bot replies and campaigns reach the buyer.</summary>
public class SendingTests
{
    /// <summary>
    /// The 3x2 and 4x5 images give each attachment a distinct size for the assertions to compare.
    /// </summary>
    static Harness Started()
    {
        var h = new Harness();
        h.StartAll();
        new Image<Rgba32>(3, 2).SaveAsPng(Path.Combine(h.Dir, "a.png"));
        new Image<Rgba32>(4, 5).SaveAsPng(Path.Combine(h.Dir, "b.png"));
        return h;
    }

    /// <summary>
    /// The null-forgiving reads mean a send without content.text fails the test at once.
    /// </summary>
    static string Text(JsonNode send) => (string)send["content"]!["text"]!;

    [Fact]
    public void AgentReply_SendsTheTextAndEveryImage()
    {
        using var h = Started();
        h.Queue("Agent", "iya kak", Harness.Files("a.png", "b.png"));
        // One text plus two images makes three sends; image order is not assumed, hence the
        // sorting below.
        var sent = h.WaitSent(3);
        Assert.Equal("iya kak", Text(sent.Single(s => (string)s["type"]! == "text")));
        var sizes = sent.Where(s => (string)s["type"]! == "image").Select(s => $"{s["content"]!["width"]}x{s["content"]!["height"]}").Order();
        Assert.Equal(new[] { "3x2", "4x5" }, sizes);
        Assert.All(sent, s => Assert.Equal(777, (long)s["to_id"]!));
        Assert.All(sent, s => Assert.Equal(5001, (long)s["shop_id"]!));

        // An empty text with one image must add only the image: send four is that image, and half
        // a second later the count is still four.
        h.Queue("Agent", "", Harness.Files("b.png"));
        var image = h.WaitSent(4)[3];
        Assert.Equal("image", (string)image["type"]!);
        Thread.Sleep(500);
        Assert.Equal(4, h.Sent().Count);
    }

    [Fact]
    public void LongReply_GoesOutInPiecesInOrder()
    {
        using var h = Started();
        // The 1003 characters arrive as pieces of 500, 500 and 3, in queue order.
        var body = new string('a', 500) + new string('b', 500) + "ccc";
        h.Queue("Agent", body);
        var sent = h.WaitSent(3);
        Assert.Equal(new[] { new string('a', 500), new string('b', 500), "ccc" }, sent.Select(Text));
    }

    [Fact]
    public void BotReplies_AreRenderedAndUnknownTypesDropped()
    {
        using var h = Started();
        // An unknown payload type is only logged; the next first send being the greeting proves
        // nothing went out for it.
        h.Queue("BotpressCloud", "", dataBody: "{\"type\":\"weird\",\"payload\":{\"text\":\"x\"}}");
        h.Agent.WaitFor("ProcessMessage -> BotpressCloud -> weird not found in case");
        h.Queue("BotpressCloud", "", dataBody: "{\"type\":\"text\",\"payload\":{\"text\":\"hai\"}}");
        Assert.Equal("Bot: hai", Text(h.WaitSent(1)[0]));

        h.Queue("BotpressCloud", "", dataBody: "{\"type\":\"choice\",\"payload\":{\"text\":\"Pilih\",\"options\":[{\"label\":\"Ya\",\"value\":\"y\"},{\"label\":\"Tidak\",\"value\":\"n\"}]}}");
        Assert.Equal("Bot: Pilih\n- Ya\n    ketik \"y\"\n- Tidak\n    ketik \"n\"", Text(h.WaitSent(2)[1]));

        h.Queue("BotpressCloud", "", dataBody: "{\"type\":\"carousel\",\"payload\":{\"items\":[{\"title\":\"A\",\"subtitle\":\"sa\",\"imageUrl\":\"ia\"},{\"title\":\"B\",\"subtitle\":\"sb\",\"imageUrl\":\"ib\"}]}}");
        // With no payload text the prefix stands alone, and each item gives title, subtitle and
        // image URL lines plus a blank line.
        Assert.Equal("Bot: \n- A\nsa\nia\n\n- B\nsb\nib\n", Text(h.WaitSent(3)[2]));
    }

    [Fact]
    public void Campaign_IsQueuedThenSent_BadAttachmentIsLogged()
    {
        using var h = Started();
        // An attachment field that is not JSON is logged at step 7 of the timer send.
        h.Queue("Campaign", "rusak", "not json");
        h.Agent.WaitFor("OnTimerSendMessage step 7");

        h.Queue("Campaign", "promo", Harness.Files("a.png"));
        // Campaigns wait for a timer, so nothing is sent yet, but both sends arrive later.
        Thread.Sleep(300);
        Assert.Empty(h.Sent());
        var sent = h.WaitSent(2);
        Assert.Equal("promo", Text(sent[0]));
        Assert.Equal("image", (string)sent[1]["type"]!);
    }
}
