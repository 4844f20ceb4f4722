/// <summary>Build and start: arguments, init, manager messages and the manager link.</summary>
public class StartTests
{
    [Fact]
    public void BadArguments_AreReportedAndTheAgentEnds()
    {
        // With one argument after the DLL, the agent reports the missing argument and must exit
        // within 20 seconds.
        using var none = new Proc("dotnet", new() { Harness.AgentDll, "{}" }, new());
        Assert.True(none.Process.WaitForExit(20000));
        Assert.True(none.Has("Agent SellerShopee don't have argument"));

        // A first argument that is not JSON ends the agent in its init error path.
        using var bad = new Proc("dotnet", new() { Harness.AgentDll, "not json", "{}", "1" }, new());
        Assert.True(bad.Process.WaitForExit(20000));
        Assert.True(bad.Has("Agent SellerShopee error init "));
    }

    [Fact]
    public void Init_IsAppliedAndAnUnknownKeyIsReported()
    {
        using var h = new Harness();
        // The unknown key goes first so that later keys, such as Cfg, show it does not stop the
        // rest of init.
        h.Init.Insert(0, "NoSuchField", 1);
        h.StartStub("ptok-101");
        h.StartAgent();

        h.Agent.WaitFor("Getting info done. Starting...");
        Assert.True(h.Stub.Has("manager: agent 101 connected"));
        Assert.True(h.Stub.Has("manager <- {\"accountId\":101,\"cmd\":\"init\""));
        Assert.True(h.Agent.Has("Field 'NoSuchField' not found"));
        // Cfg came after the unknown key: ApiSession is made from Cfg.BaseUrl, and Start runs.
        h.Stub.WaitFor("push <- 420[\"login\"");
    }

    [Fact]
    public void ManagerMessages_ForAnotherAccountAreIgnored_ErrorRepliesAreLogged()
    {
        using var h = new Harness();
        h.StartAll();
        // Account 202 is not this agent's account, so this error must never be logged.
        h.ToAgent("rabbitMQBasicPublish", new { isError = true, errorMsg = "not mine" }, 202);
        h.ToAgent("rabbitMQBasicPublish", new { isError = true, errorMsg = "queue down" });
        h.ToAgent("SessionExpired", new { isError = true, errorMsg = "no listener" });

        // Waiting on the last message relies on the earlier ones being handled before it.
        h.Agent.WaitFor("SessionExpired Error no listener");
        Assert.True(h.Agent.Has("rabbitMQBasicPublish Error queue down"));
        Assert.False(h.Agent.Has("not mine"));
    }

    [Fact]
    public void ClosingTheManagerSocket_EndsTheAgent()
    {
        using var h = new Harness();
        h.StartAll();
        // Disposing the stub closes the manager socket, which should end the agent.
        h.Stub.Dispose();
        Assert.True(h.Agent.Process.WaitForExit(20000));
        // Calling WaitForExit with no timeout also waits for redirected output to finish, so the
        // check below sees the last log lines.
        h.Agent.Process.WaitForExit();
        Assert.True(h.Agent.Has("Agent Disconnection happened, type: "));
    }
}
