using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// One class: the game's state is static, so the mod is loaded once, as the example loads it.
public class AlriRioTests
{
    private static readonly StringWriter log = new StringWriter();
    private static readonly Portal portal;

    static AlriRioTests()
    {
        // Binding port 0 lets the system pick a free port; it is released at once so the portal
        // can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        portal = new Portal("http://127.0.0.1:" + port + "/");
        Environment.SetEnvironmentVariable("QUAVOZO_PORTAL", "http://127.0.0.1:" + port);
        // Synchronized, as the portal's answer threads and the update thread write from different
        // threads.
        Console.SetOut(TextWriter.Synchronized(log));
        GameManager.IsDedicatedServer = true;
        GamePrefs.Set(EnumGamePrefs.ServerName, "Test server");
        GamePrefs.Set(EnumGamePrefs.ServerMaxPlayerCount, 8);
        GamePrefs.Set(EnumGamePrefs.WebDashboardEnabled, false);
        GamePrefs.Set(EnumGamePrefs.WebDashboardPort, 8080);
        GameManager.Instance.World.GetPlayers().AddRange(new[] { "Alice", "Bob" });
        new AlriRio().InitMod(new Mod());
        new Webserver.Web();
        // Does the work of the example's update loop; it is a background thread so it does not
        // keep the test run alive.
        new Thread(() => { while (true) { ModEvents.GameUpdate.Invoke(); Thread.Sleep(50); } }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// A given save folder keeps the mod's files across the restart; without one a new empty folder
    /// is used.
    /// </summary>
    private static string Restart(string save = null)
    {
        ModEvents.GameShutdown.Invoke();
        GameIO.SaveGameDir = save ?? Directory.CreateTempSubdirectory().FullName;
        ModEvents.GameStartDone.Invoke();
        return Path.Combine(GameIO.SaveGameDir, "Quavozo");
    }

    private static bool IsSync(JsonObject body) { return (string)body["path"] == "/agent/sync"; }

    /// <summary>
    /// Bodies that do not match are taken and dropped, so a later Await never sees them.
    /// </summary>
    private static JsonObject Await(Func<JsonObject, bool> match)
    {
        for (var until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until;)
            if (portal.Received.TryTake(out var body, 1000) && match(body)) return body;
        throw new TimeoutException("The portal received nothing that matches");
    }

    [Fact]
    public void LoadOpensTheGameApiPrivatelyOnAnotherPort()
    {
        var listener = Webserver.WebServer.webInstance.listener;
        Assert.True(listener.IsListening);
        var prefix = Assert.Single(listener.Prefixes);
        var match = Regex.Match(prefix, @"^http://127\.0\.0\.1:(\d+)/$");
        Assert.True(match.Success, prefix);
        Assert.NotEqual("8080", match.Groups[1].Value);
    }

    [Fact]
    public void IdentityIsMadeKeptAndCheckedAgainstTheOwnerCode()
    {
        string folder = Restart();
        Assert.Matches("^[a-f0-9]{64}$", File.ReadAllText(Path.Combine(folder, "agent.key")));
        string code = File.ReadAllText(Path.Combine(folder, "owner-code.txt")).Trim();
        Assert.Matches("^KX(-[0-9A-F]{4}){8}$", code);

        Restart(GameIO.SaveGameDir);
        Assert.Equal(code, File.ReadAllText(Path.Combine(folder, "owner-code.txt")).Trim());

        // Still 64 hex digits, yet the restart must fail with InvalidDataException and log no new
        // "Owner code file" line; the count is taken first so only that restart counts.
        File.WriteAllText(Path.Combine(folder, "agent.key"), new string('a', 64));
        int started = Regex.Matches(log.ToString(), "Owner code file").Count;
        Restart(GameIO.SaveGameDir);
        Assert.Contains("Identity unavailable: InvalidDataException", log.ToString());
        Assert.Equal(started, Regex.Matches(log.ToString(), "Owner code file").Count);
    }

    [Fact]
    public void SyncCarriesTheStatusAndReturnsConsoleResults()
    {
        Restart();
        Await(body => IsSync(body) && (string)body["reported"] == "Test server" && (int)body["players"] == 2 && (int)body["capacity"] == 8);
        portal.Queue("lp");
        string result = (string)Await(body => IsSync(body) && body["done"] != null)["done"]["result"];
        Assert.Equal("Alice\nBob\nTotal of 2 in the game", result);
    }

    [Fact]
    public void RelayAnswersAllowedPathsFromTheGameApiAndRefusesOthers()
    {
        Restart();
        Await(body => IsSync(body) && (bool)body["nativeReady"]);
        portal.Queue("/api/getstats");
        var reply = Await(body => body["reply"] != null)["reply"];
        Assert.Equal(200, (int)reply["status"]);
        Assert.Equal(2, (int)JsonNode.Parse(Convert.FromBase64String((string)reply["data"]))["players"]);
        // A path that climbs out of /api/getstats must come back as 502.
        portal.Queue("/api/getstats/../../x");
        Assert.Equal(502, (int)Await(body => body["reply"] != null)["reply"]["status"]);

        // A portal that answers the sync and the relay with an error status for two sync rounds: each such answer
        // must be closed, or its connection stays held.
        string address = Environment.GetEnvironmentVariable("QUAVOZO_PORTAL");
        var refusing = new HttpListener();
        // HttpListener gives a request to the longest matching prefix, so /agent/ requests come
        // here instead of to the portal until this is closed.
        refusing.Prefixes.Add(address + "/agent/");
        refusing.Start();
        new Thread(() =>
        {
            try { while (true) { var context = refusing.GetContext(); context.Response.StatusCode = 401; context.Response.OutputStream.Write("{}"u8); context.Response.Close(); } }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
        portal.Queue("/api/getstats");
        portal.Queue("/api/getstats");
        Thread.Sleep(17000);
        int held = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
            .Count(c => c.RemoteEndPoint.Port == new Uri(address).Port && c.State == TcpState.Established);
        refusing.Close();
        Assert.InRange(held, 0, 4);
        Assert.Equal(200, (int)Await(body => body["reply"] != null)["reply"]["status"]);
        Assert.Equal(200, (int)Await(body => body["reply"] != null)["reply"]["status"]);
    }

    [Fact]
    public void ShutdownStopsTheSync()
    {
        Restart();
        Await(IsSync);
        // Syncs already sent get one second to arrive and are drained; none may follow in the next
        // five seconds.
        ModEvents.GameShutdown.Invoke();
        Thread.Sleep(1000);
        while (portal.Received.TryTake(out _)) { }
        Thread.Sleep(5000);
        Assert.DoesNotContain(portal.Received, IsSync);
    }
}
