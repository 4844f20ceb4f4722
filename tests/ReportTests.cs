using System.Text.Json.Nodes;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

/// <summary>Reports and bot: what reaches the manager, updateBot and updateAccount.</summary>
public class ReportTests
{
    static string Text(JsonNode report) => (string)report["msg"]!["content"]?["text"];

    [Fact]
    public void BuyerMessages_AreReportedFromTheContact()
    {
        using var h = new Harness();
        h.StartAll();
        h.Push("text", new { text = "halo 42[1]" });
        h.Push("image", new { url = "http://img/1" });
        h.Push("video", new { vid = "v1" });
        h.Push("product", new { product_name = "Kaos" });
        h.Push("sticker", new { sticker_id = "s1", sticker_package_id = "p1" });
        h.Push("order", new { text = "order" });
        h.Push("text", new { text = "end" });

        h.WaitReport(r => Text(r) == "end");
        var reports = h.Reports();
        Assert.Equal(new[] { "text", "image", "video", "product", "sticker", "text" }, reports.Select(r => (string)r["msg"]!["type"]!));
        Assert.Equal("halo 42[1]", Text(reports[0]));
        Assert.All(reports, r => Assert.True((bool)r["fromContact"]!));
        Assert.All(reports, r => Assert.Equal(777, (long)r["msg"]!["from_id"]!));
        Assert.Equal("Toko Demo", (string)JsonNode.Parse((string)reports[0]["Account"]!)!["Name"]!);
    }

    [Fact]
    public void EchoedReplies_AreReportedWithTheirAgentOnce()
    {
        using var h = new Harness();
        h.StartAll();
        h.Queue("Agent", "iya kak", note: "77", id: 5);
        var echo = h.WaitReport(r => Text(r) == "iya kak");
        Assert.False((bool)echo["fromContact"]!);
        Assert.Equal("77", (string)echo["idAgent"]!);
        Assert.Equal(5, (long)echo["idPesan"]!);

        h.Push("text", new { text = "iya kak" }, from: 9001);
        h.Push("text", new { text = "dari hp" }, from: 9001);
        var other = h.WaitReport(r => Text(r) == "dari hp");
        var again = h.Reports().Where(r => Text(r) == "iya kak").ToList();
        Assert.Equal(2, again.Count);
        foreach (var r in new[] { again[1], other })
        {
            Assert.Equal("0", (string)r["idAgent"]!);
            Assert.Equal(0, (long)r["idPesan"]!);
        }

        new Image<Rgba32>(3, 2).SaveAsPng(Path.Combine(h.Dir, "a.png"));
        h.Queue("Agent", "", Harness.Files("a.png"), note: "78", id: 6);
        var image = h.WaitReport(r => (string)r["msg"]!["type"]! == "image");
        Assert.Equal("78", (string)image["idAgent"]!);
        Assert.Equal(6, (long)image["idPesan"]!);
    }

    [Fact]
    public void UpdateBot_PostsBuyerTextsToTheBotWhileActive()
    {
        using var h = new Harness();
        h.StartAll();
        var endpoint = $"http://127.0.0.1:{h.Port}/bot";
        h.ToAgent("updateBot", new { account = Harness.AccountJson(botActive: 1, botEngine: "BotpressCloud", botEndpoint: endpoint) });
        h.Agent.WaitFor("Bot Bot is ready");
        h.Push("text", new { text = "satu" });
        h.Stub.WaitFor("bot <- ");
        var post = JsonNode.Parse(h.Stub.Lines().First(l => l.StartsWith("bot <- "))["bot <- ".Length..])!;
        Assert.Equal("satu", (string)post["text"]!);
        Assert.Equal("777", (string)post["userId"]!);
        Assert.Equal(101, (long)post["accountId"]!);

        h.ToAgent("updateBot", new { account = Harness.AccountJson(botActive: 0) });
        h.Agent.WaitFor("uccessfully deactivated bot");
        h.Push("text", new { text = "dua" });
        h.WaitReport(r => Text(r) == "dua");
        Thread.Sleep(300);
        Assert.Single(h.Stub.Lines(), l => l.StartsWith("bot <- "));

        h.ToAgent("updateBot", new { account = Harness.AccountJson(botActive: 1, botEngine: "Other", botEndpoint: endpoint) });
        h.Agent.WaitFor("engine 'Other' is not supported");
    }

    [Fact]
    public void UpdateAccount_LaterReportsCarryTheNewAccount()
    {
        using var h = new Harness();
        h.StartAll();
        h.ToAgent("updateAccount", new { account = Harness.AccountJson(name: "Toko Baru") });
        Thread.Sleep(500);
        h.Push("text", new { text = "halo" });
        var report = h.WaitReport(r => Text(r) == "halo");
        Assert.Equal("Toko Baru", (string)JsonNode.Parse((string)report["Account"]!)!["Name"]!);
    }
}
