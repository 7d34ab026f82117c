using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// One class: the game's state is static, so the mod is loaded once, as the example loads it.
public class AlriRioTests
{
    private static readonly StringWriter log = new StringWriter();

    static AlriRioTests()
    {
        Console.SetOut(TextWriter.Synchronized(log));
        GameManager.IsDedicatedServer = true;
        GamePrefs.Set(EnumGamePrefs.ServerName, "Test server");
        GamePrefs.Set(EnumGamePrefs.ServerMaxPlayerCount, 8);
        GamePrefs.Set(EnumGamePrefs.WebDashboardEnabled, false);
        GamePrefs.Set(EnumGamePrefs.WebDashboardPort, 8080);
        GameManager.Instance.World.GetPlayers().AddRange(new[] { "Alice", "Bob" });
        new AlriRio().InitMod(new Mod());
        new Webserver.Web();
        new Thread(() => { while (true) { ModEvents.GameUpdate.Invoke(); Thread.Sleep(50); } }) { IsBackground = true }.Start();
    }

    private static string Restart(string save = null)
    {
        ModEvents.GameShutdown.Invoke();
        GameIO.SaveGameDir = save ?? Directory.CreateTempSubdirectory().FullName;
        ModEvents.GameStartDone.Invoke();
        return Path.Combine(GameIO.SaveGameDir, "Quavozo");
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

        File.WriteAllText(Path.Combine(folder, "agent.key"), new string('a', 64));
        int started = Regex.Matches(log.ToString(), "Owner code file").Count;
        Restart(GameIO.SaveGameDir);
        Assert.Contains("Identity unavailable: InvalidDataException", log.ToString());
        Assert.Equal(started, Regex.Matches(log.ToString(), "Owner code file").Count);
    }
}
