// The rules the jobs rest on: library missing, colony state, letter classification, faction names,
// sticky expiry and the 127-byte cut.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using RimDiscord;
using RimWorld;
using Verse;
using Xunit;

public class RuleTests
{
    /// <summary>
    /// A letter subclass with no def of its own, used to test classification by letter type.
    /// </summary>
    private class TraderArrivalLetter : Letter { }

    /// <summary>
    /// Reuses the given letter, so a subclass can be tested. It returns the state of the last
    /// update and throws if the letter sent none.
    /// </summary>
    private static string StateAfterLetter(string label, LetterDef def, Faction faction = null, Letter let = null) {
        let = let ?? new Letter();
        let.Label = label;
        let.def = def;
        let.relatedFaction = faction;
        Find.LetterStack.ReceiveLetter(let);
        return Harness.LastState();
    }

    [Fact]
    public void MissingNativeLibraryMeansNoPresenceAtAll() {
        Harness.NewColony();
        List<ModContentPack> mods = LoadedModManager.RunningModsListForReading;
        try {
            // The session is closed first, then the pack list is emptied and a new empty folder is
            // given, so the library is found nowhere.
            Root.Shutdown();
            LoadedModManager.RunningModsListForReading = new List<ModContentPack>();
            DiscordRPCHandler.Initialize("test", Directory.CreateTempSubdirectory().FullName);
            Assert.Contains("[RimDiscord] Could not locate discord-rpc.dll", Harness.Out.ToString());
            Harness.Clear();
            Find.LetterStack.ReceiveLetter(new Letter { Label = "Death: Engie", def = LetterDefOf.Death });
            // Not even a line reaches the RPC log.
            Assert.Empty(File.ReadAllText(Harness.RpcLog));
        } finally {
            LoadedModManager.RunningModsListForReading = mods;
            DiscordRPCHandler.Initialize("test", Harness.RepoRoot);
        }
    }

    [Fact]
    public void ColonyStateFollowsPrecedenceAndMoodThresholds() {
        // States take precedence in this order: tending, then sick, then mood.
        Map map = Harness.NewColony();
        List<Pawn> pawns = map.mapPawns.FreeColonists;
        pawns[1].health.hediffSet.AnyHediffMakesSickThought = true;
        Harness.Heartbeat();
        Assert.Equal("Tending the wounded", Harness.LastState());
        pawns[0].health.needsTend = false;
        Harness.Heartbeat();
        Assert.Equal("Colonists are sick", Harness.LastState());
        pawns[1].health.hediffSet.AnyHediffMakesSickThought = false;
        pawns.ForEach(p => p.needs.mood.CurLevelPercentage = 0.3f);
        // A dead pawn with full mood is added, yet the state below still reads unhappy.
        pawns.Add(new Pawn { Dead = true, needs = { mood = { CurLevelPercentage = 1f } } });
        Harness.Heartbeat();
        Assert.Equal("Colonists are unhappy", Harness.LastState());
        // With living moods of 0.3, 0.3 and 0.6, the state is "All clear".
        pawns[2].needs.mood.CurLevelPercentage = 0.6f;
        Harness.Heartbeat();
        Assert.Equal("All clear", Harness.LastState());
        // At 0.81 for every pawn, the state is "Colony prospering".
        pawns.ForEach(p => p.needs.mood.CurLevelPercentage = 0.81f);
        Harness.Heartbeat();
        Assert.Equal("Colony prospering", Harness.LastState());
    }

    [Fact]
    public void LettersAreClassifiedCaravanTraderQuestThenByDef() {
        Harness.NewColony();
        // "caravan" wins over "trader", and "trader" wins over "Quest", before the def is looked
        // at.
        Assert.Equal("Caravan on the move", StateAfterLetter("Quest: trader caravan", LetterDefOf.ThreatBig));
        Assert.Equal("Trader visiting", StateAfterLetter("Quest for a trader", LetterDefOf.ThreatBig));
        // With a null def, the letter's type alone makes it a trader visit.
        Assert.Equal("Trader visiting", StateAfterLetter("Visitors", null, null, new TraderArrivalLetter()));
        Assert.Equal("New quest", StateAfterLetter("Quest: ruins", LetterDefOf.ThreatBig));
        Assert.Equal("⚔️ Siege", StateAfterLetter("Siege", LetterDefOf.ThreatBig));
        Assert.Equal("✨ Wanderer joins", StateAfterLetter("Wanderer joins", LetterDefOf.PositiveEvent));
        // A def with no defName leaves the label without a prefix.
        Assert.Equal("Solar flare", StateAfterLetter("Solar flare", new LetterDef()));
    }

    [Fact]
    public void FactionNameIsKeptWhenItMatchesItsDefLabel() {
        Harness.NewColony();
        var pirates = new Faction { Name = "Pirates", def = new FactionDef { label = "pirates" } };
        // "Pirates" matches "pirates" apart from case, so the label is left unchanged.
        Assert.Equal("Pirates attack", StateAfterLetter("Pirates attack", new LetterDef(), pirates));
    }

    [Fact]
    public void StickyLetterExpiresAfterItsTicks() {
        Harness.NewColony();
        // The load lets the next heartbeat run at once.
        GameComponentUtility.LoadedGame();
        StateAfterLetter("Death: Engie", LetterDefOf.Death);
        // The letter came at tick 0, and this update brings the game to tick 2999, where the
        // letter still shows.
        Find.TickManager.TicksGame += 2998;
        Find.TickManager.TickManagerUpdate();
        Assert.Equal("💀 Death: Engie", Harness.LastState());
        // The heartbeat 2.1 s later runs at tick 3000, and the colony state returns.
        Thread.Sleep(2100);
        Find.TickManager.TickManagerUpdate();
        Assert.Equal("Tending the wounded", Harness.LastState());
    }

    [Fact]
    public void TextIsCutAt127BytesOnACharacterBoundary() {
        Harness.NewColony();
        // 'ж' takes 2 UTF-8 bytes. 63 of them make 126 bytes, and a 64th would reach 128. With the
        // leading "a", the total is 1 + 126 = 127.
        Assert.Equal(new string('ж', 63), StateAfterLetter(new string('ж', 100), new LetterDef()));
        Assert.Equal("a" + new string('ж', 63), StateAfterLetter("a" + new string('ж', 100), new LetterDef()));
    }
}
