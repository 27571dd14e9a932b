// One test a job of shared/JOBS.md, through the game's (stand-in) methods that the mod patches.
using System;
using System.IO;
using System.Threading;
using RimDiscord;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

/// <summary>
/// Every test shares the one mod that Harness started, along with its static settings and log. The
/// assembly attribute turns off parallel runs so one test's Clear and reads don't interleave with
/// another's.
/// </summary>
public class JobTests
{
    /// <summary>
    /// The def label "pirate gang" is what replaces the name "Red Fang" in shown text.
    /// </summary>
    private static readonly Faction RedFang = new Faction { Name = "Red Fang", def = new FactionDef { label = "pirate gang" } };

    [Fact]
    public void ModStartAppliesPatchesAndInitializesDiscord() {
        Harness.Clear();
        // Out still holds the lines printed while Harness built the mod; Clear empties only the
        // RPC log.
        Assert.Contains("[RimDiscord] Patching LetterStack.ReceiveLetter(Letter, String)", Harness.Out.ToString());
        Assert.Contains("[RimDiscord] Discord RPC initialized", Harness.Out.ToString());
        Assert.StartsWith("Discord_Initialize applicationId=", Harness.InitLines);
        Assert.True(DiscordRPCHandler.IsInitialized);
    }

    [Fact]
    public void MainMenuShowsModCountAndPushesOnlyChanges() {
        // With no game, the menu is shown. StartedNewGame sends its own update, which the Clear
        // below drops, and the 1.1 s wait passes the 1 s menu refresh.
        Current.Game = null;
        GameComponentUtility.StartedNewGame();
        Thread.Sleep(1100);
        Harness.Clear();
        var ui = new UIRoot_Entry();
        ui.UIRootOnGUI();
        // "2 mods" counts the two packs that Harness listed.
        Assert.Equal("In the main menu • 2 mods", Harness.Sent()[0]["details"]);
        Assert.Equal("Choosing what to play", Harness.LastState());
        // The refresh is due again, but the text is unchanged, so nothing more is sent.
        Thread.Sleep(1100);
        ui.UIRootOnGUI();
        Assert.Single(Harness.Sent());
        // Changing the flag changes details, so a second update goes out. The flag is restored
        // before the assert, so a failure can't leave it off for other tests.
        RimDiscordMod.Settings.showModsCountInMenu = false;
        Thread.Sleep(1100);
        ui.UIRootOnGUI();
        RimDiscordMod.Settings.showModsCountInMenu = true;
        Assert.Equal("In the main menu", Harness.Sent()[1]["details"]);
    }

    [Fact]
    public void NewGameWizardShowsWhileAPageIsOpen() {
        Current.Game = null;
        GameComponentUtility.StartedNewGame();
        // A Page counts even behind another window.
        Find.WindowStack.Windows.Add(new Window());
        Find.WindowStack.Windows.Add(new Page());
        Thread.Sleep(1100);
        Harness.Clear();
        new UIRoot_Entry().UIRootOnGUI();
        // The windows are cleared before the asserts, so a failure leaves none open.
        Find.WindowStack.Windows.Clear();
        Assert.Equal("Setting up a new colony", Harness.Sent()[0]["details"]);
        Assert.Equal("Picking scenario and colonists", Harness.LastState());
    }

    [Fact]
    public void StartedNewGameResetsTimerAndShowsNewGame() {
        // After a full second, any timestamp set by an earlier test is below before, so the assert
        // only passes if the timer was reset.
        Thread.Sleep(1000);
        long before = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Harness.Clear();
        GameComponentUtility.StartedNewGame();
        Assert.True(DiscordRPCHandler.StartTimestamp >= before);
        var sent = Harness.Sent()[0];
        Assert.Equal(("Starting a new colony", "Landing"), (sent["details"], sent["state"]));
        Assert.Equal(DiscordRPCHandler.StartTimestamp.ToString(), sent["startTimestamp"]);
    }

    [Fact]
    public void HeartbeatShowsColonyAndIsThrottled() {
        Harness.NewColony();
        Harness.Clear();
        // The heartbeat sends at once; the update right after falls inside the 2 s heartbeat and
        // is throttled.
        Harness.Heartbeat();
        Find.TickManager.TickManagerUpdate();
        var sent = Assert.Single(Harness.Sent());
        // Tick 1 gives 1 / 900000 % 4 = 0, so the season is Spring and the year is 5500. 12600
        // wealth shows as 13k, and the weather label "clear" is capitalized.
        Assert.Equal("Testhold • 1h 23m • Spring 5500 • Clear • 13k wealth", sent["details"]);
        Assert.Equal("Tending the wounded", sent["state"]);
        // The image key is the storyteller's defName in lower case.
        Assert.Equal("cassandra", sent["smallImageKey"]);
        Assert.Equal("Cassandra Classic • Strive to survive", sent["smallImageText"]);
        Assert.Equal("Cassandra Classic • Strive to survive", sent["largeImageText"]);
        // The party size and maximum both count the three free colonists.
        Assert.Equal(("rimdiscord-colony", "3", "3"), (sent["partyId"], sent["partySize"], sent["partyMax"]));
    }

    [Fact]
    public void LongPauseShowsPausedMinutes() {
        Harness.NewColony();
        RimDiscordMod.Settings.pauseThresholdMinutes = 1;
        Find.TickManager.Paused = true;
        Harness.Heartbeat();
        // The letter arrives while paused. After the 61 s wait the pause state replaces it.
        Find.LetterStack.ReceiveLetter(new Letter { Label = "Death: Engie", def = LetterDefOf.Death });
        Thread.Sleep(61000);
        Harness.Clear();
        Find.TickManager.TickManagerUpdate();
        Assert.Equal("Paused for 1 min", Harness.LastState());
    }

    [Fact]
    public void LetterIsClassifiedWithFactionLabelAndPushedAtOnce() {
        Harness.NewColony();
        Harness.Clear();
        Find.LetterStack.ReceiveLetter(new Letter { Label = "Red Fang killed Engie", def = LetterDefOf.Death, relatedFaction = RedFang });
        // Death letters get 💀, and the faction's name in the label becomes its def label.
        Assert.Equal("💀 pirate gang killed Engie", Harness.LastState());
        Assert.StartsWith("Testhold • ", Harness.Sent()[0]["details"]);
    }

    [Fact]
    public void RaidPointsEndTheThreatLetterOnlyDuringTheRaid() {
        Harness.NewColony();
        Harness.Clear();
        new IncidentWorker_Raid().TryExecuteWorker(new IncidentParms { points = 1234.6f, faction = RedFang });
        // ThreatBig gives ⚔️, the name becomes "pirate gang", and 1234.6 points round to ⚡1235.
        Assert.Equal("⚔️ Raid from pirate gang ⚡1235", Harness.LastState());
        Find.LetterStack.ReceiveLetter(new Letter { Label = "Manhunter pack", def = LetterDefOf.ThreatSmall });
        // A later small threat carries no raid points and gets ⚠️.
        Assert.Equal("⚠️ Manhunter pack", Harness.LastState());
    }

    [Fact]
    public void LoadedGameDropsStickyAndKeepsTimer() {
        Harness.NewColony();
        Find.LetterStack.ReceiveLetter(new Letter { Label = "Death: Engie", def = LetterDefOf.Death });
        long started = DiscordRPCHandler.StartTimestamp;
        Harness.Clear();
        // A load sends nothing by itself.
        GameComponentUtility.LoadedGame();
        Assert.Empty(Harness.Sent());
        // The next update runs at once and shows the colony state; the letter is gone.
        Find.TickManager.TickManagerUpdate();
        Assert.Equal("Tending the wounded", Harness.LastState());
        Assert.Equal(started, DiscordRPCHandler.StartTimestamp);
    }

    [Fact]
    public void ShutdownClosesTheSessionAndNothingIsSentAfter() {
        Harness.NewColony();
        Harness.Clear();
        try {
            Root.Shutdown();
            Assert.Contains("Discord_Shutdown", File.ReadAllText(Harness.RpcLog));
            Find.LetterStack.ReceiveLetter(new Letter { Label = "Death: Engie", def = LetterDefOf.Death });
            Assert.Empty(Harness.Sent());
        } finally {
            // Starts a new session, so later tests still have one.
            DiscordRPCHandler.Initialize("test", Harness.RepoRoot);
        }
    }

    [Fact]
    public void SettingsWindowRowsAndSavedSettingsReadBackByTheNextStart() {
        Harness.Mod.DoSettingsWindowContents(new Rect(0, 0, 600, 800));
        Assert.Contains("[x] Show colony wealth", Harness.Out.ToString());
        // The label row and the slider row follow each other, with the slider running from 2 to
        // 60.
        Assert.Contains("Heartbeat interval: 2 s\n<2 ... 2 ... 60>", Harness.Out.ToString());
        RimDiscordSettings current = RimDiscordMod.Settings;
        current.showWealth = false;
        // Only the file holds false; memory is set back to true at once.
        Harness.Mod.WriteSettings();
        current.showWealth = true;
        try {
            // A second Mod reads the file just written, as the next game start would.
            RimDiscordMod.Settings = new NextStart(Harness.Content).GetSettings<RimDiscordSettings>();
            Harness.NewColony();
            Harness.Clear();
            Harness.Heartbeat();
            Assert.Equal("Testhold • 1h 23m • Spring 5500 • Clear", Assert.Single(Harness.Sent())["details"]);
        } finally {
            RimDiscordMod.Settings = current;
        }
    }

    // The game loading the same mod's settings at its next start (a second RimDiscordMod would patch twice).
    private class NextStart : Mod
    {
        public NextStart(ModContentPack content) : base(content) { }
    }
}
