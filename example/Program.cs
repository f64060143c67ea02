// The host's part: plays BepInEx (a GameObject with the plug-in added) and Unity (the frame
// loop), starts the game stand-in, then runs one command a line from standard input.
using System;
using System.Globalization;
using System.Linq;
using BetterBeginnings;
using UnityEngine;

Player player = Game.StartWorld();
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
FrameLoop.RunFor(0.5f);
MonsterAI monster = UnityEngine.Object.FindFirstObjectByType<MonsterAI>();

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    Console.WriteLine("> " + line.Trim());
    if (!Commands.Run(words, monster))
        Console.WriteLine("usage: give NAME [COUNT] | use X Y | click X Y | drag X Y TX TY | attack | block | parry | hit N | target | run S | jump | dodge | holster | wait S | die | takeall | language NAME | peer | status | hud | grid");
}
