// Starts the mod once, as the game does, and reads back what reached the discord-rpc stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using RimDiscord;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Harness
{
    /// <summary>
    /// Binds libc's setenv, which changes the process environment that native code reads, not only
    /// .NET's view of it.
    /// </summary>
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    public static readonly string RepoRoot = AppContext.BaseDirectory;
    public static readonly string RpcLog = Path.Combine(Path.GetTempPath(), "rimdiscord-tests-rpc.log");
    public static readonly StringWriter Out = new StringWriter();
    public static readonly ModContentPack Content;
    public static readonly RimDiscordMod Mod;
    public static readonly string InitLines;

    /// <summary>
    /// Runs once before any test uses Harness. The order is needed: the log is set and emptied, old
    /// settings are removed and the console is captured before the mod is built, so its start-up
    /// lines land in Out and InitLines.
    /// </summary>
    static Harness() {
        while (!File.Exists(Path.Combine(RepoRoot, "About", "About.xml"))) RepoRoot = Path.GetDirectoryName(RepoRoot);
        setenv("DISCORD_RPC_LOG", RpcLog, 1);
        File.WriteAllText(RpcLog, "");
        // With no Config folder, GetSettings finds no file and every setting starts at its
        // default.
        if (Directory.Exists(Path.Combine(AppContext.BaseDirectory, "Config"))) Directory.Delete(Path.Combine(AppContext.BaseDirectory, "Config"), true);
        // All console output, Log lines included, collects in Out for the whole run and is never
        // cleared, so tests search it with Contains.
        Console.SetOut(Out);
        Content = new ModContentPack { RootDir = RepoRoot };
        LoadedModManager.RunningModsListForReading = new List<ModContentPack> { new ModContentPack { RootDir = "/mods/Harmony" }, Content };
        Mod = new RimDiscordMod(Content);
        // Taken before any Clear, so it keeps the Discord_Initialize line.
        InitLines = File.ReadAllText(RpcLog);
        RimDiscordMod.Settings.heartbeatSeconds = 2;
        RimDiscordMod.Settings.menuRefreshSeconds = 1;
    }

    public static void Clear() { File.WriteAllText(RpcLog, ""); }

    // Every presence update since Clear, field by field; null fields are null.
    public static List<Dictionary<string, string>> Sent() {
        // Each key=value pair becomes an entry. details="Testhold • 1h" gives Testhold without
        // quotes, partySize=3 gives "3", and smallImageKey=null gives null. A quoted value ends at
        // its first quote.
        return File.ReadAllLines(RpcLog).Where(l => l.StartsWith("Discord_UpdatePresence"))
            .Select(l => Regex.Matches(l, "(\\w+)=(\"([^\"]*)\"|\\S+)").ToDictionary(
                m => m.Groups[1].Value, m => m.Groups[3].Success ? m.Groups[3].Value : m.Groups[2].Value == "null" ? null : m.Groups[2].Value))
            .ToList();
    }

    /// <summary>
    /// Throws InvalidOperationException when nothing was sent since Clear.
    /// </summary>
    public static string LastState() { return Sent().Last()["state"]; }

    // A running game with a map, three colonists (one wounded) and a storyteller.
    public static Map NewColony() {
        var map = new Map();
        map.info.parent.Label = "Testhold";
        map.wealthWatcher.WealthTotal = 12600;
        map.weatherManager.curWeather = new WeatherDef { label = "clear" };
        for (int i = 0; i < 3; i++) map.mapPawns.FreeColonists.Add(new Pawn { needs = { mood = { CurLevelPercentage = 0.6f } } });
        map.mapPawns.FreeColonists[0].health.needsTend = true;
        // A fresh Game each call brings a new tick manager at tick 0 and an empty letter stack.
        Current.Game = new Game { CurrentMap = map };
        Current.Game.Info.RealPlayTimeInteracting = 5025;
        Current.Game.storyteller.def = new StorytellerDef { defName = "Cassandra", label = "Cassandra Classic" };
        Current.Game.storyteller.difficultyDef = new DifficultyDef { defName = "Rough", label = "strive to survive" };
        return map;
    }

    // A new or loaded game lets the next heartbeat run at once.
    public static void Heartbeat() {
        GameComponentUtility.LoadedGame();
        Find.TickManager.TickManagerUpdate();
    }
}
