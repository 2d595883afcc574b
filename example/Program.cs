/*
 * Runs the mod against a world file: dotnet run --project example -- WORLD [STEP…]. Prints the
 * mod's log lines and, after loading and after each step, the tabs, the filter strip and the list.
 */
using System;
using System.IO;
using System.Linq;
using CraftingTiers.Example;

Host host = new(File.ReadAllLines(args[0]));
host.Load();
Print("load");
foreach (string step in args.Skip(1))
{
    host.Step(step);
    Print(step);
}

void Print(string step)
{
    Console.WriteLine("> " + step);
    foreach (string line in host.Describe()) Console.WriteLine(line);
}
