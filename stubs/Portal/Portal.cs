// Stand-in for the Quavozo portal, a server that commands other machines: it is not rebuilt here.
// dotnet run --project stubs/Portal -- [PREFIX] serves /agent/sync and /agent/relay on PREFIX
// (default http://127.0.0.1:8086/). Each line of standard input is queued: a line that starts with "/"
// as a game API path for the relay, any other as a console command. Each request body received is
// printed as one line of JSON with the request's path added.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

public sealed class Portal
{
    private readonly HttpListener listener = new HttpListener();
    private readonly BlockingCollection<JsonObject> commands = new BlockingCollection<JsonObject>();
    private readonly BlockingCollection<JsonObject> paths = new BlockingCollection<JsonObject>();
    private int lastId;
    public readonly BlockingCollection<JsonObject> Received = new BlockingCollection<JsonObject>();

    public Portal(string prefix)
    {
        listener.Prefixes.Add(prefix);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var context = listener.GetContext();
                new Thread(() => Answer(context)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    public void Queue(string line)
    {
        string id = Interlocked.Increment(ref lastId).ToString();
        if (line.StartsWith("/")) paths.Add(new JsonObject { ["id"] = id, ["path"] = line });
        else commands.Add(new JsonObject { ["id"] = id, ["command"] = line });
    }

    private void Answer(HttpListenerContext context)
    {
        try
        {
            string path = context.Request.Url.AbsolutePath;
            var body = JsonNode.Parse(new StreamReader(context.Request.InputStream).ReadToEnd()).AsObject();
            body["path"] = path;
            Console.WriteLine(body.ToJsonString());
            Received.Add(body);
            JsonObject job = null;
            if (path == "/agent/sync") commands.TryTake(out job);
            else if (path == "/agent/relay") paths.TryTake(out job, 20000);
            else context.Response.StatusCode = 404;
            var bytes = Encoding.UTF8.GetBytes(job == null ? "{}" : new JsonObject { ["job"] = job }.ToJsonString());
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
        catch (Exception)
        {
            context.Response.Abort(); // the client went away, or sent no JSON
        }
    }

    public static void Main(string[] args)
    {
        var portal = new Portal(args.Length > 0 ? args[0] : "http://127.0.0.1:8086/");
        for (string line; (line = Console.ReadLine()) != null;)
            if (line.Trim().Length > 0) portal.Queue(line.Trim());
        Thread.Sleep(Timeout.Infinite);
    }
}
