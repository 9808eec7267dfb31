// The start: plays the loader's and the game's part around the plug-in, and no more.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

// The loader's part: log sources go to the console, configs to a folder beside the program,
// and the plug-in comes in from its built DLL as the chainloader brings it in.
Logger.Listeners.Add(new ConsoleLogListener());
Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "config");
Directory.CreateDirectory(Paths.ConfigPath);
Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "TrinketAndBindingFramework.dll"));

// The game's part: its console comes up after the first frames, and a frame or two later the
// plug-in has added its commands.
for (int i = 0; i < 3; i++)
    HostLoop.Frame();
CommandConsole.LineLogged += Console.WriteLine;
var console = new GameObject("CommandConsole").AddComponent<CommandConsole>();
HostLoop.Frame();
HostLoop.Frame();

// Each typed line is a console command, followed by a frame; end of input ends the game.
string line;
while ((line = Console.ReadLine()) != null)
{
    console.ExecuteCommand(line);
    HostLoop.Frame();
}
