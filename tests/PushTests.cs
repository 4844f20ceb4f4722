/// <summary>Push connection: login, keepalive, session expiry, updateSession and reconnect.</summary>
public class PushTests
{
    const string Ready = "\\\"IsReady\\\":true,\\\"IsExpired\\\":false";
    const string Expired = "\\\"IsReady\\\":true,\\\"IsExpired\\\":true";
    const string Login = "push <- 420[\"login\",{\"token\":\"ptok-101\",\"account_id\":\"0-9001\",\"app_id\":\"pmminichat\"}]";

    [Fact]
    public void ValidSession_LogsInPingsAndReportsReady()
    {
        using var h = new Harness();
        h.StartAll();
        h.Stub.WaitFor(Ready);
        var lines = h.Stub.Lines();
        Assert.Contains(Login, lines);
        Assert.Contains("push <- 2", lines.SkipWhile(l => l != Login));
    }

    [Fact]
    public void UnknownSession_ExpiresAndMailsOnceInSixHours()
    {
        using var h = new Harness();
        h.StartMail();
        h.StartAll("ptok-old");
        h.Stub.WaitFor(Expired);
        Assert.True(h.Stub.Has("\"cmd\":\"SessionExpired\""));
        h.Mail.WaitFor("To: owner@localhost");

        h.ToAgent("updateSession", new { session = Harness.Session("ptok-older") });
        h.Stub.WaitFor(() => h.Stub.Lines().Count(l => l.Contains("\"cmd\":\"SessionExpired\"")) == 2, "second expiry");
        h.Stub.WaitFor(() => h.Stub.Lines().Count(l => l.Contains(Expired)) == 2, "second status");
        Thread.Sleep(500);
        Assert.Single(h.Mail.Lines(), l => l.Contains("MESSAGE FOLLOWS"));
    }

    [Fact]
    public void UpdateSession_LogsInWithTheNewToken()
    {
        using var h = new Harness();
        h.StartAll("ptok-old");
        h.Stub.WaitFor(Expired);

        h.ToAgent("updateSession", new { session = Harness.Session("ptok-101") });
        h.Agent.WaitFor("Updating Session...");
        h.Stub.WaitFor(Ready);
        Assert.True(h.Stub.Has(Login));
        Assert.True(h.Stub.Has("push: closed"));
    }

    [Fact]
    public void ClosedPushSocket_Reconnects()
    {
        using var h = new Harness();
        h.StartAll();
        h.Stub.WaitFor(Ready);

        h.Post("shopee/close", "{}");
        h.Agent.WaitFor("Trying Reconnect Websocket...");
        h.Stub.WaitFor(() => h.Stub.Lines().Count(l => l == Login) == 2, "second login");
        h.Stub.WaitFor(() => h.Stub.Lines().Count(l => l.Contains(Ready)) == 2, "second ready");
    }
}
