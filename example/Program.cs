using System;
using System.Globalization;
using System.Linq;
using Example;

// The example: the loader loads the mod into the stand-in game, then one command a line from standard input.
bool multiplayer = !args.Contains("--singleplayer");
int Option(string name, int fallback) { int i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : fallback; }
int join = Option("--join", 0);
var world = new GameWorld(multiplayer, joinPort: join);
// The host serves its room on this machine's loopback port, for a second run to join.
if (multiplayer && join == 0) Photon.Pun.PhotonNetwork.Serve(Option("--port", 27555));
Loader.Load();
world.Wait(0.1f);
Flush();

string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0) continue;
    Console.WriteLine("> " + line);
    if (line == "quit") break;
    try { Commands.Run(world, line); }
    catch (Exception e) { world.Lines.Add("error: " + e.Message); }
    Flush();
}

void Flush()
{
    foreach (var l in world.Lines) Console.WriteLine(l);
    world.Lines.Clear();
}
