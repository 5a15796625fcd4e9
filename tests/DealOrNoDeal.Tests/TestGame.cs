using DealOrNoDeal.Models;
using DealOrNoDeal.Services;
using Microsoft.Data.Sqlite;
using Xunit;

namespace DealOrNoDeal.Tests;

/// <summary>Drives the engine the way the host screen does, on the built-in 16-case board.</summary>
internal static class TestGame
{
    /// <summary>Case n holds the n-th smallest prize: case 1 is $1, case 16 is $500.</summary>
    public static DealGameEngine Start(int boardIndex = 4)
    {
        var preset = PrizeBoardPreset.CreateBuiltInPresets()[boardIndex];
        var layout = preset.Slots.OrderBy(s => s.Amount).Select((s, i) => (Case: i + 1, s.Amount))
            .ToDictionary(x => x.Case, x => x.Amount);
        var engine = new DealGameEngine();
        engine.StartNewGame(preset, "jane doe", "DJ Max", "The Pub", BankerPersonality.Classic, layout);
        return engine;
    }

    /// <summary>Opens the lowest-numbered closed cases until the Banker calls.</summary>
    public static void OpenRound(DealGameEngine engine)
    {
        while (engine.Phase == GamePhase.OpenCases)
        {
            Assert.True(engine.InteractWithCase(engine.FinalOtherCase!.CaseNumber, false));
        }
    }

    /// <summary>Contestant holds case 16 ($500); cases 1-4 are opened and the Banker is calling.</summary>
    public static DealGameEngine AtBankerCall()
    {
        var engine = Start();
        engine.SelectContestantCase(16);
        OpenRound(engine);
        return engine;
    }

    public static (int, decimal, bool, bool) Key(CaseSnapshot c) => (c.CaseNumber, c.Amount, c.IsOpened, c.IsContestantCase);
}

/// <summary>Gives each test its own temporary folder and database file, removed afterwards.</summary>
public abstract class TempFolderTests : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("dond-tests-").FullName;
    private DealDatabaseService? _db;

    protected DealDatabaseService Db
    {
        get
        {
            if (_db is null)
            {
                _db = new DealDatabaseService(Path.Combine(Dir, "test.db"));
                _db.Initialize();
            }
            return _db;
        }
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(Dir, recursive: true);
    }
}
