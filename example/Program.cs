using System;
using BepInEx;
using ForgeOfIdols.Example;

// Starts as BepInEx and the game would, with the settings in BepInEx's default folder, then plays
// typed commands until the input ends.
using Host host = new(Paths.ConfigPath);
host.Print();
for (string line = Console.ReadLine(); line != null; line = Console.ReadLine()) host.Run(line);
