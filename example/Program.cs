using System;
using System.Globalization;
using System.Linq;
using Example;

// The example: the loader loads the mod into the stand-in game, then one command a line from standard input.
bool multiplayer = !args.Contains("--singleplayer");
var world = new GameWorld(multiplayer);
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
