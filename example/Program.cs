using System;
using System.IO;
using ForgeOfIdols.Example;

// Starts as BepInEx and the game would, then plays typed commands until the input ends.
using Host host = new(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"));
host.Print();
for (string line = Console.ReadLine(); line != null; line = Console.ReadLine()) host.Run(line);
