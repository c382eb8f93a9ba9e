// Plays BepInEx's and the game's part on the stand-ins in stubs/: loads the plugin as BepInEx does
// (unless started with --vanilla), opens the main menu, then runs one command a line from standard
// input. The game's folders are made under the current folder.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using OpenWaters;
using UnityEngine;

string here = Directory.GetCurrentDirectory();
// This must be set before the plugin component is added, because BaseUnityPlugin's constructor
// combines it into the config file's path.
Paths.ConfigPath = Path.Combine(here, "BepInEx", "config");
World.SaveDataPath = Path.Combine(here, "saves");
if (!args.Contains("--vanilla")) new GameObject("BepInEx_Manager").AddComponent<OpenWatersPlugin>();
FejdStartup menu = new GameObject("Menu").AddComponent<FejdStartup>();

string line;
while ((line = Console.ReadLine()) != null)
{
    // Splitting at most once keeps everything after the first space as one argument, so "name My
    // World" sets the name "My World". The second split serves 'height' and 'biome': "height 100
    // -50" gives ["100", "-50"].
    string[] words = line.Trim().Split(' ', 2);
    string argument = words.Length > 1 ? words[1].Trim() : "";
    string[] numbers = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    switch (words[0])
    {
        case "panel": menu.OnNewWorld(); Frames(1); break;
        case "name": menu.m_newWorldName.text = argument; break;
        case "seed": menu.m_newWorldSeed.text = argument; break;
        case "click": GUILayout.Click(argument); Frames(1); break;
        case "frames": Frames(int.Parse(argument)); break;
        case "create": menu.OnNewWorldDone(); break;
        case "start":
            menu.m_world = World.LoadWorld(argument);
            if (menu.m_world == null) Console.WriteLine($"No world named '{argument}'.");
            else menu.OnWorldStart();
            break;
        case "height":
            Console.WriteLine($"height {WorldGenerator.instance.GetHeight(float.Parse(numbers[0]), float.Parse(numbers[1])):0.0}");
            break;
        case "biome":
            Console.WriteLine($"biome {WorldGenerator.instance.GetBiome(float.Parse(numbers[0]), float.Parse(numbers[1]))}");
            break;
        case "host":
            if (ZNet.instance == null) { Console.WriteLine("Start a world first."); break; }
            ZNet.instance.OpenServer(int.Parse(argument));
            bool joined = false;
            // This returns only after a client has connected at least once and every peer has gone
            // again. Before the first join, zero peers does not end the loop.
            while (!joined || ZNet.instance.GetPeerConnections() > 0)
            {
                joined |= ZNet.instance.GetPeerConnections() > 0;
                Tick();
            }
            break;
        case "join":
            int colon = argument.LastIndexOf(':');
            ZNet client = new GameObject("ZNet").AddComponent<ZNet>();
            client.Connect(argument.Substring(0, colon), int.Parse(argument.Substring(colon + 1)));
            // The client gets at most 3000 ticks, which is at least 30 s of sleeping, to leave the
            // Connecting state. After that it is destroyed whatever the outcome.
            for (int i = 0; i < 3000 && ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connecting; i++) Tick();
            UnityEngine.Object.Destroy(client.gameObject);
            break;
        case "": break;
        default: Console.WriteLine($"Unknown command '{words[0]}'."); break;
    }
}

// The sleep gives real sockets time to deliver between frames; Frames runs without it.
static void Tick()
{
    GameObject.RunFrame();
    Thread.Sleep(10);
}

static void Frames(int count)
{
    for (int i = 0; i < count; i++) GameObject.RunFrame();
    // The controls printed come from the last frame run. With a count of 0, the previous frame's
    // controls print again.
    foreach (string control in GUILayout.LastFrame) Console.WriteLine("  " + control);
}
