// The host's part: picks a root folder, starts the loader stand-in with the plug-in and the
// companion stand-ins named on the command line, runs the engine's frames, then quits the engine.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;

int frames = 300;
string root = Path.Combine(Environment.CurrentDirectory, "example-root");
var plugins = new List<Type> { typeof(ValheimPerformanceFixes.PerformanceFixesPlugin) };
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--frames") frames = int.Parse(args[++i]);
    else if (args[i] == "--root") root = args[++i];
    else if (args[i] == "--with")
        foreach (string name in args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries))
            plugins.Insert(0, Companion(name));
    else { Console.Error.WriteLine("usage: [--root DIR] [--frames N] [--with DropNSpawn,Riverheim,FiresGhettoNetworkMod,VPO,BalrondMonsterMayhem,InventorySlots,BalrondAbsoluteOverhaul,BalrondItemRarity,ZenHoverItem,BalrondDualMastery]"); return 2; }
}

Chainloader.Start(root, plugins.ToArray());
// the loader's console listener prints the log as it is written
UnityEngine.Engine.Run(frames);
UnityEngine.Application.Quit();
return 0;

static Type Companion(string name) => name switch
{
    "DropNSpawn" => typeof(DropNSpawn.DropNSpawnPlugin),
    "Riverheim" => typeof(Riverheim.RiverheimPlugin),
    "BalrondMonsterMayhem" => typeof(BalrondMonsterMayhem.MonsterMayhemPlugin),
    "InventorySlots" => typeof(InventorySlots.InventorySlotsPlugin),
    "BalrondAbsoluteOverhaul" => typeof(Balrond.AbsoluteOverhaulPlugin),
    "BalrondItemRarity" => typeof(BalrondItemRarity.ItemRarityPlugin),
    "ZenHoverItem" => typeof(ZenHoverItem.HoverItemPlugin),
    "BalrondDualMastery" => typeof(Balrond.DualMastery.DualMasteryPlugin),
    "FiresGhettoNetworkMod" => typeof(FiresGhettoNetworkMod.FiresGhettoNetworkMod),
    "VPO" => typeof(ValheimEngineOptimizer.VpoPlugin),
    _ => throw new ArgumentException("unknown companion plug-in: " + name),
};
