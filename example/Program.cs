// Plays the game's part: loads the mod from the repository root as the game does, then walks the game's
// (stand-in) methods; the discord-rpc stand-in prints what reaches it.
using System;
using System.IO;
using System.Threading;
using RimDiscord;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

// Finds the repository root by climbing from the build folder until About/About.xml appears, lists
// a Harmony pack and this mod as running, and builds the mod from its pack. It then shortens the
// setting intervals and walks one scripted session: main menu, wizard, new colony, heartbeats, a
// raid and letters, a long pause, a load, the settings window and shutdown. Each step sleeps
// first, so the throttled updates are due, and then prints a marker line, so later output falls
// under the step that caused it.
string root = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(root, "About", "About.xml"))) root = Path.GetDirectoryName(root);
var content = new ModContentPack { RootDir = root };
// The Harmony pack is listed ahead of the mod, so the list holds two packs.
LoadedModManager.RunningModsListForReading.Add(new ModContentPack { RootDir = Path.Combine(root, "..", "Harmony") });
LoadedModManager.RunningModsListForReading.Add(content);
var mod = new RimDiscordMod(content);
// The shortest intervals the settings window offers, as a player would pick them.
RimDiscordMod.Settings.heartbeatSeconds = 2;
RimDiscordMod.Settings.menuRefreshSeconds = 1;
// A one-minute threshold lets the 61-second wait below reach the paused state.
RimDiscordMod.Settings.pauseThresholdMinutes = 1;

// Sleeping before printing means waits of 1100 and 2100 ms pass the 1-second menu refresh and the
// 2-second heartbeat set above.
void Step(string what, int waitMs = 0) { Thread.Sleep(waitMs); Console.WriteLine("--- " + what); }

Step("main menu");
var ui = new UIRoot_Entry();
ui.UIRootOnGUI();
Step("new-game wizard", 1100);
var page = new Page();
// The Page stays open only during this GUI call.
Find.WindowStack.Windows.Add(page);
ui.UIRootOnGUI();
Find.WindowStack.Windows.Remove(page);

Step("new game");
var map = new Map();
map.info.parent.Label = "New Arrivals";
map.wealthWatcher.WealthTotal = 12600;
map.weatherManager.curWeather = new WeatherDef { label = "clear" };
for (int i = 0; i < 3; i++) {
    var pawn = new Pawn();
    pawn.needs.mood.CurLevelPercentage = 0.6f;
    map.mapPawns.FreeColonists.Add(pawn);
}
// One colonist needing tending makes the state "Tending the wounded".
map.mapPawns.FreeColonists[0].health.needsTend = true;
Current.Game = new Game { CurrentMap = map };
// 5025 seconds shows as 1h 23m: 5025 / 3600 gives 1 h, and the remaining 1425 s give 23 m.
Current.Game.Info.RealPlayTimeInteracting = 5025;
Current.Game.storyteller.def = new StorytellerDef { defName = "Cassandra", label = "Cassandra Classic" };
Current.Game.storyteller.difficultyDef = new DifficultyDef { defName = "Rough", label = "strive to survive" };
GameComponentUtility.StartedNewGame();

Step("heartbeat");
// No wait is needed because a new game lets the next heartbeat run at once.
Current.Game.tickManager.TickManagerUpdate();

Step("raid");
var pirates = new Faction { Name = "Red Fang", def = new FactionDef { label = "pirate gang" } };
// 1234.6 points are shown rounded, as ⚡1235.
new IncidentWorker_Raid().TryExecuteWorker(new IncidentParms { points = 1234.6f, faction = pirates });

Step("trader letter");
Find.LetterStack.ReceiveLetter(new Letter { Label = "Orbital trader passing", def = LetterDefOf.PositiveEvent });
Step("death letter");
Find.LetterStack.ReceiveLetter(new Letter { Label = "Death: Engie", def = LetterDefOf.Death });

// The 2.1 s wait passes the heartbeat, but only a few ticks have gone by, so the death letter is
// still shown.
Step("heartbeat keeps the letter", 2100);
Current.Game.tickManager.TickManagerUpdate();

Step("long pause (one minute)", 2100);
Current.Game.tickManager.Paused = true;
Current.Game.tickManager.TickManagerUpdate();
// After 61 s paused, the state reads "Paused for 1 min".
Step("heartbeat after the pause", 61000);
Current.Game.tickManager.TickManagerUpdate();
Current.Game.tickManager.Paused = false;

Step("load game");
// A load drops the shown letter and keeps the session timer, and the heartbeat after it runs at
// once.
GameComponentUtility.LoadedGame();
Current.Game.tickManager.TickManagerUpdate();

Step("settings window");
Console.WriteLine(mod.SettingsCategory());
mod.DoSettingsWindowContents(new Rect(0, 0, 600, 800));
mod.WriteSettings();

Step("shutdown");
// Closes the discord-rpc session.
Root.Shutdown();
