/*
 * Links a dedicated game server to a remote portal by HTTPS polling. At load, PrivateDashboard
 * rewrites the built-in web server's constructor so that, when the dashboard preference is off,
 * the server still starts but listens only on a free loopback port. AlriRio makes an identity key
 * and owner code, then runs a sync thread that reports player counts and receives one console
 * command at a time. Each command runs on the game update thread, and its output goes back on a
 * later sync. NativeRelay registers an admin API token and runs two threads that fetch allowed
 * local web API paths for the portal, sharing state through the gate lock and volatile flags.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

internal static class PrivateDashboard
{
    /// <summary>
    /// Port taken from the OS probe; it is used only while enabled is true.
    /// </summary>
    private static int localPort;
    private static bool enabled;

    /// <summary>
    /// Acts only on a dedicated server whose dashboard preference is off. Binding to port 0 makes
    /// the OS pick a free loopback port, which is read and then released before the patch is
    /// applied. Any exception leaves enabled false, so the replacement readers pass the original
    /// preference values through.
    /// </summary>
    public static void Prepare()
    {
        if (!GameManager.IsDedicatedServer || GamePrefs.GetBool(EnumGamePrefs.WebDashboardEnabled))
            return;
        try
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            try
            {
                probe.Start();
                localPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            }
            finally
            {
                probe.Stop();
            }
            if (localPort < 1 || localPort > 65533)
                throw new InvalidOperationException("Unavailable port");

            new Harmony("quavozo.private.web.b10")
                .Patch(typeof(Webserver.Web).GetConstructor(Type.EmptyTypes), transpiler: new HarmonyMethod(typeof(PrivateDashboard), "Transpile"));
            // Set only after Patch returns, so a rejected transpile never makes the readers report
            // the private port.
            enabled = true;
        }
        catch (Exception ex)
        {
            Log.Warning("[QUAVOZO] Private game API unavailable: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Walks the constructor's IL and sends every GamePrefs.GetBool call to ReadEnabled and every
    /// GetInt call to ReadPort. The load of the wildcard URL template becomes a call to
    /// BindTemplate; both push one string, so the stack stays balanced. Exactly one of each site
    /// must be found, otherwise it throws and Prepare logs the failure instead of patching a
    /// constructor with a different layout.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpile(System.Collections.Generic.IEnumerable<CodeInstruction> source)
    {
        var code = new System.Collections.Generic.List<CodeInstruction>(source);
        int getBool = 0, getInt = 0, bindPlus = 0;
        foreach (var instruction in code)
        {
            var method = instruction.operand as System.Reflection.MethodInfo;
            if (method != null && method.DeclaringType == typeof(GamePrefs) && method.Name == "GetBool")
            {
                // The replacement takes the same EnumGamePrefs argument and returns the same type,
                // so the key already on the stack is used as it is.
                instruction.operand = AccessTools.Method(typeof(PrivateDashboard), "ReadEnabled");
                getBool++;
            }
            else if (method != null && method.DeclaringType == typeof(GamePrefs) && method.Name == "GetInt")
            {
                instruction.operand = AccessTools.Method(typeof(PrivateDashboard), "ReadPort");
                getInt++;
            }
            else if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldstr && (string)instruction.operand == "http://+:{0}/")
            {
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(PrivateDashboard), "BindTemplate");
                bindPlus++;
            }
        }
        if (getBool != 1 || getInt != 1 || bindPlus != 1)
            throw new NotSupportedException("Unexpected web listener layout");
        return code;
    }

    private static bool ReadEnabled(EnumGamePrefs key)
    {
        // Parsed as (enabled && key matches) || GetBool(key), so when enabled the dashboard reads
        // as on and every other key falls through to the real preference.
        return enabled && key == EnumGamePrefs.WebDashboardEnabled || GamePrefs.GetBool(key);
    }

    private static int ReadPort(EnumGamePrefs key)
    {
        return enabled && key == EnumGamePrefs.WebDashboardPort ? localPort : GamePrefs.GetInt(key);
    }

    private static string BindTemplate()
    {
        // A loopback-only prefix keeps the listener off external interfaces; the {0} is still
        // filled with the port the constructor reads through ReadPort.
        return enabled ? "http://127.0.0.1:{0}/" : "http://+:{0}/";
    }

    /// <summary>
    /// NativeRelay calls this to learn the actual port, whether it is the private one or the
    /// configured one.
    /// </summary>
    public static int Port() { return enabled ? localPort : GamePrefs.GetInt(EnumGamePrefs.WebDashboardPort); }
}

/// <summary>
/// Fetches local web API resources for the portal, using an admin token derived from the identity
/// secret.
/// </summary>
internal sealed class NativeRelay
{
    /// <summary>
    /// Caps each local response body at 3 MiB.
    /// </summary>
    private const int MaxBinary = 3 * 1024 * 1024;
    /// <summary>
    /// Allows one of the listed /api endpoints with an optional query that contains no '#', CR, LF
    /// or backslash, or else a map tile like "/map/3/-12/40.png". "/api/getstats#x" and
    /// "/map/3/1/2.jpg" are rejected.
    /// </summary>
    private static readonly Regex GamePath =
        new Regex(@"^/api/(executeconsolecommand|getallowedcommands|getanimalslocation|gethostilelocation|getlandclaims|getlog|getplayerinventories|getplayerinventory|getplayerlist|getplayerslocation|getplayersonline|getserverinfo|getstats|getwebuiupdates)(\?[^#\r\n\\]*)?$|^/map/[0-9]{1,3}/-?[0-9]{1,9}/-?[0-9]{1,9}\.png$");
    /// <summary>
    /// Written by the relay threads after each probe and read by AlriRio's sync thread for its
    /// nativeReady field.
    /// </summary>
    public volatile bool Ready;
    private volatile bool running;
    private string agent, token, username;
    private int port;

    /// <summary>
    /// Called every 3 s from Update, and returns early until the web server is listening or once
    /// running is set. The token is the lowercase hex of an HMAC-SHA256 over a fixed label, keyed
    /// with the secret, so it is 64 characters and the same across restarts. The username adds its
    /// first 12 characters.
    /// </summary>
    public void StartWhenAvailable(string secret)
    {
        if (running) return;
        var server = Webserver.WebServer.webInstance;
        if (server == null || server.listener == null || !server.listener.IsListening) return;
        try
        {
            port = PrivateDashboard.Port();
            if (port < 1 || port > 65535)
                throw new InvalidOperationException("Invalid local API port");
            agent = secret;
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(agent)))
                token = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes("kx-private-game-api-v1"))).Replace("-", "").ToLowerInvariant();
            username = "kx-link-" + token.Substring(0, 12);
            var permissions = Webserver.Permissions.AdminApiTokens.Instance;
            // Adds the token only when it is not already registered at level 0, so repeated starts
            // do not add it again.
            if (permissions.GetPermissionLevel(username, token) != 0)
                permissions.AddToken(username, token, 0);
            running = true;
            // Two threads let two portal jobs be in flight at once.
            for (int i = 0; i < 2; i++)
            {
                var thread = new Thread(RelayLoop);
                thread.IsBackground = true;
                thread.Name = "Quavozo native API";
                thread.Start();
            }
        }
        catch (Exception ex)
        {
            Log.Warning("[QUAVOZO] Native API not connected: " + ex.Message);
        }
    }

    public void Stop()
    {
        running = false;
        Ready = false;
    }

    /// <summary>
    /// Reads in 8 KiB chunks and throws before buffering a chunk that would pass MaxBinary. Exactly
    /// 3 MiB is accepted, and one more byte throws.
    /// </summary>
    private static byte[] LimitedRead(Stream stream)
    {
        using (var buffer = new MemoryStream())
        {
            var chunk = new byte[8192];
            int n;
            while ((n = stream.Read(chunk, 0, chunk.Length)) > 0)
            {
                if (buffer.Length + n > MaxBinary)
                    throw new InvalidDataException("Response too large");
                buffer.Write(chunk, 0, n);
            }
            return buffer.ToArray();
        }
    }

    /// <summary>
    /// Validates the path, then sends a GET to the loopback API with the token headers. An HTTP
    /// error status still comes back as a result, because the response is taken from the
    /// WebException; only failures with no response are rethrown. The content type loses its
    /// parameters: "application/json; charset=utf-8" becomes "application/json".
    /// </summary>
    private JObject GameRequest(string id, string path)
    {
        // The length cap is checked before the regex runs, so oversized input never reaches it.
        if (path == null || path.Length > 16384 || !GamePath.IsMatch(path))
            throw new InvalidDataException("Invalid game API resource");
        var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + path);
        // No proxy, so loopback calls go direct. No redirects, so a request cannot leave the
        // whitelisted path.
        request.Proxy = null;
        request.AllowAutoRedirect = false;
        request.Timeout = 8000;
        request.ReadWriteTimeout = 8000;
        request.Headers["X-SDTD-API-TOKENNAME"] = username;
        request.Headers["X-SDTD-API-SECRET"] = token;
        HttpWebResponse response;
        try { response = (HttpWebResponse)request.GetResponse(); }
        catch (WebException ex) { response = ex.Response as HttpWebResponse; if (response == null) throw; }
        using (response)
        using (var stream = response.GetResponseStream())
        {
            var data = LimitedRead(stream);
            return new JObject {
                { "id", id }, { "status", (int)response.StatusCode },
                { "data", Convert.ToBase64String(data) },
                { "type", (response.ContentType ?? "").Split(';')[0] }
            };
        }
    }

    /// <summary>
    /// Ready only when getstats returns 200 and a JSON object with a "players" key; any exception
    /// counts as not ready.
    /// </summary>
    private bool Probe()
    {
        try
        {
            var result = GameRequest("", "/api/getstats");
            if ((int)result["status"] != 200) return false;
            var stats = JToken.Parse(Encoding.UTF8.GetString(Convert.FromBase64String((string)result["data"])));
            return stats.Type == JTokenType.Object && stats["players"] != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// POSTs the reply to the previous job, or {} when there is none, and returns the portal's
    /// JSON, which may hold the next job. Raising ConnectionLimit to at least 8 keeps concurrent
    /// relay calls to the portal host from queuing behind the per-host limit.
    /// </summary>
    private JObject Exchange(JObject result)
    {
        var request = (HttpWebRequest)WebRequest.Create(AlriRio.Portal + "/agent/relay");
        request.ServicePoint.ConnectionLimit = Math.Max(8, request.ServicePoint.ConnectionLimit);
        request.Method = "POST";
        request.ContentType = "application/json";
        request.AllowAutoRedirect = false;
        request.Timeout = 24000;
        request.ReadWriteTimeout = 24000;
        request.Headers["Authorization"] = "Bearer " + agent;
        var body = new JObject();
        if (result != null) body["reply"] = result;
        var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
        request.ContentLength = bytes.Length;
        using (var stream = request.GetRequestStream())
            stream.Write(bytes, 0, bytes.Length);
        WebResponse response;
        try { response = request.GetResponse(); }
        catch (WebException ex) { if (ex.Response != null) ex.Response.Close(); throw; }
        using (response)
        using (var reader = new StreamReader(response.GetResponseStream()))
            return JObject.Parse(reader.ReadToEnd());
    }

    /// <summary>
    /// Probes every 60 s while ready and every 6 s while not, and sleeps 3 s between checks while
    /// not ready. Each exchange carries the reply to the job before it. A job whose local request
    /// throws is answered with status 502 and empty data.
    /// </summary>
    private void RelayLoop()
    {
        JObject result = null;
        DateTime nextProbe = DateTime.MinValue;
        while (running)
        {
            try
            {
                if (DateTime.UtcNow >= nextProbe)
                {
                    Ready = Probe();
                    nextProbe = DateTime.UtcNow.AddSeconds(Ready ? 60 : 6);
                }
                if (!Ready)
                {
                    Thread.Sleep(3000);
                    continue;
                }
                var response = Exchange(result);
                // Cleared only after Exchange succeeds. A failed exchange keeps the reply, which
                // is sent again on the next pass.
                result = null;
                var job = response["job"] as JObject;
                if (job != null)
                {
                    string id = (string)job["id"];
                    try { result = GameRequest(id, (string)job["path"]); }
                    catch
                    {
                        result = new JObject { { "id", id }, { "status", 502 }, { "data", "" }, { "type", "text/plain" } };
                    }
                }
            }
            catch { Thread.Sleep(3000); }
        }
    }
}

public sealed class AlriRio : IModApi
{
    /// <summary>
    /// The QUAVOZO_PORTAL environment variable overrides the default portal address.
    /// </summary>
    internal static readonly string Portal = Environment.GetEnvironmentVariable("QUAVOZO_PORTAL") ?? "https://quavozo.app";
    private readonly NativeRelay native = new NativeRelay();
    private readonly object gate = new object();
    private Thread worker;
    private volatile bool running;
    /// <summary>
    /// True from the moment a command arrives until the portal has accepted its result.
    /// </summary>
    private bool awaitingResult;
    private string secret;
    private string serverName;
    /// <summary>
    /// Loop writes pending and Update takes it; Update writes completed and Loop sends it. All
    /// access is under gate.
    /// </summary>
    private string pendingId, pendingCommand, completedId, completedText;
    private int players, capacity;
    private DateTime nextSample;

    /// <summary>
    /// The patch is applied here, so any web server built afterwards uses the rewritten
    /// constructor.
    /// </summary>
    public void InitMod(Mod mod)
    {
        PrivateDashboard.Prepare();
        ModEvents.GameStartDone.RegisterHandler(Start);
        ModEvents.GameUpdate.RegisterHandler(Update);
        ModEvents.GameShutdown.RegisterHandler(Stop);
    }

    private static string Hex(byte[] data)
    {
        return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Writes to a uniquely named temp file and then moves it. File.Move throws if the target
    /// exists, so an existing file is never overwritten, and the finally block removes the temp
    /// file in every case.
    /// </summary>
    private static void AtomicNew(string path, string text)
    {
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, text); File.Move(temp, path); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Creates or reads agent.key, which holds 32 random bytes as 64 lowercase hex characters, and
    /// rejects any other content. It then derives the owner code and requires any stored
    /// owner-code.txt to match it; a mismatch or bad key stops the link from starting.
    /// </summary>
    private void Start(ref ModEvents.SGameStartDoneData ev)
    {
        if (running || !GameManager.IsDedicatedServer) return;
        try
        {
            string directory = Path.Combine(GameIO.GetSaveGameDir(), "Quavozo");
            Directory.CreateDirectory(directory);
            string identity = Path.Combine(directory, "agent.key");
            if (!File.Exists(identity))
            {
                var data = new byte[32];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(data);
                AtomicNew(identity, Hex(data));
            }
            secret = File.ReadAllText(identity).Trim();
            if (!Regex.IsMatch(secret, "^[a-f0-9]{64}$"))
                throw new InvalidDataException("Invalid identity");
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                string digest = Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes("quavozo-owner-v1"))).Substring(0, 32).ToUpperInvariant();
                // Takes 32 uppercase hex characters in groups of four, at i = 0, 4, … 28, giving
                // "KX" plus eight "-XXXX" groups, 42 characters in all.
                string code = "KX"; for (int i = 0; i < digest.Length; i += 4) code += "-" + digest.Substring(i, 4);
                string codeFile = Path.Combine(directory, "owner-code.txt");
                if (!File.Exists(codeFile)) AtomicNew(codeFile, code + Environment.NewLine);
                else if (File.ReadAllText(codeFile).Trim() != code)
                    throw new InvalidDataException("Owner code does not match identity");
            }
            serverName = GamePrefs.GetString(EnumGamePrefs.ServerName);
            // Server name and capacity are read once, here.
            capacity = GamePrefs.GetInt(EnumGamePrefs.ServerMaxPlayerCount);
            running = true;
            worker = new Thread(Loop) { IsBackground = true, Name = "Quavozo server link" };
            worker.Start();
            Log.Out("[QUAVOZO] Portal " + Portal + " | Owner code file: " + Path.Combine(directory, "owner-code.txt"));
        }
        catch (Exception ex) { Log.Warning("[QUAVOZO] Identity unavailable: " + ex.GetType().Name); }
    }

    private void Stop(ref ModEvents.SGameShutdownData ev)
    {
        running = false;
        native.Stop();
    }

    /// <summary>
    /// Runs on the game thread. Every 3 s it retries starting the relay and samples the player
    /// count. It takes the pending command under the lock and clears pendingId so the command runs
    /// once. The command then runs outside the lock. Output lines are joined with newlines and cut
    /// to 6000 characters, and an exception becomes "Command failed: " plus its type name.
    /// </summary>
    private void Update(ref ModEvents.SGameUpdateData ev)
    {
        if (!running) return;
        if (DateTime.UtcNow >= nextSample)
        {
            nextSample = DateTime.UtcNow.AddSeconds(3);
            native.StartWhenAvailable(secret);
            var world = GameManager.Instance.World;
            if (world != null) Interlocked.Exchange(ref players, world.GetPlayers().Count);
        }
        string id, command;
        lock (gate)
        {
            id = pendingId; command = pendingCommand; pendingId = null;
        }
        if (id == null) return;
        string result;
        try { result = string.Join("\n", SdtdConsole.Instance.ExecuteSync(command, null).ToArray()); }
        catch (Exception ex) { result = "Command failed: " + ex.GetType().Name; }
        lock (gate)
        {
            completedId = id; completedText = result.Length > 6000 ? result.Substring(0, 6000) : result;
        }
    }

    /// <summary>
    /// Skips syncing while a command's output is still due, checking every 300 ms. Otherwise it
    /// posts status and any finished result, then stores a new job if the reply has one. A failure
    /// is logged once until the link recovers. Syncs are 4 s apart, or 12 s after a failure.
    /// </summary>
    private void Loop()
    {
        bool reportedFailure = false;
        while (running)
        {
            bool waiting;
            lock (gate) { waiting = awaitingResult && completedId == null; }
            if (waiting) { Thread.Sleep(300); continue; }
            try
            {
                var body = new JObject { { "reported", serverName }, { "players", Interlocked.CompareExchange(ref players, 0, 0) }, { "capacity", capacity }, { "nativeReady", native.Ready } };
                string done;
                lock (gate)
                {
                    // A result is attached only when no new command is pending.
                    done = pendingId == null ? completedId : null;
                    if (done != null) body["done"] = new JObject { { "id", done }, { "result", completedText } };
                }
                var request = (HttpWebRequest)WebRequest.Create(Portal + "/agent/sync");
                request.Method = "POST"; request.ContentType = "application/json";
                request.Timeout = 10000; request.ReadWriteTimeout = 10000; request.AllowAutoRedirect = false;
                request.Headers["Authorization"] = "Bearer " + secret;
                var bytes = Encoding.UTF8.GetBytes(body.ToString());
                request.ContentLength = bytes.Length;
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                JObject response;
                WebResponse output;
                try { output = request.GetResponse(); }
                catch (WebException ex) { if (ex.Response != null) ex.Response.Close(); throw; }
                using (output)
                using (var reader = new StreamReader(output.GetResponseStream()))
                    response = JObject.Parse(reader.ReadToEnd());
                lock (gate)
                {
                    // Clears the result only if it is still the one that was sent, so output
                    // written during the request is kept for the next sync.
                    if (done != null && completedId == done) { completedId = null; completedText = null; awaitingResult = false; }
                    var job = response["job"] as JObject;
                    if (job != null) { pendingId = (string)job["id"]; pendingCommand = (string)job["command"]; awaitingResult = true; }
                }
                if (reportedFailure) Log.Out("[QUAVOZO] Portal connection restored.");
                reportedFailure = false;
            }
            catch (Exception ex)
            {
                if (!reportedFailure) Log.Warning("[QUAVOZO] Portal unavailable: " + ex.GetType().Name);
                reportedFailure = true;
            }
            Thread.Sleep(reportedFailure ? 12000 : 4000);
        }
    }
}
