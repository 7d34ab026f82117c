// Stand-in for the game server's types that the mod calls. The game is a host program and is not
// rebuilt here: this holds only the members src/AlriRio.cs uses and the ones a host (example/, tests/) sets.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

public interface IModApi
{
    void InitMod(Mod mod);
}

public class Mod
{
}

public enum EnumGamePrefs
{
    ServerName,
    ServerMaxPlayerCount,
    WebDashboardEnabled,
    WebDashboardPort
}

public static class GamePrefs
{
    private static readonly Dictionary<EnumGamePrefs, object> values = new Dictionary<EnumGamePrefs, object>();

    public static void Set(EnumGamePrefs key, object value) { values[key] = value; }
    public static bool GetBool(EnumGamePrefs key) { return (bool)values[key]; }
    public static int GetInt(EnumGamePrefs key) { return (int)values[key]; }
    public static string GetString(EnumGamePrefs key) { return (string)values[key]; }
}

public class World
{
    private readonly List<string> players = new List<string>();

    public List<string> GetPlayers() { return players; }
}

public class GameManager
{
    public static bool IsDedicatedServer;
    public static readonly GameManager Instance = new GameManager();
    public World World = new World();
}

public static class GameIO
{
    public static string SaveGameDir;

    public static string GetSaveGameDir() { return SaveGameDir; }
}

public static class Log
{
    public static void Out(string text) { Console.WriteLine(text); }
    public static void Warning(string text) { Console.WriteLine("WRN " + text); }
}

public static class ModEvents
{
    public struct SGameStartDoneData { }
    public struct SGameUpdateData { }
    public struct SGameShutdownData { }

    public delegate void Handler<T>(ref T data);

    public sealed class ModEvent<T> where T : struct
    {
        private readonly List<Handler<T>> handlers = new List<Handler<T>>();

        public void RegisterHandler(Handler<T> handler) { handlers.Add(handler); }

        public void Invoke()
        {
            var data = default(T);
            foreach (var handler in handlers) handler(ref data);
        }
    }

    public static readonly ModEvent<SGameStartDoneData> GameStartDone = new ModEvent<SGameStartDoneData>();
    public static readonly ModEvent<SGameUpdateData> GameUpdate = new ModEvent<SGameUpdateData>();
    public static readonly ModEvent<SGameShutdownData> GameShutdown = new ModEvent<SGameShutdownData>();
}

public class SdtdConsole
{
    public static readonly SdtdConsole Instance = new SdtdConsole();

    public List<string> ExecuteSync(string command, object sender)
    {
        if (command != "lp") return new List<string> { "*** ERROR: unknown command '" + command + "'" };
        var lines = new List<string>(GameManager.Instance.World.GetPlayers());
        lines.Add("Total of " + lines.Count + " in the game");
        return lines;
    }
}

namespace Webserver.Permissions
{
    public class AdminApiTokens
    {
        public static readonly AdminApiTokens Instance = new AdminApiTokens();
        private readonly Dictionary<string, KeyValuePair<string, int>> tokens = new Dictionary<string, KeyValuePair<string, int>>();

        public int GetPermissionLevel(string name, string secret)
        {
            lock (tokens)
            {
                KeyValuePair<string, int> token;
                return name != null && tokens.TryGetValue(name, out token) && token.Key == secret ? token.Value : 1000;
            }
        }

        public void AddToken(string name, string secret, int level)
        {
            lock (tokens) tokens[name] = new KeyValuePair<string, int>(secret, level);
        }
    }
}

namespace Webserver
{
    public static class WebServer
    {
        public static Web webInstance;
    }

    // The game's web API: listens on the configured port when the dashboard is enabled.
    public class Web
    {
        public HttpListener listener;

        public Web()
        {
            if (!GamePrefs.GetBool(EnumGamePrefs.WebDashboardEnabled)) return;
            listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://+:{0}/", GamePrefs.GetInt(EnumGamePrefs.WebDashboardPort)));
            listener.Start();
            WebServer.webInstance = this;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                try
                {
                    var context = listener.GetContext();
                    var request = context.Request;
                    int status = 404;
                    string body = "";
                    if (Permissions.AdminApiTokens.Instance.GetPermissionLevel(request.Headers["X-SDTD-API-TOKENNAME"], request.Headers["X-SDTD-API-SECRET"]) != 0)
                        status = 403;
                    else if (request.Url.AbsolutePath == "/api/getstats")
                    {
                        status = 200;
                        body = "{\"players\":" + GameManager.Instance.World.GetPlayers().Count + "}";
                    }
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                catch (Exception) { }
            }
        }
    }
}
