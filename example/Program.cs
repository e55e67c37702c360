// Plays BepInEx's part: hands the plug-in a config file, creates its GameObject so that Awake runs,
// starts a run in the stand-in game with the bindings and trinkets named on the command line, drives
// the frames and passes each line of standard input to the game's console.
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using ObbeVio;
using TrinketAndBindingFramework;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        BaseUnityPlugin.NextConfig = new ConfigFile(Path.Combine(Path.GetTempPath(), "calrotro.awfulbindings.cfg"), true);
        new GameObject("BepInEx_Manager").AddComponent<AwfulBindingsPlugin>();

        new GameObject("GameManager").AddComponent<CL_GameManager>();
        ENT_Player player = new GameObject("Player").AddComponent<ENT_Player>();
        TrinketRegistry.StartRun(player, args);
        Console.WriteLine("Run started with: " + string.Join(", ", args) + "; move speed " + player.GetMoveSpeed() + ", jump " + player.GetJumpPower());

        Engine.Run(1f);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.Trim().Length > 0) CommandConsole.Execute(line.Trim());
            Engine.Run(1f);
        }
        Console.WriteLine("Health " + player.health + ", dead " + player.dead);
        return 0;
    }
}
