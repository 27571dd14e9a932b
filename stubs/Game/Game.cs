/*
 * STAND-IN for the game (Assembly-CSharp and UnityEngine), which can't be had here. It holds only the
 * members that src/RimDiscord.cs calls, with settable state, so the example and the tests can play the
 * game's part. Methods that the mod patches are not inlined and keep the game's parameter names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;

namespace UnityEngine
{
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
}

namespace Verse
{
    public static class Log
    {
        public static void Message(string text) { Console.WriteLine(text); }
        public static void Warning(string text) { Console.WriteLine("Warning: " + text); }
        public static void Error(string text) { Console.WriteLine("Error: " + text); }
    }

    public class ModContentPack
    {
        public string RootDir { get; set; }
    }

    public static class LoadedModManager
    {
        public static List<ModContentPack> RunningModsListForReading { get; set; } = new List<ModContentPack>();
    }

    public abstract class Mod
    {
        private ModSettings modSettings;
        public ModContentPack Content { get; }
        public Mod(ModContentPack content) { Content = content; }

        public T GetSettings<T>() where T : ModSettings, new() {
            if (modSettings == null) {
                // Kept as the game keeps them: one file a mod and settings class, in the config folder.
                modSettings = new T { file = Path.Combine(AppContext.BaseDirectory, "Config",
                    "Mod_" + Path.GetFileName(Content.RootDir.TrimEnd('/', '\\')) + "_" + typeof(T).Name + ".txt") };
                Scribe.Run(LoadSaveMode.LoadingVars, modSettings);
            }
            return (T)modSettings;
        }

        public virtual void WriteSettings() { modSettings?.Write(); }
        public virtual string SettingsCategory() { return ""; }
        public virtual void DoSettingsWindowContents(Rect inRect) { }
    }

    public abstract class ModSettings
    {
        internal string file;
        public virtual void ExposeData() { }
        public void Write() { Scribe.Run(LoadSaveMode.Saving, this); }
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        internal static Dictionary<string, string> values = new Dictionary<string, string>();

        // Reads or writes the settings file as "label=value" lines around one ExposeData pass.
        internal static void Run(LoadSaveMode m, ModSettings settings) {
            values = new Dictionary<string, string>();
            if (m == LoadSaveMode.LoadingVars && File.Exists(settings.file))
                foreach (string line in File.ReadAllLines(settings.file)) {
                    int eq = line.IndexOf('=');
                    if (eq > 0) values[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
            mode = m;
            try { settings.ExposeData(); } finally { mode = LoadSaveMode.Inactive; }
            if (m == LoadSaveMode.Saving) {
                Directory.CreateDirectory(Path.GetDirectoryName(settings.file));
                // The game keeps mod settings as XML; this stub writes plain label=value lines.
                File.WriteAllLines(settings.file, values.Select(kv => kv.Key + "=" + kv.Value));
            }
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default(T), bool forceSave = false) {
            // Every value is written here, even one equal to its default, and forceSave is
            // ignored; the game leaves out a value equal to its default unless forceSave is set.
            if (Scribe.mode == LoadSaveMode.Saving)
                Scribe.values[label] = Convert.ToString(value, CultureInfo.InvariantCulture);
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                value = Scribe.values.TryGetValue(label, out string s)
                    ? (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
        }
    }

    // Prints each row instead of drawing it.
    public class Listing_Standard
    {
        public void Begin(Rect rect) { }
        public void End() { }
        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null) { Console.WriteLine("[" + (checkOn ? "x" : " ") + "] " + label); }
        public void Label(string label) { Console.WriteLine(label); }
        public float Slider(float val, float min, float max) { Console.WriteLine("<" + min + " ... " + val + " ... " + max + ">"); return val; }
    }

    public class Def
    {
        public string defName;
        public string label;
        public string LabelCap => string.IsNullOrEmpty(label) ? label : char.ToUpperInvariant(label[0]) + label.Substring(1);
    }

    public class LetterDef : Def { }
    public class WeatherDef : Def { }

    public class Letter
    {
        public LetterDef def;
        public Faction relatedFaction;
        public string Label { get; set; }
    }

    public class LetterStack
    {
        public readonly List<Letter> letters = new List<Letter>();

        /// <summary>
        /// This only appends the letter; the game also shows it and plays its arrival sound.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveLetter(Letter let, string debugInfo = null) { letters.Add(let); }
    }

    public class TickManager
    {
        public bool Paused { get; set; }
        public int TicksGame { get; set; }

        /// <summary>
        /// Each call adds exactly one tick unless paused; the game's update runs as many ticks as
        /// its speed and the elapsed time allow.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TickManagerUpdate() { if (!Paused) TicksGame++; }
    }

    public static class GameComponentUtility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StartedNewGame() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadedGame() { }
    }

    public static class Root
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Shutdown() { }
    }

    public class UIRoot_Entry
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UIRootOnGUI() { }
    }

    public class GameInfo
    {
        public float RealPlayTimeInteracting { get; set; }
    }

    public class Game
    {
        public GameInfo Info { get; } = new GameInfo();
        public Map CurrentMap { get; set; }
        public TickManager tickManager = new TickManager();
        public Storyteller storyteller = new Storyteller();
        public LetterStack letterStack = new LetterStack();
    }

    public static class Current
    {
        public static Game Game { get; set; }
    }

    public class Window { }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();
    }

    public static class Find
    {
        public static WindowStack WindowStack { get; } = new WindowStack();
        public static Map CurrentMap => Current.Game?.CurrentMap;
        public static TickManager TickManager => Current.Game?.tickManager;
        public static Storyteller Storyteller => Current.Game?.storyteller;
        public static LetterStack LetterStack => Current.Game?.letterStack;
    }

    public class Map
    {
        public MapPawns mapPawns = new MapPawns();
        public MapInfo info = new MapInfo();
        public WealthWatcher wealthWatcher = new WealthWatcher();
        public WeatherManager weatherManager = new WeatherManager();
    }

    public class MapPawns
    {
        public List<Pawn> FreeColonists { get; } = new List<Pawn>();
        public int FreeColonistsCount => FreeColonists.Count;
    }

    public class MapInfo
    {
        public MapParent parent = new MapParent();
    }

    public class WeatherManager
    {
        public WeatherDef curWeather;
    }

    public class Pawn
    {
        public bool Dead { get; set; }
        public Pawn_HealthTracker health = new Pawn_HealthTracker();
        public Pawn_NeedsTracker needs = new Pawn_NeedsTracker();
    }

    public class Pawn_HealthTracker
    {
        public bool needsTend;
        public HediffSet hediffSet = new HediffSet();
        /// <summary>
        /// Returns the settable needsTend flag and ignores forAlert; the game works this out from
        /// the pawn's hediffs.
        /// </summary>
        public bool HasHediffsNeedingTend(bool forAlert = false) { return needsTend; }
    }

    public class HediffSet
    {
        public bool AnyHediffMakesSickThought { get; set; }
    }
}

namespace RimWorld.Planet
{
    public class MapParent
    {
        public string Label { get; set; }
    }
}

namespace RimWorld
{
    using Verse;

    public static class LetterDefOf
    {
        public static LetterDef ThreatBig = new LetterDef { defName = "ThreatBig", label = "major threat" };
        public static LetterDef ThreatSmall = new LetterDef { defName = "ThreatSmall", label = "minor threat" };
        public static LetterDef Death = new LetterDef { defName = "Death", label = "death" };
        public static LetterDef PositiveEvent = new LetterDef { defName = "PositiveEvent", label = "positive event" };
    }

    public class FactionDef : Def { }

    public class Faction
    {
        public FactionDef def;
        public string Name { get; set; }
    }

    public class IncidentParms
    {
        public float points;
        public Faction faction;
    }

    public class IncidentWorker_Raid
    {
        // The raid arrives and its threat letter names the attacking faction.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryExecuteWorker(IncidentParms parms) {
            Find.LetterStack.ReceiveLetter(new Letter { Label = "Raid from " + parms.faction.Name, def = LetterDefOf.ThreatBig, relatedFaction = parms.faction });
            return true;
        }
    }

    public class Page : Window { }

    public class StorytellerDef : Def { }
    public class DifficultyDef : Def { }

    public class Storyteller
    {
        public StorytellerDef def;
        public DifficultyDef difficultyDef;
    }

    public class WealthWatcher
    {
        public float WealthTotal { get; set; }
    }

    public class Pawn_NeedsTracker
    {
        public Need_Mood mood = new Need_Mood();
    }

    public class Need_Mood
    {
        public float CurLevelPercentage { get; set; }
    }

    public enum Season { Undefined, Spring, Summer, Fall, Winter }

    public static class SeasonUtility
    {
        public static string LabelCap(this Season season) { return season == Season.Undefined ? "" : season.ToString(); }
    }

    // A year is 60 days of 60,000 ticks, four seasons of 15 days, counted from year 5500.
    public static class GenLocalDate
    {
        /// <summary>
        /// The map is ignored: the game shifts the local year by the map's longitude and the season
        /// by its latitude and hemisphere, while here both follow TicksGame alone.
        /// </summary>
        public static int Year(Map map) { return 5500 + Find.TickManager.TicksGame / 3600000; }
        public static Season Season(Map map) { return (Season)(1 + Find.TickManager.TicksGame / 900000 % 4); }
    }
}
