/*
 * Exercises DatabaseHelper against a live MySQL server reached through the MySql_UzakMasaustu
 * connection string. It writes values and reads them back both for this machine and by room id.
 * MyRoom reuses the machine's existing room, and a per-run Suffix keeps names from clashing.
 * WithConfig runs a call in a separate AppDomain with an edited configuration file. Db reads
 * columns the helper does not return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UzakMasaustu;
using Xunit;

public class DatabaseHelperTests
{
    /// <summary>
    /// Static, so every test in one run shares the same eight hex characters, while each run gets
    /// new ones.
    /// </summary>
    private static readonly string Suffix = Guid.NewGuid().ToString("N").Substring(0, 8);

    // Bu makinenin kaydı yoksa oluşturulur
    internal static string MyRoom()
    {
        string room = DatabaseHelper.TryGetRoomIdForThisMachine();
        if (string.IsNullOrEmpty(room))
        {
            // Random.Next excludes its upper bound, so this always gives a nine-digit id from
            // 100000000 to 999999999.
            room = new Random().Next(100000000, 1000000000).ToString();
            DatabaseHelper.UpsertRoomIdForThisMachine(room);
        }
        return room;
    }

    [Fact]
    public void RoomIds_AreStoredAndFound()
    {
        string original = MyRoom();
        // A "7" followed by eight digits gives a nine-digit id such as 712345678. It can equal the
        // original room only by chance.
        string room = "7" + new Random().Next(10000000, 99999999);
        try
        {
            DatabaseHelper.UpsertRoomIdForThisMachine(room);

            Assert.Equal(room, DatabaseHelper.TryGetRoomIdForThisMachine());
            Assert.True(DatabaseHelper.RoomIdExists(room));
            // Upserting replaces this machine's row, so the earlier id must no longer exist after
            // the change.
            Assert.False(DatabaseHelper.RoomIdExists(original));
            Assert.False(DatabaseHelper.RoomIdExists(""));
        }
        finally
        {
            // The machine's real room is restored in finally, so later tests calling MyRoom still
            // see it.
            DatabaseHelper.UpsertRoomIdForThisMachine(original);
        }
    }

    [Fact]
    public void Usernames_AreUniqueAndResolveToRoom()
    {
        string room = MyRoom();
        string name = "kullanici_" + Suffix;

        DatabaseHelper.SetUsernameForThisMachine(name);

        Assert.Equal(name, DatabaseHelper.TryGetUsernameForThisMachine());
        Assert.Equal(name, DatabaseHelper.TryGetUsernameByRoomId(room));
        Assert.True(DatabaseHelper.UsernameExists(name));
        Assert.False(DatabaseHelper.IsUsernameAvailable(name));
        Assert.True(DatabaseHelper.IsUsernameAvailable("bos_" + Suffix));
        Assert.False(DatabaseHelper.UsernameExists("bos_" + Suffix));
        Assert.Equal(room, DatabaseHelper.TryGetRoomIdByUsername(name));
        Assert.Null(DatabaseHelper.TryGetRoomIdByUsername("bos_" + Suffix));
    }

    [Fact]
    public void Passwords_AreSetReadAndCleared()
    {
        string room = MyRoom();

        DatabaseHelper.SetPasswordForThisMachine("gizli" + Suffix);
        Assert.Equal("gizli" + Suffix, DatabaseHelper.TryGetPasswordForThisMachine());
        Assert.Equal("gizli" + Suffix, DatabaseHelper.TryGetPasswordByRoomId(room));

        DatabaseHelper.ClearPasswordForThisMachine();
        Assert.Null(DatabaseHelper.TryGetPasswordForThisMachine());
        Assert.Null(DatabaseHelper.TryGetPasswordByRoomId(room));
    }

    [Fact]
    public void Statuses_ForMachineAndRooms()
    {
        string room = MyRoom();

        DatabaseHelper.SetStatusForThisMachine("connection_requested");
        Assert.Equal("connection_requested", DatabaseHelper.GetStatusForThisMachine());

        DatabaseHelper.SetStatusForRoomId(room, "offline");
        Assert.Equal("offline", DatabaseHelper.GetStatusForRoomId(room));
        // "000000000" serves as an id with no row. Such a room gives null here and is left out of
        // the dictionary below.
        Assert.Null(DatabaseHelper.GetStatusForRoomId("000000000"));

        var statuses = DatabaseHelper.GetStatusesForRoomIds(new List<string> { room, "000000000" });
        Assert.Equal(new Dictionary<string, string> { [room] = "offline" }, statuses);
    }

    [Fact]
    public void IpsAndVersion_ForMachineAndRoom()
    {
        string room = MyRoom();

        DatabaseHelper.SetIpsForThisMachine("198.51.100.7", "10.1.2.3");
        DatabaseHelper.SetLocalIpsForThisMachine(new[] { "10.1.2.3", "172.16.0.9" });
        DatabaseHelper.SetAppVersionForThisMachine("9.8.7");

        Assert.Equal("198.51.100.7", DatabaseHelper.TryGetExternalIpForThisMachine());
        Assert.Equal("10.1.2.3", DatabaseHelper.TryGetLocalIpForThisMachine());
        Assert.Equal(new[] { "10.1.2.3", "172.16.0.9" }, DatabaseHelper.TryGetLocalIpsForThisMachine());
        Assert.Equal("198.51.100.7", DatabaseHelper.TryGetExternalIpByRoomId(room));
        Assert.Equal("10.1.2.3", DatabaseHelper.TryGetLocalIpByRoomId(room));
        Assert.Equal(new[] { "10.1.2.3", "172.16.0.9" }, DatabaseHelper.TryGetLocalIpsByRoomId(room));
        Assert.Equal("9.8.7", DatabaseHelper.TryGetAppVersionForThisMachine());
        Assert.Equal("9.8.7", DatabaseHelper.TryGetAppVersionByRoomId(room));
    }

    [Fact]
    public void ConnectionLogs_StartEndAndList()
    {
        string room = MyRoom();
        // A blank target room is refused with -1 instead of a new log id.
        Assert.Equal(-1, DatabaseHelper.LogConnectionStart(room, " "));

        long id = DatabaseHelper.LogConnectionStart(room, "111222333", "ben", "o");
        Assert.True(id > 0);
        Assert.Contains(DatabaseHelper.GetConnectionLogs(room), l => l.Id == id && l.EndTime == null);

        DatabaseHelper.LogConnectionEnd(id, "Test bitti");

        // The same log is found by the target room, with the calling room stored as FromRoomId, so
        // GetConnectionLogs matches either side.
        var log = DatabaseHelper.GetConnectionLogs("111222333").Single(l => l.Id == id);
        Assert.Equal(room, log.FromRoomId);
        Assert.NotNull(log.EndTime);
        Assert.True(log.DurationSeconds >= 0);
        Assert.Equal("Test bitti", Db.Scalar("SELECT disconnection_reason FROM connection_logs WHERE id = @p", id));
    }

    [Fact]
    public void CheckConnection_TrueOnServer_FalseWhereNoneListens()
    {
        Assert.True(DatabaseHelper.CheckConnection());

        // Kapalı bir porta işaret eden ikinci bir ayar dosyası
        Assert.False((bool)WithConfig(c => c.Replace("Port=3306", "Port=1"),
            () => AppDomain.CurrentDomain.SetData("sonuc", DatabaseHelper.CheckConnection())));
    }

    [Fact]
    public void ExistingDatabase_IsEnough_WithoutCreateDatabaseRight()
    {
        string room = MyRoom();

        // Yalnız tablolarda yetkili, veritabanı oluşturamayan bir kullanıcı
        Assert.Equal(0, Proc.Exec("mysql", "-uroot", @"CREATE USER IF NOT EXISTS 'uzak_sinirli'@'127.0.0.1' IDENTIFIED BY 'sinirli123';
            GRANT SELECT, INSERT, UPDATE, DELETE, CREATE, ALTER, INDEX ON uzakmasaustu.room_ids TO 'uzak_sinirli'@'127.0.0.1';"));

        Assert.Equal(room, WithConfig(c => Regex.Replace(c, "User ID=[^;]*;Password=[^;]*", "User ID=uzak_sinirli;Password=sinirli123"),
            () => AppDomain.CurrentDomain.SetData("sonuc", DatabaseHelper.TryGetRoomIdForThisMachine())));
    }

    // Değiştirilmiş bir ayar dosyasıyla ayrı bir AppDomain'de çalışır; "sonuc" verisini döner
    private static object WithConfig(Func<string, string> edit, CrossAppDomainDelegate call)
    {
        string config = Path.GetTempFileName();
        // Only the copy is edited. The current domain keeps its original configuration.
        File.WriteAllText(config, edit(File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile)));
        // The same ApplicationBase lets the new domain load the test and app assemblies, while
        // ConfigurationManager there reads the edited file.
        var domain = AppDomain.CreateDomain("ayar", null, new AppDomainSetup
        {
            ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
            ConfigurationFile = config
        });
        try
        {
            domain.DoCallBack(call);
            return domain.GetData("sonuc");
        }
        finally
        {
            // Unloading in finally frees the domain even when the callback throws.
            AppDomain.Unload(domain);
        }
    }
}

/// <summary>Testlerin doğrudan sorguları (parametreli).</summary>
public static class Db
{
    public static object Scalar(string sql, params object[] values)
    {
        var builder = new MySql.Data.MySqlClient.MySqlConnectionStringBuilder(
            System.Configuration.ConfigurationManager.ConnectionStrings["MySql_UzakMasaustu"].ConnectionString);
        using (var conn = new MySql.Data.MySqlClient.MySqlConnection(builder.ConnectionString))
        using (var cmd = conn.CreateCommand())
        {
            conn.Open();
            cmd.CommandText = sql;
            // Parameters are named @p, @p1, @p2 and so on. For example, values (5, "x") bind @p=5
            // and @p1="x". A new connection is opened and closed on every call.
            for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue(i == 0 ? "@p" : "@p" + i, values[i]);
            return cmd.ExecuteScalar();
        }
    }
}
