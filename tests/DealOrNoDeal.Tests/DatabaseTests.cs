/*
 * Exercises storage round trips: a saved game resumed from its snapshot and then finished,
 * built-in and custom prize boards keeping a single default, saved-game filters and stats, CSV
 * export under a German culture, clamping of loaded settings, and applicant de-duplication and
 * flags. Several tests share SaveHistory, which stores five games with distinct outcomes, venues
 * and payouts so that every filter and total below can be traced by hand.
 */
using System.Globalization;
using DealOrNoDeal.Models;
using DealOrNoDeal.Services;
using Xunit;

namespace DealOrNoDeal.Tests;

public class DatabaseTests : TempFolderTests
{
    [Fact]
    public void SavedGameResumesFromItsSnapshot()
    {
        var engine = TestGame.AtBankerCall();
        engine.PresentBankerOffer(150m);
        var record = engine.BuildSavedGameRecord();
        // After one banker offer the record is still in progress with no completion time, and the
        // test expects 4 cases opened in the game TestGame builds.
        Assert.Equal((GameOutcome.InProgress, (DateTime?)null, 4), (record.Outcome, record.CompletedUtc, record.CasesOpenedCount));
        Assert.StartsWith("Jane Doe", record.SaveTitle);
        long id = Db.SaveGame(record);
        // Storing the id on the engine makes its later record update this row rather than add
        // another, as the final save below checks.
        engine.SavedGameId = id;

        // As the host screen loads a saved game.
        var stored = Db.GetSavedGameById(id)!;
        var snapshot = DealGameEngine.DeserializeSnapshot(stored.SnapshotJson)!;
        snapshot.SavedGameId = stored.Id;
        var resumed = new DealGameEngine();
        resumed.RestoreFromSnapshot(snapshot);

        Assert.Equal(GamePhase.BankerOffer, resumed.Phase);
        Assert.Equal(150m, resumed.CurrentBankerOffer);
        Assert.Equal(engine.Cases.Select(TestGame.Key), resumed.Cases.Select(TestGame.Key));
        Assert.Equal(engine.CurrentExpectedValue, resumed.CurrentExpectedValue);
        Assert.Equal(engine.TelemetrySessionId, resumed.TelemetrySessionId);
        // The test expects a resumed game to start with nothing to undo.
        Assert.False(resumed.CanUndo);

        Assert.True(resumed.AcceptDeal());
        // The finished game saves under the same id and Single confirms no second row appeared.
        // The payout of 150 is the accepted offer.
        Assert.Equal(id, Db.SaveGame(resumed.BuildSavedGameRecord("Final")));
        var row = Assert.Single(Db.GetSavedGames());
        Assert.Equal(("Final", GameOutcome.DealAccepted, (decimal?)150m, (decimal?)500m), (row.SaveTitle, row.Outcome, row.FinalPayout, row.ContestantCaseValue));
        Assert.NotNull(row.CompletedUtc);
    }

    [Fact]
    public void NewDatabaseHoldsTheBuiltInBoardsOnceWithSettingsOnTheDefault()
    {
        Db.Initialize();

        var presets = Db.GetAllPresets();
        Assert.Equal(PrizeBoardPreset.CreateBuiltInPresets().Select(p => p.Name).Order(), presets.Select(p => p.Name).Order());
        // Besides matching the built-in names with no duplicates, one named board must have 26
        // cases.
        Assert.Contains(presets, p => p.Name == "Mulligan's Game - 26 cases ($1 - $1000)" && p.CaseCount == 26);
        var def = Db.GetActiveDefaultPreset();
        Assert.Equal("Classic $1M TV Show", def.Name);
        // The settings record points at the default board, so both ways of finding the default
        // agree.
        Assert.Equal(def.Id, Db.LoadSettings().ActivePresetId);
    }

    [Fact]
    public void SavedBoardIsTidiedAndTheDefaultStaysSingle()
    {
        // Ids sorted ascending put the oldest board at index 0, the one that inherits the default
        // below.
        var builtInIds = Db.GetAllPresets().Select(p => p.Id).Order().ToList();
        var mine = new PrizeBoardPreset
        {
            Name = " Mine ",
            IsDefault = true,
            Slots = new[] { 500m, -5m, 100m, 50m }.Select(a => new PrizeSlotDefinition { Amount = a }).ToList()
        };

        // Expected tidying: the name is trimmed, -5 is raised to 0, the slots are sorted so 500,
        // -5, 100, 50 becomes 0, 50, 100, 500, and a round schedule is built for 4 cases since
        // none was given.
        long id = Db.SavePreset(mine);
        var stored = Db.GetPresetById(id)!;
        Assert.Equal("Mine", stored.Name);
        Assert.Equal(new[] { 0m, 50m, 100m, 500m }, stored.Slots.Select(s => s.Amount));
        Assert.Equal(PrizeBoardPreset.BuildDefaultRoundSchedule(4), stored.RoundSchedule);
        // Saving with IsDefault takes the flag off the built-in default, leaving exactly one.
        Assert.Equal(id, Assert.Single(Db.GetAllPresets(), p => p.IsDefault).Id);

        Db.SetDefaultPreset(builtInIds[2]);
        Assert.Equal(builtInIds[2], Db.GetActiveDefaultPreset().Id);
        // Deleting the default hands it to the oldest board; the last board is never deleted.
        Assert.True(Db.DeletePreset(builtInIds[2]));
        Assert.Equal(builtInIds[0], Assert.Single(Db.GetAllPresets(), p => p.IsDefault).Id);
        // Every delete but the last succeeds; the final remaining board is refused.
        foreach (var p in Db.GetAllPresets().SkipLast(1)) Assert.True(Db.DeletePreset(p.Id));
        Assert.False(Db.DeletePreset(Db.GetAllPresets()[0].Id));
        Assert.Single(Db.GetAllPresets());
    }

    /// <summary>
    /// Ids come back in this order: 0 Ann in progress, 1 Bob deal, 2 Cy swapped, 3 Eve kept, 4 Dee
    /// abandoned.
    /// </summary>
    private List<long> SaveHistory() => new[]
    {
        Game("Ann", "Pub A", GameOutcome.InProgress, null),
        Game("Bob", "Club", GameOutcome.DealAccepted, 100m),
        Game("Cy", "Pub B", GameOutcome.NoDealSwappedCase, 5m),
        Game("Eve", "Club", GameOutcome.NoDealKeptCase, 200m),
        Game("Dee", "Pub C", GameOutcome.Abandoned, 999m),
    }.Select(Db.SaveGame).ToList();

    /// <summary>
    /// Every record carries a tiny snapshot, so the test can see it left out of the list and
    /// returned by id.
    /// </summary>
    private static SavedGameRecord Game(string contestant, string venue, GameOutcome outcome, decimal? payout) => new()
    {
        SaveTitle = contestant + " game",
        ContestantName = contestant,
        VenueName = venue,
        Outcome = outcome,
        FinalPayout = payout,
        SnapshotJson = "{\"Cases\":[]}"
    };

    [Fact]
    public void SavedGamesFilterByOutcomeAndSearchText()
    {
        var ids = SaveHistory();
        List<long> Ids(string? q = null, bool? completed = null) => Db.GetSavedGames(q, completed).Select(g => g.Id).Order().ToList();

        // Completed means a finished outcome: false gives only Ann, true gives Bob, Cy and Eve,
        // and abandoned Dee is in neither.
        Assert.Equal(new[] { ids[0] }, Ids(completed: false));
        Assert.Equal(new[] { ids[1], ids[2], ids[3] }, Ids(completed: true));
        // Lower-case "pub" matches the venues Pub A, Pub B and Pub C, ids 0, 2 and 4. Adding
        // completed-only leaves just Cy.
        Assert.Equal(new[] { ids[0], ids[2], ids[4] }, Ids("pub"));
        Assert.Equal(new[] { ids[2] }, Ids("pub", completed: true));
        // The list query leaves SnapshotJson empty while the lookup by id fills it, so resuming
        // needs the single-record fetch.
        Assert.All(Db.GetSavedGames(), g => Assert.Equal("", g.SnapshotJson));
        Assert.Equal("{\"Cases\":[]}", Db.GetSavedGameById(ids[0])!.SnapshotJson);

        Assert.True(Db.DeleteSavedGame(ids[0]));
        // A second delete of the same id reports false.
        Assert.False(Db.DeleteSavedGame(ids[0]));
        Assert.Null(Db.GetSavedGameById(ids[0]));
        // Saving a record whose row was deleted meanwhile stores it again under a new id.
        var again = Game("Ann", "Pub A", GameOutcome.InProgress, null);
        again.Id = ids[0];
        Assert.NotEqual(ids[0], Db.SaveGame(again));
    }

    [Fact]
    public void HistoryStatsCountOnlyFinishedGamesPayouts()
    {
        SaveHistory();

        var stats = Db.GetHistoryStats();

        // Dee's abandoned game is neither completed nor in progress. Deals taken counts Bob, and
        // played to end counts Cy and Eve.
        Assert.Equal((3, 1, 1, 2), (stats.TotalCompletedGames, stats.InProgressSaves, stats.DealsTaken, stats.PlayedToEnd));
        // Only Bob, Cy and Eve count: 100 + 5 + 200 = 305, and 305 / 3 = 101.666… rounds to
        // 101.67. Dee's 999 is ignored, so the biggest payout is Eve's 200.
        Assert.Equal((200m, 305m, 101.67m, "Eve"), (stats.BiggestPayout, stats.TotalPayouts, stats.AveragePayout, stats.TopWinnerName));
    }

    [Fact]
    public void CsvQuotesTextAndWritesNumbersTheSameInEveryCulture()
    {
        var updated = new DateTime(2025, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        var record = new SavedGameRecord
        {
            Id = 7, SaveTitle = "He said \"hi\"", ContestantName = "Ann", CaseCount = 16, Outcome = GameOutcome.DealAccepted,
            ContestantCaseNumber = 4, FinalPayout = 1234.5m, RoundsPlayed = 3, UpdatedUtc = updated
        };
        var culture = CultureInfo.CurrentCulture;
        // German formatting would write 1234,5 and its own date pattern, so the expected line
        // shows the export uses invariant formatting.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var lines = Db.ExportHistoryToCsv(new[] { record }).Split(Environment.NewLine);

            Assert.Equal("Id,Date,SaveTitle,Contestant,Host,Venue,Preset,Cases,Outcome,ContestantCase,ContestantCaseValue,FinalPayout,HighestOffer,RoundsPlayed,Notes", lines[0]);
            string date = updated.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // Text is quoted with inner quotes doubled, numbers and empty fields stay bare, the
            // blank host is written as Guest DJ, the outcome reads DEAL Accepted, and the date is
            // the local time of the UTC stamp.
            Assert.Equal($"7,\"{date}\",\"He said \"\"hi\"\"\",\"Ann\",\"Guest DJ\",,,16,\"DEAL Accepted\",4,,1234.5,,3,", lines[1]);
        }
        finally
        {
            // Restoring the culture keeps the German setting from leaking into other tests on this
            // thread.
            CultureInfo.CurrentCulture = culture;
        }
    }

    /// <summary>
    /// Ports 80 and 70000 fall back to 8088 while 9000 is kept. Badge seconds 20 drop to 15, 0
    /// becomes 2.5 and 0.2 rises to 0.5, so zero is handled apart from a small positive value.
    /// </summary>
    [Theory]
    [InlineData(80, 20.0, 8088, 15.0)]
    [InlineData(70000, 0.0, 8088, 2.5)]
    [InlineData(9000, 0.2, 9000, 0.5)]
    public void LoadedSettingsAreClampedToWorkingValues(int port, double badgeSeconds, int expectedPort, double expectedSeconds)
    {
        Db.SaveSettings(new DealSettings
        {
            WebCastPort = port,
            BadgeAutoRemoveSeconds = badgeSeconds,
            HostName = " ",
            WelcomeSubtitle = "Pick Your Briefcase • Beat The Banker",
            BankerPersonality = BankerPersonality.Stingy
        });

        var settings = Db.LoadSettings();

        Assert.Equal((expectedPort, expectedSeconds), (settings.WebCastPort, settings.BadgeAutoRemoveSeconds));
        // A blank host name loads as Guest DJ, and the subtitle's Briefcase wording loads as Case.
        // The banker choice passes through unchanged.
        Assert.Equal("Guest DJ", settings.HostName);
        Assert.Equal("Pick Your Case • Beat The Banker", settings.WelcomeSubtitle);
        Assert.Equal(BankerPersonality.Stingy, settings.BankerPersonality);
    }

    [Fact]
    public void ApplicantsAreAddedOnceByNameIgnoringCase()
    {
        var ann = Db.AddApplicant("  ann lee ", "", out bool existed);
        Assert.False(existed);
        // The name is trimmed and capitalised, an empty source is stored as Host, and a new
        // applicant starts eligible and not drawn.
        Assert.Equal(("Ann Lee", "Host", true, false), (ann!.Name, ann.Source, ann.IsEligible, ann.HasWon));

        // A whitespace-only name gives null without flagging a duplicate.
        Assert.Null(Db.AddApplicant("   ", "Phone", out existed));
        Assert.False(existed);

        var again = Db.AddApplicant("aNN LEE", "Phone", out existed);
        Assert.True(existed);
        // The duplicate returns the first row unchanged, keeping its Host source rather than
        // Phone.
        Assert.Equal((ann.Id, "Ann Lee", "Host"), (again!.Id, again.Name, again.Source));

        Db.AddApplicant("bo", "Phone", out _);
        // Rows come back in the order they were added.
        Assert.Equal(new[] { ("Ann Lee", "Host"), ("Bo", "Phone") }, Db.GetApplicants().Select(a => (a.Name, a.Source)));
    }

    [Fact]
    public void ApplicantFlagsPersistAndClearingWinnersKeepsTheRest()
    {
        foreach (var name in new[] { "Ann", "Bo", "Cy" }) Db.AddApplicant(name, "Host", out _);
        var list = Db.GetApplicants();
        list[0].HasWon = true;
        list[1].IsEligible = false;
        Db.UpdateApplicant(list[0]);
        Db.UpdateApplicant(list[1]);

        // Read back as (eligible, won): Ann drawn, Bo ineligible, Cy untouched.
        Assert.Equal(new[] { (true, true), (false, false), (true, false) }, Db.GetApplicants().Select(a => (a.IsEligible, a.HasWon)));

        // Only Ann, who has won, is removed; ineligible Bo stays.
        Db.ClearApplicants(drawnWinnersOnly: true);
        Assert.Equal(new[] { "Bo", "Cy" }, Db.GetApplicants().Select(a => a.Name));
        Assert.True(Db.DeleteApplicant(list[2].Id));
        Assert.Equal(new[] { "Bo" }, Db.GetApplicants().Select(a => a.Name));
        Db.ClearApplicants();
        Assert.Empty(Db.GetApplicants());
    }
}
