// The game server's part: makes a dedicated server, loads the mod as the game does and raises its events.
// Usage: dotnet run --project example -- SAVE_FOLDER [PLAYER...]
using System;
using System.Linq;
using System.Threading;

GameManager.IsDedicatedServer = true;
GamePrefs.Set(EnumGamePrefs.ServerName, "Example server");
GamePrefs.Set(EnumGamePrefs.ServerMaxPlayerCount, 8);
GamePrefs.Set(EnumGamePrefs.WebDashboardEnabled, false);
GamePrefs.Set(EnumGamePrefs.WebDashboardPort, 8080);
GameIO.SaveGameDir = args[0];
GameManager.Instance.World.GetPlayers().AddRange(args.Skip(1));

new AlriRio().InitMod(new Mod());
new Webserver.Web();
ModEvents.GameStartDone.Invoke();

var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
while (!stop.Wait(50)) ModEvents.GameUpdate.Invoke();
ModEvents.GameShutdown.Invoke();
