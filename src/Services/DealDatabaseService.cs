/*
 * Stores the game show's data in a local SQLite file: prize-board presets, saved games, one
 * settings record and a list of contestant applicants. Every public method opens its own
 * connection through OpenConnection and disposes it before returning, so no connection is shared
 * between calls. Initialize creates the tables and seeds the built-in presets, so it has to run
 * before the other methods touch a new database file. Presets keep their slots and round schedule
 * as JSON text, and games keep money as invariant-culture decimal text. Timestamps are written as
 * round-trip "O" strings and parsed back by the Read helpers, which use the current UTC time when
 * a stored string cannot be parsed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using DealOrNoDeal.Models;
using Selvavel.Shared;
using Microsoft.Data.Sqlite;

namespace DealOrNoDeal.Services;

/// <summary>
/// The only instance state is DatabasePath, because each method opens and closes its own
/// connection.
/// </summary>
public sealed class DealDatabaseService : IDealDatabaseService
{
    /// <summary>
    /// One options object serves presets, schedules and settings. Enums are written as names rather
    /// than numbers, and property names match case-insensitively on read, so JSON written with
    /// different casing still loads.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    /// <summary>
    /// _initLock and _sqliteInitialized are static, so the native provider is set up once per
    /// process no matter how many service instances exist.
    /// </summary>
    private static readonly object _initLock = new();
    private static bool _sqliteInitialized;

    public string DatabasePath { get; }

    /// <summary>
    /// A null, empty or whitespace path falls back to dealornodeal.db under Globals.DataDir. The
    /// constructor never opens the database and never creates the schema; Initialize does that.
    /// </summary>
    public DealDatabaseService(string? customDatabasePath = null)
    {
        EnsureSqliteInitialized();

        if (!string.IsNullOrWhiteSpace(customDatabasePath))
        {
            DatabasePath = customDatabasePath;
        }
        else
        {
            Directory.CreateDirectory(Globals.DataDir);
            DatabasePath = Path.Combine(Globals.DataDir, "dealornodeal.db");
        }

        // The parent folder is created so that SQLite's ReadWriteCreate mode can create the file.
        // For a bare file name such as "game.db", GetDirectoryName returns an empty string and no
        // folder is created.
        var dir = Path.GetDirectoryName(DatabasePath);
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }

    /// <summary>
    /// The first check skips the lock once setup has finished. The second check, inside the lock,
    /// stops a thread that passed the first check at the same time from running Init twice.
    /// </summary>
    private static void EnsureSqliteInitialized()
    {
        if (_sqliteInitialized) return;
        lock (_initLock)
        {
            if (_sqliteInitialized) return;
            // Registers the native SQLite library with Microsoft.Data.Sqlite. This must happen
            // before the first connection opens.
            SQLitePCL.Batteries_V2.Init();
            _sqliteInitialized = true;
        }
    }

    /// <summary>
    /// Returns an open connection that the caller owns and must dispose. ReadWriteCreate creates
    /// the file if it is missing.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        };
        var conn = new SqliteConnection(csb.ToString());
        conn.Open();
        using (var cmd = conn.CreateCommand())
        {
            // Many short-lived connections can hit the same file at once, so a locked database
            // makes the call wait up to 3000 ms before failing as busy.
            cmd.CommandText = "PRAGMA busy_timeout = 3000;";
            cmd.ExecuteNonQuery();
        }
        return conn;
    }

    public void Initialize()
    {
        using var conn = OpenConnection();

        using var cmd = conn.CreateCommand();
        // WAL mode is stored in the database file and stays in effect for later connections.
        // foreign_keys is a per-connection setting and applies only to this connection. CREATE
        // TABLE IF NOT EXISTS makes repeated runs harmless, but an existing table is never altered
        // to match these columns. Money columns are TEXT so decimal values keep their exact
        // digits.
        cmd.CommandText = """
            PRAGMA journal_mode = WAL;
            PRAGMA foreign_keys = ON;

            CREATE TABLE IF NOT EXISTS PrizeBoardPresets (
                Id                INTEGER PRIMARY KEY AUTOINCREMENT,
                Name              TEXT    NOT NULL,
                Description       TEXT    NOT NULL DEFAULT '',
                CurrencySymbol    TEXT    NOT NULL DEFAULT '$',
                CaseCount         INTEGER NOT NULL,
                IsDefault         INTEGER NOT NULL DEFAULT 0,
                IsBuiltIn         INTEGER NOT NULL DEFAULT 0,
                SlotsJson         TEXT    NOT NULL,
                RoundScheduleJson TEXT    NOT NULL,
                CreatedUtc        TEXT    NOT NULL,
                UpdatedUtc        TEXT    NOT NULL
            );

            CREATE TABLE IF NOT EXISTS SavedGames (
                Id                   INTEGER PRIMARY KEY AUTOINCREMENT,
                SaveTitle            TEXT    NOT NULL,
                ContestantName       TEXT    NOT NULL DEFAULT '',
                HostName             TEXT    NOT NULL DEFAULT 'Guest DJ',
                VenueName            TEXT    NOT NULL DEFAULT '',
                PresetId             INTEGER NULL,
                PresetName           TEXT    NOT NULL DEFAULT '',
                CurrencySymbol       TEXT    NOT NULL DEFAULT '$',
                CaseCount            INTEGER NOT NULL DEFAULT 26,
                Outcome              INTEGER NOT NULL DEFAULT 0,
                CurrentPhase         INTEGER NOT NULL DEFAULT 0,
                ContestantCaseNumber INTEGER NULL,
                ContestantCaseValue  TEXT    NULL,
                FinalPayout          TEXT    NULL,
                HighestBankerOffer   TEXT    NULL,
                RoundsPlayed         INTEGER NOT NULL DEFAULT 0,
                CasesOpenedCount     INTEGER NOT NULL DEFAULT 0,
                Notes                TEXT    NOT NULL DEFAULT '',
                SnapshotJson         TEXT    NOT NULL,
                StartedUtc           TEXT    NOT NULL,
                UpdatedUtc           TEXT    NOT NULL,
                CompletedUtc         TEXT    NULL
            );

            CREATE INDEX IF NOT EXISTS IX_SavedGames_UpdatedUtc ON SavedGames (UpdatedUtc DESC);
            CREATE INDEX IF NOT EXISTS IX_SavedGames_Outcome    ON SavedGames (Outcome);

            CREATE TABLE IF NOT EXISTS AppSettings (
                Key        TEXT PRIMARY KEY,
                ValueJson  TEXT NOT NULL,
                UpdatedUtc TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS ContestantApplicants (
                Id          INTEGER PRIMARY KEY AUTOINCREMENT,
                Name        TEXT    NOT NULL,
                Source      TEXT    NOT NULL DEFAULT 'Host',
                IsEligible  INTEGER NOT NULL DEFAULT 1,
                HasWon      INTEGER NOT NULL DEFAULT 0,
                CreatedUtc  TEXT    NOT NULL
            );
        """;
        cmd.ExecuteNonQuery();

        // A count of zero means a new table, so every built-in preset is inserted with the
        // IsDefault value its factory gives it. Otherwise the existing rows are migrated and only
        // the missing built-ins are added.
        using var cmdCount = conn.CreateCommand();
        cmdCount.CommandText = "SELECT COUNT(*) FROM PrizeBoardPresets;";
        var count = Convert.ToInt64(cmdCount.ExecuteScalar(), CultureInfo.InvariantCulture);

        if (count == 0)
        {
            foreach (var preset in PrizeBoardPreset.CreateBuiltInPresets())
            {
                SavePresetInternal(conn, preset);
            }
        }
        else
        {
            // SQLite's REPLACE is case-sensitive, so only the exact substrings "-Barrel ", "
            // Barrels " and "-barrel " change, and only in built-in rows. For example, a name
            // "X-Barrel Y" becomes "X-Case Y". The second statement renames one exact old name.
            // Both run before the name scan below so that the scan sees the migrated names.
            using var updNames = conn.CreateCommand();
            updNames.CommandText = """
                UPDATE PrizeBoardPresets
                SET Name = REPLACE(REPLACE(Name, '-Barrel ', '-Case '), ' Barrels ', ' Cases '),
                    Description = REPLACE(Description, '-barrel ', '-case ')
                WHERE IsBuiltIn = 1
                  AND (Name LIKE '%Barrel%' OR Description LIKE '%-barrel %');

                UPDATE PrizeBoardPresets
                SET Name = 'Mulligan''s Game - 26 cases ($1 - $1000)'
                WHERE IsBuiltIn = 1 AND Name = 'Mulligan''s Game';
            """;
            updNames.ExecuteNonQuery();

            // Names are compared case-insensitively, so a stored name that differs from a built-in
            // only in letter case counts as present and is not inserted again.
            var existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmdNames = conn.CreateCommand())
            {
                cmdNames.CommandText = "SELECT Name FROM PrizeBoardPresets;";
                using var readNames = cmdNames.ExecuteReader();
                while (readNames.Read())
                {
                    existingNames.Add(readNames.GetString(0));
                }
            }

            foreach (var preset in PrizeBoardPreset.CreateBuiltInPresets())
            {
                if (!existingNames.Contains(preset.Name))
                {
                    // A built-in added to an existing table must not become the default.
                    // SavePresetInternal clears IsDefault on every row whenever it saves a default
                    // preset, which would remove the user's chosen default.
                    preset.IsDefault = false;
                    SavePresetInternal(conn, preset);
                }
            }
        }
    }

    /// <summary>
    /// Rows come back with the default first, then built-ins, then alphabetical order.
    /// GetActiveDefaultPreset relies on this order when no row is flagged as default.
    /// </summary>
    public List<PrizeBoardPreset> GetAllPresets()
    {
        var list = new List<PrizeBoardPreset>();
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT Id, Name, Description, CurrencySymbol, CaseCount, IsDefault, IsBuiltIn,
                   SlotsJson, RoundScheduleJson, CreatedUtc, UpdatedUtc
            FROM PrizeBoardPresets
            ORDER BY IsDefault DESC, IsBuiltIn DESC, Name ASC;
        """;
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(ReadPreset(r));
        }
        return list;
    }

    public PrizeBoardPreset? GetPresetById(long id)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT Id, Name, Description, CurrencySymbol, CaseCount, IsDefault, IsBuiltIn,
                   SlotsJson, RoundScheduleJson, CreatedUtc, UpdatedUtc
            FROM PrizeBoardPresets
            WHERE Id = $id;
        """;
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadPreset(r) : null;
    }

    /// <summary>
    /// Falls back in three steps: the flagged default, then the first preset in GetAllPresets
    /// order, and, only when the table is empty, the first built-in, which is inserted so the
    /// returned object has a real Id.
    /// </summary>
    public PrizeBoardPreset GetActiveDefaultPreset()
    {
        var presets = GetAllPresets();
        var preset = presets.FirstOrDefault(p => p.IsDefault) ?? presets.FirstOrDefault();
        if (preset != null) return preset;

        var builtIn = PrizeBoardPreset.CreateBuiltInPresets()[0];
        builtIn.Id = SavePreset(builtIn);
        return builtIn;
    }

    /// <summary>
    /// Returns the row Id. When a new preset is inserted, the new Id is also written back into
    /// preset.Id.
    /// </summary>
    public long SavePreset(PrizeBoardPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);

        using var conn = OpenConnection();

        return SavePresetInternal(conn, preset);
    }

    /// <summary>
    /// Changes the passed preset in place before writing it. Slots are sorted by Amount, negative
    /// amounts become 0, labels are trimmed and SortOrder is renumbered from 0. For example,
    /// amounts 500, -5, 1 become 0, 1, 500 with SortOrder 0, 1, 2. The CaseCount column is always
    /// written from Slots.Count, never from the preset's own CaseCount.
    /// </summary>
    private static long SavePresetInternal(SqliteConnection conn, PrizeBoardPreset preset)
    {
        preset.Slots = preset.Slots.OrderBy(s => s.Amount)
            .Select((s, i) => new PrizeSlotDefinition
            {
                SortOrder = i,
                Amount = Math.Max(0, s.Amount),
                CustomLabel = s.CustomLabel?.Trim() ?? string.Empty
            })
            .ToList();

        // A missing or empty schedule is rebuilt from the normalized slot count, so a stored row
        // never has an empty schedule.
        if (preset.RoundSchedule == null || preset.RoundSchedule.Count == 0)
        {
            preset.RoundSchedule = PrizeBoardPreset.BuildDefaultRoundSchedule(preset.Slots.Count);
        }

        var slotsJson = JsonSerializer.Serialize(preset.Slots, JsonOptions);
        var scheduleJson = JsonSerializer.Serialize(preset.RoundSchedule, JsonOptions);
        var nowUtc = DateTime.UtcNow;
        preset.UpdatedUtc = nowUtc;

        // Clearing the other defaults and writing this row happen in one transaction, so an
        // exception before Commit rolls both back when the transaction is disposed. Each command
        // must be given the transaction explicitly, because Microsoft.Data.Sqlite rejects commands
        // that leave it out while a transaction is open.
        using var trans = conn.BeginTransaction();
        if (preset.IsDefault)
        {
            using var clearCmd = conn.CreateCommand();
            clearCmd.Transaction = trans;
            clearCmd.CommandText = "UPDATE PrizeBoardPresets SET IsDefault = 0;";
            clearCmd.ExecuteNonQuery();
        }

        // A positive Id means update. If no row has that Id, nothing changes and the method still
        // returns preset.Id without inserting. IsBuiltIn and CreatedUtc are not in the SET list,
        // so they keep the values from the first insert.
        if (preset.Id > 0)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = trans;
            cmd.CommandText = """
                UPDATE PrizeBoardPresets
                SET Name = $name,
                    Description = $desc,
                    CurrencySymbol = $cur,
                    CaseCount = $cnt,
                    IsDefault = $def,
                    SlotsJson = $slots,
                    RoundScheduleJson = $sched,
                    UpdatedUtc = $upd
                WHERE Id = $id;
            """;
            cmd.Parameters.AddWithValue("$id", preset.Id);
            cmd.Parameters.AddWithValue("$name", preset.Name.Trim());
            cmd.Parameters.AddWithValue("$desc", preset.Description?.Trim() ?? string.Empty);
            cmd.Parameters.AddWithValue("$cur", string.IsNullOrWhiteSpace(preset.CurrencySymbol) ? "$" : preset.CurrencySymbol.Trim());
            cmd.Parameters.AddWithValue("$cnt", preset.Slots.Count);
            cmd.Parameters.AddWithValue("$def", preset.IsDefault ? 1 : 0);
            cmd.Parameters.AddWithValue("$slots", slotsJson);
            cmd.Parameters.AddWithValue("$sched", scheduleJson);
            cmd.Parameters.AddWithValue("$upd", nowUtc.ToString("O"));
            cmd.ExecuteNonQuery();
            trans.Commit();
            return preset.Id;
        }

        // On insert, CreatedUtc and UpdatedUtc share one timestamp. ExecuteScalar returns the
        // value from the trailing SELECT, because the INSERT returns no rows. last_insert_rowid
        // reads this connection's most recent insert, so it is the new Id.
        preset.CreatedUtc = nowUtc;
        using var ins = conn.CreateCommand();
        ins.Transaction = trans;
        ins.CommandText = """
            INSERT INTO PrizeBoardPresets
                (Name, Description, CurrencySymbol, CaseCount, IsDefault, IsBuiltIn, SlotsJson, RoundScheduleJson, CreatedUtc, UpdatedUtc)
            VALUES
                ($name, $desc, $cur, $cnt, $def, $builtin, $slots, $sched, $cre, $upd);
            SELECT last_insert_rowid();
        """;
        ins.Parameters.AddWithValue("$name", preset.Name.Trim());
        ins.Parameters.AddWithValue("$desc", preset.Description?.Trim() ?? string.Empty);
        ins.Parameters.AddWithValue("$cur", string.IsNullOrWhiteSpace(preset.CurrencySymbol) ? "$" : preset.CurrencySymbol.Trim());
        ins.Parameters.AddWithValue("$cnt", preset.Slots.Count);
        ins.Parameters.AddWithValue("$def", preset.IsDefault ? 1 : 0);
        ins.Parameters.AddWithValue("$builtin", preset.IsBuiltIn ? 1 : 0);
        ins.Parameters.AddWithValue("$slots", slotsJson);
        ins.Parameters.AddWithValue("$sched", scheduleJson);
        ins.Parameters.AddWithValue("$cre", nowUtc.ToString("O"));
        ins.Parameters.AddWithValue("$upd", nowUtc.ToString("O"));
        var newId = Convert.ToInt64(ins.ExecuteScalar(), CultureInfo.InvariantCulture);
        preset.Id = newId;
        trans.Commit();
        return newId;
    }

    /// <summary>
    /// Clears every default flag and sets one inside a transaction, so readers never see two
    /// defaults. If presetId matches no row, every preset is left without a default, and
    /// GetActiveDefaultPreset then uses the first preset in list order.
    /// </summary>
    public void SetDefaultPreset(long presetId)
    {
        using var conn = OpenConnection();
        using var trans = conn.BeginTransaction();

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = trans;
            cmd.CommandText = "UPDATE PrizeBoardPresets SET IsDefault = 0;";
            cmd.ExecuteNonQuery();
        }

        using (var set = conn.CreateCommand())
        {
            set.Transaction = trans;
            set.CommandText = "UPDATE PrizeBoardPresets SET IsDefault = 1, UpdatedUtc = $upd WHERE Id = $id;";
            set.Parameters.AddWithValue("$id", presetId);
            set.Parameters.AddWithValue("$upd", DateTime.UtcNow.ToString("O"));
            set.ExecuteNonQuery();
        }

        trans.Commit();
    }

    /// <summary>
    /// Returns false without deleting when one preset or none remains, so this method never empties
    /// the table. It also returns false when the Id is not found. These statements run without a
    /// transaction.
    /// </summary>
    public bool DeletePreset(long presetId)
    {
        using var conn = OpenConnection();

        using var countCmd = conn.CreateCommand();
        countCmd.CommandText = "SELECT COUNT(*) FROM PrizeBoardPresets;";
        var count = Convert.ToInt64(countCmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        if (count <= 1) return false;

        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM PrizeBoardPresets WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", presetId);
        var rows = cmd.ExecuteNonQuery();
        if (rows > 0)
        {
            using var checkDef = conn.CreateCommand();
            checkDef.CommandText = "SELECT COUNT(*) FROM PrizeBoardPresets WHERE IsDefault = 1;";
            var defCount = Convert.ToInt64(checkDef.ExecuteScalar(), CultureInfo.InvariantCulture);
            // If the deleted row was the default, the preset with the lowest Id becomes the
            // default. For example, deleting default Id 3 from Ids 1, 2 and 3 makes Id 1 the
            // default.
            if (defCount == 0)
            {
                using var fix = conn.CreateCommand();
                fix.CommandText = "UPDATE PrizeBoardPresets SET IsDefault = 1 WHERE Id = (SELECT Id FROM PrizeBoardPresets ORDER BY Id ASC LIMIT 1);";
                fix.ExecuteNonQuery();
            }
        }
        return rows > 0;
    }

    /// <summary>
    /// UpdatedUtc is stamped on the record before binding, so the caller's object matches the
    /// stored row. A positive Id tries an update first.
    /// </summary>
    public long SaveGame(SavedGameRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        using var conn = OpenConnection();
        record.UpdatedUtc = DateTime.UtcNow;

        if (record.Id > 0)
        {
            using var upd = conn.CreateCommand();
            upd.CommandText = """
                UPDATE SavedGames
                SET SaveTitle = $title,
                    ContestantName = $contestant,
                    HostName = $host,
                    VenueName = $venue,
                    PresetId = $presetId,
                    PresetName = $presetName,
                    CurrencySymbol = $cur,
                    CaseCount = $caseCount,
                    Outcome = $outcome,
                    CurrentPhase = $phase,
                    ContestantCaseNumber = $caseNum,
                    ContestantCaseValue = $caseVal,
                    FinalPayout = $payout,
                    HighestBankerOffer = $highOffer,
                    RoundsPlayed = $rounds,
                    CasesOpenedCount = $opened,
                    Notes = $notes,
                    SnapshotJson = $snap,
                    UpdatedUtc = $upd,
                    CompletedUtc = $comp
                WHERE Id = $id;
            """;
            BindSavedGameParameters(upd, record);
            upd.Parameters.AddWithValue("$id", record.Id);
            // When the update touches no row, for example because the save was deleted elsewhere,
            // Id is reset to 0 and the record is inserted again as a new row with a new Id.
            if (upd.ExecuteNonQuery() > 0) return record.Id;
            record.Id = 0;
        }

        // An unset StartedUtc, meaning default(DateTime), takes the save time. StartedUtc is
        // written only on insert because the UPDATE statement does not include it, so it never
        // changes after the first save.
        if (record.StartedUtc == default)
        {
            record.StartedUtc = record.UpdatedUtc;
        }

        using var ins = conn.CreateCommand();
        ins.CommandText = """
            INSERT INTO SavedGames
                (SaveTitle, ContestantName, HostName, VenueName, PresetId, PresetName, CurrencySymbol,
                 CaseCount, Outcome, CurrentPhase, ContestantCaseNumber, ContestantCaseValue,
                 FinalPayout, HighestBankerOffer, RoundsPlayed, CasesOpenedCount, Notes,
                 SnapshotJson, StartedUtc, UpdatedUtc, CompletedUtc)
            VALUES
                ($title, $contestant, $host, $venue, $presetId, $presetName, $cur,
                 $caseCount, $outcome, $phase, $caseNum, $caseVal,
                 $payout, $highOffer, $rounds, $opened, $notes,
                 $snap, $started, $upd, $comp);
            SELECT last_insert_rowid();
        """;
        BindSavedGameParameters(ins, record);
        // Bound here rather than in BindSavedGameParameters because only the INSERT statement has
        // a $started placeholder.
        ins.Parameters.AddWithValue("$started", record.StartedUtc.ToString("O"));
        var newId = Convert.ToInt64(ins.ExecuteScalar(), CultureInfo.InvariantCulture);
        record.Id = newId;
        return newId;
    }

    /// <summary>
    /// Binds every parameter shared by the INSERT and UPDATE statements. A blank title, host or
    /// currency is replaced by a default, and a null snapshot is stored as "{}". Enums are stored
    /// as their integer values. Decimals are written with the invariant culture, so 1234.5 is
    /// stored as "1234.5" on any machine, which is the form ReadSavedGame parses. Null optional
    /// values become DBNull, so the column holds SQL NULL.
    /// </summary>
    private static void BindSavedGameParameters(SqliteCommand cmd, SavedGameRecord record)
    {
        cmd.Parameters.AddWithValue("$title", string.IsNullOrWhiteSpace(record.SaveTitle) ? "Deal or No Deal Game" : record.SaveTitle.Trim());
        cmd.Parameters.AddWithValue("$contestant", record.ContestantName?.Trim() ?? string.Empty);
        cmd.Parameters.AddWithValue("$host", string.IsNullOrWhiteSpace(record.HostName) ? "Guest DJ" : record.HostName.Trim());
        cmd.Parameters.AddWithValue("$venue", record.VenueName?.Trim() ?? string.Empty);
        cmd.Parameters.AddWithValue("$presetId", record.PresetId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$presetName", record.PresetName?.Trim() ?? string.Empty);
        cmd.Parameters.AddWithValue("$cur", string.IsNullOrWhiteSpace(record.CurrencySymbol) ? "$" : record.CurrencySymbol.Trim());
        cmd.Parameters.AddWithValue("$caseCount", record.CaseCount);
        cmd.Parameters.AddWithValue("$outcome", (int)record.Outcome);
        cmd.Parameters.AddWithValue("$phase", (int)record.CurrentPhase);
        cmd.Parameters.AddWithValue("$caseNum", record.ContestantCaseNumber ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$caseVal", record.ContestantCaseValue?.ToString(CultureInfo.InvariantCulture) ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$payout", record.FinalPayout?.ToString(CultureInfo.InvariantCulture) ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$highOffer", record.HighestBankerOffer?.ToString(CultureInfo.InvariantCulture) ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$rounds", record.RoundsPlayed);
        cmd.Parameters.AddWithValue("$opened", record.CasesOpenedCount);
        cmd.Parameters.AddWithValue("$notes", record.Notes?.Trim() ?? string.Empty);
        cmd.Parameters.AddWithValue("$snap", record.SnapshotJson ?? "{}");
        cmd.Parameters.AddWithValue("$upd", record.UpdatedUtc.ToString("O"));
        cmd.Parameters.AddWithValue("$comp", record.CompletedUtc.HasValue ? record.CompletedUtc.Value.ToString("O") : DBNull.Value);
    }

    /// <summary>
    /// completedOnly set to null applies no outcome filter, true keeps outcomes 1 to 3, and false
    /// keeps only outcome 0. Only fixed clause text goes into the SQL string; the search term
    /// itself is passed through $q.
    /// </summary>
    public List<SavedGameRecord> GetSavedGames(string? searchQuery = null, bool? completedOnly = null)
    {
        var list = new List<SavedGameRecord>();
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();

        var whereClauses = new List<string>();
        if (completedOnly == true)
        {
            whereClauses.Add("Outcome IN (1, 2, 3)");
        }
        else if (completedOnly == false)
        {
            whereClauses.Add("Outcome = 0");
        }

        if (!string.IsNullOrWhiteSpace(searchQuery))
        {
            whereClauses.Add("(SaveTitle LIKE $q OR ContestantName LIKE $q OR VenueName LIKE $q OR PresetName LIKE $q OR Notes LIKE $q)");
            // The trimmed term is wrapped in % for a contains match. SQLite's LIKE ignores case
            // for ASCII letters.
            cmd.Parameters.AddWithValue("$q", "%" + searchQuery.Trim() + "%");
        }

        var whereStr = whereClauses.Count > 0 ? "WHERE " + string.Join(" AND ", whereClauses) : string.Empty;

        // SnapshotJson is selected as the literal '' so lists do not load full snapshots, and
        // records from this method carry an empty snapshot. GetSavedGameById loads it. Sorting the
        // "O" text gives chronological order because every stored UTC value has the same
        // fixed-width layout.
        cmd.CommandText = $"""
            SELECT Id, SaveTitle, ContestantName, HostName, VenueName, PresetId, PresetName,
                   CurrencySymbol, CaseCount, Outcome, CurrentPhase, ContestantCaseNumber,
                   ContestantCaseValue, FinalPayout, HighestBankerOffer, RoundsPlayed,
                   CasesOpenedCount, Notes, '' AS SnapshotJson, StartedUtc, UpdatedUtc, CompletedUtc
            FROM SavedGames
            {whereStr}
            ORDER BY UpdatedUtc DESC;
        """;

        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(ReadSavedGame(r));
        }
        return list;
    }

    public SavedGameRecord? GetSavedGameById(long id)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT Id, SaveTitle, ContestantName, HostName, VenueName, PresetId, PresetName,
                   CurrencySymbol, CaseCount, Outcome, CurrentPhase, ContestantCaseNumber,
                   ContestantCaseValue, FinalPayout, HighestBankerOffer, RoundsPlayed,
                   CasesOpenedCount, Notes, SnapshotJson, StartedUtc, UpdatedUtc, CompletedUtc
            FROM SavedGames
            WHERE Id = $id;
        """;
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadSavedGame(r) : null;
    }

    public bool DeleteSavedGame(long id)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM SavedGames WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Computes the totals in memory from every save returned by GetSavedGames. A null payout
    /// counts as 0. Because the comparison is strictly greater, ties go to the first game in the
    /// list, which is sorted newest first. TopWinnerName stays "—" unless some completed game paid
    /// more than 0.
    /// </summary>
    public GameHistoryStats GetHistoryStats()
    {
        var games = GetSavedGames();

        var completed = games.Where(g => g.IsCompleted).ToList();
        var inProgress = games.Count(g => g.IsInProgress);

        decimal biggest = 0m;
        decimal total = 0m;
        string topWinner = "—";
        foreach (var g in completed)
        {
            var p = g.FinalPayout ?? 0m;
            total += p;
            if (p > biggest)
            {
                biggest = p;
                topWinner = string.IsNullOrWhiteSpace(g.ContestantName) ? g.SaveTitle : g.ContestantName;
            }
        }

        return new GameHistoryStats
        {
            TotalCompletedGames = completed.Count,
            InProgressSaves = inProgress,
            DealsTaken = completed.Count(g => g.Outcome == GameOutcome.DealAccepted),
            PlayedToEnd = completed.Count(g => g.Outcome is GameOutcome.NoDealKeptCase or GameOutcome.NoDealSwappedCase),
            BiggestPayout = biggest,
            TotalPayouts = total,
            AveragePayout = completed.Count > 0 ? Math.Round(total / completed.Count, 2) : 0m,
            TopWinnerName = topWinner
        };
    }

    /// <summary>
    /// Writes a 15-column header followed by one line per record in the same column order. Text
    /// fields go through Q, numbers use the invariant culture, and a missing nullable value becomes
    /// an empty field.
    /// </summary>
    public string ExportHistoryToCsv(IEnumerable<SavedGameRecord> records)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Id,Date,SaveTitle,Contestant,Host,Venue,Preset,Cases,Outcome,ContestantCase,ContestantCaseValue,FinalPayout,HighestOffer,RoundsPlayed,Notes");
        foreach (var r in records)
        {
            sb.Append(r.Id).Append(',');
            // The date column is converted to the running machine's local time, while all stored
            // times are UTC.
            sb.Append(Q(r.UpdatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))).Append(',');
            sb.Append(Q(r.SaveTitle)).Append(',');
            sb.Append(Q(r.ContestantName)).Append(',');
            sb.Append(Q(r.HostName)).Append(',');
            sb.Append(Q(r.VenueName)).Append(',');
            sb.Append(Q(r.PresetName)).Append(',');
            sb.Append(r.CaseCount).Append(',');
            sb.Append(Q(r.OutcomeLabel)).Append(',');
            sb.Append(r.ContestantCaseNumber?.ToString(CultureInfo.InvariantCulture) ?? "").Append(',');
            sb.Append(r.ContestantCaseValue?.ToString(CultureInfo.InvariantCulture) ?? "").Append(',');
            sb.Append(r.FinalPayout?.ToString(CultureInfo.InvariantCulture) ?? "").Append(',');
            sb.Append(r.HighestBankerOffer?.ToString(CultureInfo.InvariantCulture) ?? "").Append(',');
            sb.Append(r.RoundsPlayed).Append(',');
            sb.AppendLine(Q(r.Notes));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reads the single 'DealSettings' row and repairs the decoded values before returning them.
    /// The repairs are not written back here. When there is no row, the JSON decodes to null, or
    /// parsing throws, the method falls through to a default record that overwrites the stored row.
    /// </summary>
    public DealSettings LoadSettings()
    {
        using (var conn = OpenConnection())
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT ValueJson FROM AppSettings WHERE Key = 'DealSettings';";

            var json = cmd.ExecuteScalar() as string;
            if (!string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    var decoded = JsonSerializer.Deserialize<DealSettings>(json, JsonOptions);
                    if (decoded != null)
                    {
                        if (string.IsNullOrWhiteSpace(decoded.HostName)) decoded.HostName = "Guest DJ";
                        var wcPort = decoded.WebCastPort;
                        // A port outside 1024 to 65535 resets to 8088.
                        if (wcPort < 1024 || wcPort > 65535) decoded.WebCastPort = 8088;
                        // NaN must be tested on its own because NaN <= 0 is false. A value of 0 or
                        // less becomes 2.5, and any other value is clamped, so 20 becomes 15 and
                        // 0.2 becomes 0.5.
                        if (decoded.BadgeAutoRemoveSeconds <= 0 || double.IsNaN(decoded.BadgeAutoRemoveSeconds))
                            decoded.BadgeAutoRemoveSeconds = 2.5;
                        else
                            decoded.BadgeAutoRemoveSeconds = Math.Clamp(decoded.BadgeAutoRemoveSeconds, 0.5, 15);

                        // Exact old wording, compared case-insensitively, is replaced with the
                        // newer text. Any text the user has customized is left alone.
                        if (string.Equals(decoded.WelcomeSubtitle, "Pick Your Bourbon Barrel • Beat The Banker", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(decoded.WelcomeSubtitle, "Pick Your Briefcase • Beat The Banker", StringComparison.OrdinalIgnoreCase))
                        {
                            decoded.WelcomeSubtitle = "Pick Your Case • Beat The Banker";
                        }
                        if (string.Equals(decoded.PreGameEditionBadge, "🥃 BOURBON BARREL EDITION", StringComparison.OrdinalIgnoreCase))
                        {
                            decoded.PreGameEditionBadge = "💼 LIVE GAME SHOW EDITION";
                        }
                        if (string.Equals(decoded.PreGamePromoMessage, "Sign up with your host for a chance to crack open a Bourbon Barrel!", StringComparison.OrdinalIgnoreCase))
                        {
                            decoded.PreGamePromoMessage = "Sign up with your host for a chance to open a Case & Beat The Banker!";
                        }
                        // A null device list from older JSON becomes empty, so callers can
                        // enumerate it without a null check.
                        decoded.SelectedMonitorDeviceNames ??= [];
                        return decoded;
                    }
                }
                catch (Exception ex)
                {
                    Globals.LogError("DealOrNoDeal", "DealDatabaseService.LoadSettings", ex);
                }
            }
        }

        // Runs after the first connection has been disposed. GetActiveDefaultPreset may insert a
        // preset, and SaveSettings opens its own connection.
        var fallback = new DealSettings { ActivePresetId = GetActiveDefaultPreset().Id };
        SaveSettings(fallback);
        return fallback;
    }

    /// <summary>
    /// An upsert on the fixed key, so the table holds at most one settings row.
    /// </summary>
    public void SaveSettings(DealSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO AppSettings (Key, ValueJson, UpdatedUtc)
            VALUES ('DealSettings', $val, $upd)
            ON CONFLICT(Key) DO UPDATE SET ValueJson = excluded.ValueJson, UpdatedUtc = excluded.UpdatedUtc;
        """;
        cmd.Parameters.AddWithValue("$val", JsonSerializer.Serialize(settings, JsonOptions));
        cmd.Parameters.AddWithValue("$upd", DateTime.UtcNow.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Applicants are returned in insertion order by Id. A creation time that cannot be parsed
    /// becomes the current UTC time.
    /// </summary>
    public List<ContestantApplicant> GetApplicants()
    {
        var list = new List<ContestantApplicant>();
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT Id, Name, Source, IsEligible, HasWon, CreatedUtc
            FROM ContestantApplicants
            ORDER BY Id ASC;
        """;
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new ContestantApplicant
            {
                Id = r.GetInt64(0),
                Name = r.GetString(1),
                Source = r.GetString(2),
                IsEligible = r.GetInt32(3) != 0,
                HasWon = r.GetInt32(4) != 0,
                CreatedUtc = DateTime.TryParse(r.GetString(5), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var dt) ? dt : DateTime.UtcNow
            });
        }
        return list;
    }

    /// <summary>
    /// Returns null with alreadyExists false when the name is blank after trimming and ProperCase.
    /// If a name matching case-insensitively already exists, that stored row is returned unchanged
    /// with alreadyExists true and nothing is inserted.
    /// </summary>
    public ContestantApplicant? AddApplicant(string rawName, string source, out bool alreadyExists)
    {
        alreadyExists = false;
        var name = NameFormatting.ProperCase(rawName?.Trim() ?? string.Empty);
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Trimmed again after cutting to 60 characters so that a space at the cut point does not
        // remain at the end.
        if (name.Length > 60) name = name[..60].Trim();

        using var conn = OpenConnection();

        using (var existCmd = conn.CreateCommand())
        {
            existCmd.CommandText = """
                SELECT Id, Name, Source, IsEligible, HasWon, CreatedUtc
                FROM ContestantApplicants
                WHERE LOWER(Name) = LOWER($name)
                LIMIT 1;
            """;
            existCmd.Parameters.AddWithValue("$name", name);
            using var r = existCmd.ExecuteReader();
            if (r.Read())
            {
                alreadyExists = true;
                return new ContestantApplicant
                {
                    Id = r.GetInt64(0),
                    Name = r.GetString(1),
                    Source = r.GetString(2),
                    IsEligible = r.GetInt32(3) != 0,
                    HasWon = r.GetInt32(4) != 0,
                    CreatedUtc = DateTime.TryParse(r.GetString(5), CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out var dt) ? dt : DateTime.UtcNow
                };
            }
        }

        var nowUtc = DateTime.UtcNow;
        // A blank source is stored as "Host", matching the column default.
        var safeSource = string.IsNullOrWhiteSpace(source) ? "Host" : source.Trim();
        using (var ins = conn.CreateCommand())
        {
            ins.CommandText = """
                INSERT INTO ContestantApplicants (Name, Source, IsEligible, HasWon, CreatedUtc)
                VALUES ($name, $src, 1, 0, $created);
                SELECT last_insert_rowid();
            """;
            ins.Parameters.AddWithValue("$name", name);
            ins.Parameters.AddWithValue("$src", safeSource);
            ins.Parameters.AddWithValue("$created", nowUtc.ToString("O"));
            var newId = Convert.ToInt64(ins.ExecuteScalar(), CultureInfo.InvariantCulture);

            // Builds the returned object from the values just written rather than reading the row
            // back.
            return new ContestantApplicant
            {
                Id = newId,
                Name = name,
                Source = safeSource,
                IsEligible = true,
                HasWon = false,
                CreatedUtc = nowUtc
            };
        }
    }

    /// <summary>
    /// ProperCase is applied again, but neither the 60-character cap nor the duplicate check from
    /// AddApplicant is used. A null Source becomes "Host". An unknown Id changes nothing and raises
    /// no error.
    /// </summary>
    public void UpdateApplicant(ContestantApplicant applicant)
    {
        ArgumentNullException.ThrowIfNull(applicant);
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE ContestantApplicants
            SET Name = $name,
                Source = $src,
                IsEligible = $elig,
                HasWon = $won
            WHERE Id = $id;
        """;
        cmd.Parameters.AddWithValue("$name", NameFormatting.ProperCase(applicant.Name?.Trim() ?? string.Empty));
        cmd.Parameters.AddWithValue("$src", applicant.Source ?? "Host");
        cmd.Parameters.AddWithValue("$elig", applicant.IsEligible ? 1 : 0);
        cmd.Parameters.AddWithValue("$won", applicant.HasWon ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", applicant.Id);
        cmd.ExecuteNonQuery();
    }

    public bool DeleteApplicant(long id)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM ContestantApplicants WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// With drawnWinnersOnly set, only rows with HasWon = 1 are removed. Otherwise the whole list
    /// is cleared.
    /// </summary>
    public void ClearApplicants(bool drawnWinnersOnly = false)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = drawnWinnersOnly
            ? "DELETE FROM ContestantApplicants WHERE HasWon = 1;"
            : "DELETE FROM ContestantApplicants;";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Column ordinals follow the SELECT lists in GetAllPresets and GetPresetById. Column 4,
    /// CaseCount, is not read, because the slot list defines the count.
    /// </summary>
    private static PrizeBoardPreset ReadPreset(SqliteDataReader r)
    {
        var slotsJson = r.GetString(7);
        var scheduleJson = r.GetString(8);

        // JSON text "null" deserializes to null and is replaced by an empty list, so Slots and the
        // schedule are never null.
        var slots = JsonSerializer.Deserialize<List<PrizeSlotDefinition>>(slotsJson, JsonOptions)
            ?? new List<PrizeSlotDefinition>();
        var schedule = JsonSerializer.Deserialize<List<int>>(scheduleJson, JsonOptions)
            ?? new List<int>();

        return new PrizeBoardPreset
        {
            Id = r.GetInt64(0),
            Name = r.GetString(1),
            Description = r.GetString(2),
            CurrencySymbol = r.GetString(3),
            IsDefault = r.GetInt32(5) != 0,
            IsBuiltIn = r.GetInt32(6) != 0,
            Slots = slots,
            RoundSchedule = schedule.Count > 0 ? schedule : PrizeBoardPreset.BuildDefaultRoundSchedule(slots.Count),
            CreatedUtc = DateTime.TryParse(r.GetString(9), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var c) ? c : DateTime.UtcNow,
            UpdatedUtc = DateTime.TryParse(r.GetString(10), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var u) ? u : DateTime.UtcNow
        };
    }

    /// <summary>
    /// The 22 ordinals match the column order of both SELECT statements for SavedGames. From the
    /// list query, SnapshotJson arrives as an empty string.
    /// </summary>
    private static SavedGameRecord ReadSavedGame(SqliteDataReader r)
    {
        decimal? ParseDecimal(SqliteDataReader reader, int ordinal)
        {
            if (reader.IsDBNull(ordinal)) return null;
            // A NULL column, or text that does not parse as a number, gives null, so a bad value
            // reads as missing rather than throwing.
            return decimal.TryParse(reader.GetString(ordinal), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : null;
        }

        DateTime ParseDate(string? text) =>
            DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d : DateTime.UtcNow;

        return new SavedGameRecord
        {
            Id = r.GetInt64(0),
            SaveTitle = r.GetString(1),
            ContestantName = r.GetString(2),
            HostName = r.GetString(3),
            VenueName = r.GetString(4),
            PresetId = r.IsDBNull(5) ? null : r.GetInt64(5),
            PresetName = r.GetString(6),
            CurrencySymbol = r.GetString(7),
            CaseCount = r.GetInt32(8),
            Outcome = (GameOutcome)r.GetInt32(9),
            CurrentPhase = (GamePhase)r.GetInt32(10),
            ContestantCaseNumber = r.IsDBNull(11) ? null : r.GetInt32(11),
            ContestantCaseValue = ParseDecimal(r, 12),
            FinalPayout = ParseDecimal(r, 13),
            HighestBankerOffer = ParseDecimal(r, 14),
            RoundsPlayed = r.GetInt32(15),
            CasesOpenedCount = r.GetInt32(16),
            Notes = r.GetString(17),
            SnapshotJson = r.GetString(18),
            StartedUtc = ParseDate(r.GetString(19)),
            UpdatedUtc = ParseDate(r.GetString(20)),
            CompletedUtc = r.IsDBNull(21) ? null : ParseDate(r.GetString(21))
        };
    }

    /// <summary>
    /// Produces one CSV field. A null or empty value gives an empty, unquoted field. Any other
    /// value has its double quotes doubled and is then wrapped in quotes, so She said "hi" becomes
    /// "She said ""hi""". Commas and line breaks inside the value therefore stay within the field.
    /// </summary>
    internal static string Q(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        var escaped = value.Replace("\"", "\"\"");
        return "\"" + escaped + "\"";
    }
}
