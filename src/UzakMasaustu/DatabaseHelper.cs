/*
 * Stores one row per machine key in a MySQL table holding room id, username, password, status, IP
 * addresses and app version, plus a separate table of connection start and end events. Every
 * public method builds a connection string from the app.config entry or the built-in constants,
 * runs EnsureDatabaseAndTable (or EnsureConnectionLogsTable) first, then opens its own connection,
 * runs one or two parameterized statements and disposes the connection. "This machine" always
 * means the row whose machine_key equals GetMachineKey(), a hash of machine name and Windows user
 * name. Readers whose names begin with Try or Get return null, false or an empty collection on any
 * failure. The writers for room id, password, username, IPs and app version log and rethrow
 * instead, while the status setters only log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MySql.Data.MySqlClient;

namespace UzakMasaustu
{
    /// <summary>
    /// Has no mutable static fields, only constants and computed properties. No connection is kept
    /// between calls, so each method call pays for the schema check and for its own connection
    /// open.
    /// </summary>
    public static class DatabaseHelper
    {
        // Default fallback when app.config is missing or unreadable
        private const string DefaultServer = "203.0.113.10";
        private const string DefaultUser = "YOUR_DB_USER";
        private const string DefaultPassword = "YOUR_DB_PASSWORD";
        /// <summary>
        /// Database name used in two places when config gives none: the fallback connection string
        /// and GetTargetDatabaseName. Both places must agree, because CREATE DATABASE and the
        /// INFORMATION_SCHEMA lookups use the latter.
        /// </summary>
        private const string DefaultDbName = "uzakmasaustu";
        /// <summary>
        /// Interpolated inside backticks into every room statement, because identifiers cannot be
        /// passed as parameters. The unique index name checked and created in
        /// EnsureDatabaseAndTable is a fixed literal and is not derived from this constant.
        /// </summary>
        private const string TableName = "room_ids";
        /// <summary>
        /// Used only by the connection-log methods in the region at the end of the class. That
        /// table is created lazily by EnsureConnectionLogsTable, separately from the room table.
        /// </summary>
        private const string ConnectionLogsTableName = "connection_logs";

        /// <summary>
        /// Has no database selected. The config path blanks Database and the fallback never sets
        /// it. This lets CREATE DATABASE and CheckConnection run before the target database exists.
        /// The property re-reads config on every access.
        /// </summary>
        private static string RootConnectionString => BuildConnectionString(false);
        /// <summary>
        /// Selects the target database so that unqualified table names in every query resolve. Like
        /// RootConnectionString, it is rebuilt from config on each access, so a config change is
        /// seen on the next call without caching.
        /// </summary>
        private static string DbConnectionString => BuildConnectionString(true);

        /// <summary>
        /// Returns a connection string in one of two ways. The first is the parsed config entry
        /// with SSL mode and public key retrieval forced. The second, used when the entry is
        /// missing or blank or any step throws, is a string built from the Default constants on
        /// port 3306. The useDatabase flag decides whether a database is named.
        /// </summary>
        private static string BuildConnectionString(bool useDatabase)
        {
            // Prefer App.config connection string if present
            try
            {
                // A missing entry yields null through the ?. operator rather than an exception. A
                // missing or unreadable config file surfaces as an exception, which the empty
                // catch below turns into the fallback path.
                var cfgConn = System.Configuration.ConfigurationManager
                    .ConnectionStrings["MySql_UzakMasaustu"]?.ConnectionString;
                if (!string.IsNullOrWhiteSpace(cfgConn))
                {
                    // MySqlConnectionStringBuilder throws on a malformed string or an unknown
                    // keyword. That also lands in the catch, so a bad config entry silently
                    // switches to the fallback server instead of failing.
                    var parsed = new MySqlConnectionStringBuilder(cfgConn);
                    // These two settings are overwritten regardless of what the config entry
                    // specifies, so they cannot be changed from app.config.
                    parsed.SslMode = MySqlSslMode.Preferred;
                    parsed.AllowPublicKeyRetrieval = true;
                    if (!useDatabase)
                        parsed.Database = string.Empty; // database is created on demand
                    return parsed.ConnectionString;
                }
            }
            catch
            {
                // Will fall through to hard fallback
            }

            // Hard fallback (should rarely be needed if app.config present)
            var fallback = new MySqlConnectionStringBuilder
            {
                Server = DefaultServer,
                Port = 3306,
                UserID = DefaultUser,
                Password = DefaultPassword,
                SslMode = MySqlSslMode.Preferred,
                AllowPublicKeyRetrieval = true
            };
            // The root variant of the fallback leaves Database unset, matching the config path
            // where Database is cleared for the root string.
            if (useDatabase)
                fallback.Database = DefaultDbName;
            return fallback.ConnectionString;
        }

        /// <summary>
        /// Brings the schema up to date in two phases. Phase one uses the root connection to create
        /// the database if permitted. Phase two creates the room table and then adds any missing
        /// columns and the username unique index. Each step is guarded by IF NOT EXISTS or an
        /// INFORMATION_SCHEMA check, so repeated calls change nothing once the schema is complete.
        /// Open failures and CREATE TABLE failures propagate to the caller.
        /// </summary>
        private static void EnsureDatabaseAndTable()
        {
            // Create database if it doesn't exist
            using (var conn = new MySqlConnection(RootConnectionString))
            {
                try
                {
                    // Failure here is logged and rethrown, so callers whose own try wraps this
                    // call return null or false. Callers that call it outside their try, such as
                    // UpsertRoomIdForThisMachine, let the exception escape without their own log
                    // line.
                    conn.Open();
                }
                catch (Exception ex)
                {
                    try { System.Diagnostics.Debug.WriteLine($"[DB] Root connection failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                    throw;
                }

                // Veritabanı oluşturmaya çalış; yetki varsa oluşturur, yoksa önceden var olmalıdır
                using (var cmd = conn.CreateCommand())
                {
                    // determine target database name from app.config or fallback
                    var targetDb = GetTargetDatabaseName();
                    // The database name is interpolated between backticks because identifiers
                    // cannot be bound as parameters. Its value comes only from config or
                    // DefaultDbName. utf8mb4 is chosen at database level so new tables default to
                    // it.
                    cmd.CommandText = $"CREATE DATABASE IF NOT EXISTS `{targetDb}` CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;";
                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        // Yetki yoksa veritabanı önceden var olmalıdır; yoksa aşağıdaki bağlantı hata verir
                        try { System.Diagnostics.Debug.WriteLine($"[DB] CREATE DATABASE attempt failed or not permitted: {ex.GetType().Name} - {ex.Message}"); } catch { }
                    }
                }
            }

            // Create table if it doesn't exist
            using (var conn = new MySqlConnection(DbConnectionString))
            {
                try
                {
                    // Opening with a named database fails when that database is absent. This is
                    // where a refused CREATE DATABASE in phase one finally surfaces as an
                    // exception.
                    conn.Open();
                }
                catch (Exception ex)
                {
                    try { System.Diagnostics.Debug.WriteLine($"[DB] DB connection failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                    throw;
                }

                using (var cmd = conn.CreateCommand())
                {
                    // machine_key is the primary key, so each machine key has at most one row.
                    // Every INSERT ... ON DUPLICATE KEY UPDATE in this class relies on that key to
                    // turn a second write into an update. room_id has no unique constraint, so
                    // several rows may share one. status defaults to 'offline' for newly inserted
                    // rows.
                    cmd.CommandText = $@"CREATE TABLE IF NOT EXISTS `{TableName}` (
                        `machine_key` VARCHAR(255) NOT NULL,
                        `room_id` VARCHAR(32) NOT NULL,
                        `username` VARCHAR(64) NULL,
                        `status` VARCHAR(64) NULL DEFAULT 'offline',
                        `created_at` TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,
                        `updated_at` TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
                        PRIMARY KEY (`machine_key`)
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;";
                    try
                    {
                        // Unlike the column upgrades below, a failure to create the table is
                        // rethrown, because no later query can work without it.
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try { System.Diagnostics.Debug.WriteLine($"[DB] CREATE TABLE failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                        throw;
                    }
                }

                // Ensure 'username' column exists (for upgrades)
                try
                {
                    // This and each following check run inside one try whose catch is empty. If
                    // any lookup or ALTER throws, for instance for lack of ALTER privilege, the
                    // remaining checks in this call are not reached and the method still returns
                    // normally. The next call tries again from the first check.
                    using (var checkCmd = conn.CreateCommand())
                    {
                        // COUNT(*) over INFORMATION_SCHEMA.COLUMNS is 1 when the column exists and
                        // 0 otherwise. The schema is filtered by GetTargetDatabaseName(), so a
                        // same-named table in another database is not counted.
                        checkCmd.CommandText = @"SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS 
                                                   WHERE TABLE_SCHEMA = @db AND TABLE_NAME = @tbl AND COLUMN_NAME = 'username'";
                        checkCmd.Parameters.Add(new MySqlParameter("@db", MySqlDbType.VarChar) { Value = GetTargetDatabaseName() });
                        checkCmd.Parameters.Add(new MySqlParameter("@tbl", MySqlDbType.VarChar) { Value = TableName });
                        // ExecuteScalar returns the count boxed as a 64-bit integer.
                        // Convert.ToInt32 narrows it, which cannot overflow for a count of at most
                        // one column.
                        var exists = Convert.ToInt32(checkCmd.ExecuteScalar()) > 0;
                        if (!exists)
                        {
                            using (var alter = conn.CreateCommand())
                            {
                                // Added as nullable, so rows that existed before the upgrade get
                                // NULL usernames. That keeps them clear of the unique index
                                // created at the end of this method.
                                alter.CommandText = $"ALTER TABLE `{TableName}` ADD COLUMN `username` VARCHAR(64) NULL";
                                alter.ExecuteNonQuery();
                            }
                        }
                    }

                    // ensure status column exists (for upgrades)
                    using (var checkCmd = conn.CreateCommand())
                    {
                        checkCmd.CommandText = @"SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS 
                                                       WHERE TABLE_SCHEMA = @db AND TABLE_NAME = @tbl AND COLUMN_NAME = 'status'";
                        checkCmd.Parameters.Add(new MySqlParameter("@db", MySqlDbType.VarChar) { Value = GetTargetDatabaseName() });
                        checkCmd.Parameters.Add(new MySqlParameter("@tbl", MySqlDbType.VarChar) { Value = TableName });
                        var exists = Convert.ToInt32(checkCmd.ExecuteScalar()) > 0;
                        if (!exists)
                        {
                            using (var alter = conn.CreateCommand())
                            {
                                // The DEFAULT fills existing rows with 'offline' as well, matching
                                // the column definition in CREATE TABLE. Status readers therefore
                                // see 'offline' rather than NULL for upgraded rows.
                                alter.CommandText = $"ALTER TABLE `{TableName}` ADD COLUMN `status` VARCHAR(64) NULL DEFAULT 'offline'";
                                alter.ExecuteNonQuery();
                            }
                        }
                    }

                    // ensure password column exists (for upgrades)
                    using (var checkCmd = conn.CreateCommand())
                    {
                        checkCmd.CommandText = @"SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS 
                                                         WHERE TABLE_SCHEMA = @db AND TABLE_NAME = @tbl AND COLUMN_NAME = 'password'";
                        checkCmd.Parameters.Add(new MySqlParameter("@db", MySqlDbType.VarChar) { Value = GetTargetDatabaseName() });
                        checkCmd.Parameters.Add(new MySqlParameter("@tbl", MySqlDbType.VarChar) { Value = TableName });
                        var exists = Convert.ToInt32(checkCmd.ExecuteScalar()) > 0;
                        if (!exists)
                        {
                            using (var alter = conn.CreateCommand())
                            {
                                // Nullable, so NULL means no password. ClearPasswordForThisMachine
                                // writes NULL explicitly, and the readers return null for it.
                                alter.CommandText = $"ALTER TABLE `{TableName}` ADD COLUMN `password` VARCHAR(128) NULL";
                                alter.ExecuteNonQuery();
                            }
                        }
                    }

                    // ensure external_ip column exists (for upgrades)
                    using (var checkCmd = conn.CreateCommand())
                    {
                        checkCmd.CommandText = @"SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS 
                                                           WHERE TABLE_SCHEMA = @db AND TABLE_NAME = @tbl AND COLUMN_NAME = 'external_ip'";
                        checkCmd.Parameters.Add(new MySqlParameter("@db", MySqlDbType.VarChar) { Value = GetTargetDatabaseName() });
                        checkCmd.Parameters.Add(new MySqlParameter("@tbl", MySqlDbType.VarChar) { Value = TableName });
                        var exists = Convert.ToInt32(checkCmd.ExecuteScalar()) > 0;
                        if (!exists)
                        {
                            using (var alter = conn.CreateCommand())
                            {
                                // 45 characters is the longest textual form of an IPv6 address, so
                                // either address family fits. SetIpsForThisMachine stores an empty
                                // string, not NULL, when given null.
                                alter.CommandText = $"ALTER TABLE `{TableName}` ADD COLUMN `external_ip` VARCHAR(45) NULL";
                                alter.ExecuteNonQuery();
                            }
                        }
                    }

                    // ensure local_ip column exists (for upgrades - for backward compatibility)
                    using (var checkCmd = conn.CreateCommand())
                    {
                        checkCmd.CommandText = @"SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS 
                                                        WHERE TABLE_SCHEMA = @db AND TABLE_NAME = @tbl AND COLUMN_NAME = 'local_ip'";
                        checkCmd.Parameters.Add(new MySqlParameter("@db", MySqlDbType.VarChar) { Value = GetTargetDatabaseName() });
                        checkCmd.Parameters.Add(new MySqlParameter("@tbl", MySqlDbType.VarChar) { Value = TableName });
                        var exists = Convert.ToInt32(checkCmd.ExecuteScalar()) > 0;
                        if (!exists)
                        {
                            using (var alter = conn.CreateCommand())
                            {
                                alter.CommandText = $"ALTER TABLE `{TableName}` ADD COLUMN `local_ip` VARCHAR(45) NULL";
                                alter.ExecuteNonQuery();
                            }
                        }
                    }

                    // ensure local_ips column exists (for upgrades - stores all LAN IPs)
                    using (var checkCmd = conn.CreateCommand())
                    {
                        checkCmd.CommandText = @"SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS 
                                                         WHERE TABLE_SCHEMA = @db AND TABLE_NAME = @tbl AND COLUMN_NAME = 'local_ips'";
                        checkCmd.Parameters.Add(new MySqlParameter("@db", MySqlDbType.VarChar) { Value = GetTargetDatabaseName() });
                        checkCmd.Parameters.Add(new MySqlParameter("@tbl", MySqlDbType.VarChar) { Value = TableName });
                        var exists = Convert.ToInt32(checkCmd.ExecuteScalar()) > 0;
                        if (!exists)
                        {
                            using (var alter = conn.CreateCommand())
                            {
                                // TEXT rather than VARCHAR because it holds a comma-joined list of
                                // any length. SetLocalIpsForThisMachine writes it and the two
                                // TryGetLocalIps readers split it back.
                                alter.CommandText = $"ALTER TABLE `{TableName}` ADD COLUMN `local_ips` TEXT NULL";
                                alter.ExecuteNonQuery();
                            }
                        }
                    }

                    // ensure app_version column exists (for upgrades)
                    using (var checkCmd = conn.CreateCommand())
                    {
                        checkCmd.CommandText = @"SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS 
                                                           WHERE TABLE_SCHEMA = @db AND TABLE_NAME = @tbl AND COLUMN_NAME = 'app_version'";
                        checkCmd.Parameters.Add(new MySqlParameter("@db", MySqlDbType.VarChar) { Value = GetTargetDatabaseName() });
                        checkCmd.Parameters.Add(new MySqlParameter("@tbl", MySqlDbType.VarChar) { Value = TableName });
                        var exists = Convert.ToInt32(checkCmd.ExecuteScalar()) > 0;
                        if (!exists)
                        {
                            using (var alter = conn.CreateCommand())
                            {
                                alter.CommandText = $"ALTER TABLE `{TableName}` ADD COLUMN `app_version` VARCHAR(32) NULL";
                                alter.ExecuteNonQuery();
                            }
                        }
                    }

                    // try to create unique index on username if it doesn't already exist
                    using (var checkCmd = conn.CreateCommand())
                    {
                        // INFORMATION_SCHEMA.STATISTICS has one row per indexed column per index.
                        // Any count above zero means an index with this name already exists on the
                        // table.
                        checkCmd.CommandText = @"SELECT COUNT(1) FROM INFORMATION_SCHEMA.STATISTICS 
                                                  WHERE TABLE_SCHEMA = @db AND TABLE_NAME = @tbl 
                                                    AND INDEX_NAME = 'ux_room_ids_username'";
                        checkCmd.Parameters.Add(new MySqlParameter("@db", MySqlDbType.VarChar) { Value = GetTargetDatabaseName() });
                        checkCmd.Parameters.Add(new MySqlParameter("@tbl", MySqlDbType.VarChar) { Value = TableName });
                        var idxExists = Convert.ToInt32(checkCmd.ExecuteScalar()) > 0;
                        if (!idxExists)
                        {
                            using (var idxCmd = conn.CreateCommand())
                            {
                                // A unique index in MySQL permits any number of NULLs, so rows
                                // without a username never conflict. If two rows already share a
                                // non-null username, creation fails. The empty catch on the next
                                // line ignores that failure, and later calls retry it.
                                idxCmd.CommandText = $"CREATE UNIQUE INDEX `ux_room_ids_username` ON `{TableName}` (`username`)";
                                try { idxCmd.ExecuteNonQuery(); } catch { }
                            }
                        }
                    }
                }
                catch { }
            }
        }

        // helper for code that wants to confirm username column exists before querying
        private static bool UsernameColumnExists(MySqlConnection conn)
        {
            // Uses the caller's already open connection and does not close it. It must be called
            // after conn.Open() and before that connection is disposed.
            using (var checkCmd = conn.CreateCommand())
            {
                checkCmd.CommandText = @"SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS 
                                     WHERE TABLE_SCHEMA = @db AND TABLE_NAME = @tbl AND COLUMN_NAME = 'username'";
                checkCmd.Parameters.Add(new MySqlParameter("@db", MySqlDbType.VarChar) { Value = GetTargetDatabaseName() });
                checkCmd.Parameters.Add(new MySqlParameter("@tbl", MySqlDbType.VarChar) { Value = TableName });
                return Convert.ToInt32(checkCmd.ExecuteScalar()) > 0;
            }
        }
        /// <summary>
        /// Applies the same config lookup as BuildConnectionString but returns only the Database
        /// value. A config entry without a Database keyword, an unreadable config or a parse error
        /// all yield DefaultDbName.
        /// </summary>
        private static string GetTargetDatabaseName()
        {
            try
            {
                var cfgConn = System.Configuration.ConfigurationManager
                    .ConnectionStrings["MySql_UzakMasaustu"]?.ConnectionString;
                if (!string.IsNullOrWhiteSpace(cfgConn))
                {
                    var parsed = new MySqlConnectionStringBuilder(cfgConn);
                    if (!string.IsNullOrWhiteSpace(parsed.Database))
                        return parsed.Database;
                }
            }
            catch { }
            return DefaultDbName;
        }

        /// <summary>
        /// Builds the row key from "MachineName|UserName" hashed with SHA-256 over its UTF-8 bytes.
        /// The same computer under two Windows accounts therefore gets two keys and two rows. A
        /// rename of either value produces a new key, and the old row is no longer found.
        /// </summary>
        private static string GetMachineKey()
        {
            // Use stable environment-based key (hostname + username)
            var raw = Environment.MachineName + "|" + Environment.UserName;
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                // BitConverter.ToString renders bytes as uppercase pairs joined by dashes, for
                // example 0x1A,0x2B → "1A-2B" → "1A2B". The 32-byte hash becomes a fixed
                // 64-character hex string, which fits machine_key VARCHAR(255).
                return BitConverter.ToString(bytes).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Reads this machine's room_id without ever inserting a row. It returns null when there is
        /// no row, when the column is NULL, or on any error, including schema or connection
        /// failures from EnsureDatabaseAndTable.
        /// </summary>
        public static string TryGetRoomIdForThisMachine()
        {
            // Checks DB only — no GUID creation on startup.
            try
            {
                EnsureDatabaseAndTable();
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $"SELECT room_id FROM `{TableName}` WHERE machine_key = @mk LIMIT 1;";
                        cmd.Parameters.Add(new MySqlParameter("@mk", MySqlDbType.VarChar) { Value = GetMachineKey() });
                        var obj = cmd.ExecuteScalar();
                        // ExecuteScalar yields null when no row matches and DBNull.Value when the
                        // column is NULL. Both map to null. A row created by another setter before
                        // any room id was saved holds '', which comes back as an empty string.
                        var roomId = obj == null || obj == DBNull.Value ? null : obj.ToString();
                        var machineKey = GetMachineKey();
                        // Only the last 8 hex characters go to the debug log. For a 64-character
                        // key "…9F3A21BC" the log shows "...9F3A21BC". The length check keeps
                        // Substring from throwing on a shorter key.
                        var machineKeyShort = machineKey.Length > 8 ? machineKey.Substring(machineKey.Length - 8) : machineKey;
                        if (string.IsNullOrEmpty(roomId))
                        {
                            System.Diagnostics.Debug.WriteLine($"[DB] Existing offline kaydı bulunamadı (machineKeyId=...{machineKeyShort})");
                        }
                        else
                        {
                            System.Diagnostics.Debug.WriteLine($"[DB] Existing offline kaydı bulundu (room_id={roomId})");
                        }
                        // An empty string from a placeholder row is reported as not found in the
                        // log but is still returned as "", so callers that test only for null see
                        // a value.
                        return roomId;
                    }
                }
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] TryGetRoomIdForThisMachine failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                return null;
            }
        }

        /// <summary>
        /// A blank roomId returns without any database work. Otherwise a missing row is inserted
        /// with just machine_key and room_id, so status takes 'offline' and the other columns are
        /// NULL. For an existing row only room_id and updated_at change. Failures are logged and
        /// rethrown.
        /// </summary>
        public static void UpsertRoomIdForThisMachine(string roomId)
        {
            if (string.IsNullOrWhiteSpace(roomId)) return;
            EnsureDatabaseAndTable();
            using (var conn = new MySqlConnection(DbConnectionString))
            {
                try
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // VALUES(room_id) refers to the value this INSERT would have written,
                        // which is @rid, so the update branch copies the new room id into the
                        // existing row.
                        cmd.CommandText = $@"INSERT INTO `{TableName}` (machine_key, room_id)
                                             VALUES (@mk, @rid)
                                             ON DUPLICATE KEY UPDATE room_id = VALUES(room_id), updated_at = CURRENT_TIMESTAMP;";
                        cmd.Parameters.Add(new MySqlParameter("@mk", MySqlDbType.VarChar) { Value = GetMachineKey() });
                        cmd.Parameters.Add(new MySqlParameter("@rid", MySqlDbType.VarChar) { Value = roomId });
                        var machKey = GetMachineKey();
                        var machShort = machKey.Length > 8 ? machKey.Substring(machKey.Length - 8) : machKey;
                        System.Diagnostics.Debug.WriteLine($"[DB] Upserting room_id={roomId} for machineKeyId=...{machShort}");
                        cmd.ExecuteNonQuery();
                        System.Diagnostics.Debug.WriteLine($"[DB] Upsert complete (room_id={roomId})");
                    }
                }
                catch (Exception ex)
                {
                    try { System.Diagnostics.Debug.WriteLine($"[DB] UpsertRoomIdForThisMachine failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns this machine's username, or null when there is no row, the column is NULL, or
        /// anything fails. A missing username column also surfaces as null because the query throws
        /// and is caught.
        /// </summary>
        public static string TryGetUsernameForThisMachine()
        {
            try
            {
                EnsureDatabaseAndTable();
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $"SELECT username FROM `{TableName}` WHERE machine_key = @mk LIMIT 1;";
                        cmd.Parameters.Add(new MySqlParameter("@mk", MySqlDbType.VarChar) { Value = GetMachineKey() });
                        var obj = cmd.ExecuteScalar();
                        return obj == null || obj == DBNull.Value ? null : obj.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] TryGetUsernameForThisMachine failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                return null;
            }
        }

        /// <summary>
        /// room_id is not unique, so when several rows share it, LIMIT 1 without ORDER BY returns
        /// the username of whichever matching row the server reads first.
        /// </summary>
        public static string TryGetUsernameByRoomId(string roomId)
        {
            if (string.IsNullOrWhiteSpace(roomId)) return null;
            try
            {
                EnsureDatabaseAndTable();
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $"SELECT username FROM `{TableName}` WHERE room_id = @rid LIMIT 1;";
                        cmd.Parameters.Add(new MySqlParameter("@rid", MySqlDbType.VarChar) { Value = roomId });
                        var obj = cmd.ExecuteScalar();
                        return obj == null || obj == DBNull.Value ? null : obj.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] TryGetUsernameByRoomId failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Returns true only when no row holds exactly this username. That includes this machine's
        /// own row, so a name it already owns reports as unavailable. Blank input returns false. A
        /// missing username column raises InvalidOperationException. Every failure is logged and
        /// rethrown rather than treated as available.
        /// </summary>
        public static bool IsUsernameAvailable(string username)
        {
            if (string.IsNullOrWhiteSpace(username)) return false;
            EnsureDatabaseAndTable();
            try
            {
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    // The check runs on the same connection that the count query uses afterwards,
                    // so the column's presence and the count come from one session.
                    if (!UsernameColumnExists(conn))
                        throw new InvalidOperationException("Sunucu yetkileri nedeniyle kullanıcı adı özelliği devre dışı.");
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $"SELECT COUNT(1) FROM `{TableName}` WHERE username = @u;";
                        cmd.Parameters.Add(new MySqlParameter("@u", MySqlDbType.VarChar) { Value = username });
                        var count = Convert.ToInt32(cmd.ExecuteScalar());
                        return count == 0;
                    }
                }
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] IsUsernameAvailable failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Returns the stored password value exactly as written by SetPasswordForThisMachine. NULL,
        /// a missing row and any failure all come back as null.
        /// </summary>
        public static string TryGetPasswordForThisMachine()
        {
            try
            {
                EnsureDatabaseAndTable();
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $"SELECT password FROM `{TableName}` WHERE machine_key = @mk LIMIT 1;";
                        cmd.Parameters.Add(new MySqlParameter("@mk", MySqlDbType.VarChar) { Value = GetMachineKey() });
                        var obj = cmd.ExecuteScalar();
                        return obj == null || obj == DBNull.Value ? null : obj.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] TryGetPasswordForThisMachine failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Looks the password up by room_id rather than machine key. With several rows sharing the
        /// room id, the row used is unspecified because there is no ORDER BY.
        /// </summary>
        public static string TryGetPasswordByRoomId(string roomId)
        {
            if (string.IsNullOrWhiteSpace(roomId)) return null;
            try
            {
                EnsureDatabaseAndTable();
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $"SELECT password FROM `{TableName}` WHERE room_id = @rid LIMIT 1;";
                        cmd.Parameters.Add(new MySqlParameter("@rid", MySqlDbType.VarChar) { Value = roomId });
                        var obj = cmd.ExecuteScalar();
                        return obj == null || obj == DBNull.Value ? null : obj.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] TryGetPasswordByRoomId failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Blank passwords are ignored; use ClearPasswordForThisMachine to remove one. The room_id
        /// read first only matters on the insert path, where no row exists and it is therefore ''.
        /// On the update path only password and updated_at change.
        /// </summary>
        public static void SetPasswordForThisMachine(string password)
        {
            if (string.IsNullOrWhiteSpace(password)) return;
            EnsureDatabaseAndTable();
            try
            {
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    string currentRoom = null;
                    using (var sel = conn.CreateCommand())
                    {
                        sel.CommandText = $"SELECT room_id FROM `{TableName}` WHERE machine_key=@mk LIMIT 1;";
                        sel.Parameters.Add(new MySqlParameter("@mk", MySqlDbType.VarChar) { Value = GetMachineKey() });
                        var obj = sel.ExecuteScalar();
                        // An empty string rather than null is used for "no row", so the INSERT
                        // below gets a value for the NOT NULL room_id column.
                        currentRoom = obj == null || obj == DBNull.Value ? string.Empty : obj.ToString();
                    }

                    using (var cmd = conn.CreateCommand())
                    {
                        // When the row is inserted here, status falls back to its 'offline'
                        // default and room_id is ''. TryGetRoomIdForThisMachine then returns ""
                        // for this machine until UpsertRoomIdForThisMachine stores a real id.
                        cmd.CommandText = $@"INSERT INTO `{TableName}` (machine_key, room_id, password)
                                             VALUES (@mk, @rid, @p)
                                             ON DUPLICATE KEY UPDATE password = VALUES(password), updated_at = CURRENT_TIMESTAMP;";
                        cmd.Parameters.Add(new MySqlParameter("@mk", MySqlDbType.VarChar) { Value = GetMachineKey() });
                        cmd.Parameters.Add(new MySqlParameter("@rid", MySqlDbType.VarChar) { Value = currentRoom ?? string.Empty });
                        cmd.Parameters.Add(new MySqlParameter("@p", MySqlDbType.VarChar) { Value = password });
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] SetPasswordForThisMachine failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Sets password to NULL and creates a row with an empty room_id if none exists. It has no
        /// input to validate, so every call reaches the database. Errors are logged and rethrown.
        /// </summary>
        public static void ClearPasswordForThisMachine()
        {
            EnsureDatabaseAndTable();
            try
            {
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    string currentRoom = null;
                    using (var sel = conn.CreateCommand())
                    {
                        sel.CommandText = $"SELECT room_id FROM `{TableName}` WHERE machine_key=@mk LIMIT 1;";
                        sel.Parameters.Add(new MySqlParameter("@mk", MySqlDbType.VarChar) { Value = GetMachineKey() });
                        var obj = sel.ExecuteScalar();
                        currentRoom = obj == null || obj == DBNull.Value ? string.Empty : obj.ToString();
                    }

                    using (var cmd = conn.CreateCommand())
                    {
                        // NULL is written literally in both branches, so no parameter is bound for
                        // the password.
                        cmd.CommandText = $@"INSERT INTO `{TableName}` (machine_key, room_id, password)
                                             VALUES (@mk, @rid, NULL)
                                             ON DUPLICATE KEY UPDATE password = NULL, updated_at = CURRENT_TIMESTAMP;";
                        cmd.Parameters.Add(new MySqlParameter("@mk", MySqlDbType.VarChar) { Value = GetMachineKey() });
                        cmd.Parameters.Add(new MySqlParameter("@rid", MySqlDbType.VarChar) { Value = currentRoom ?? string.Empty });
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] ClearPasswordForThisMachine failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Stores a username for this machine after confirming the column exists. If another row
        /// already holds the name and the unique index exists, the insert or update fails with a
        /// MySqlException for the duplicate key, which propagates to the caller. Blank input is
        /// ignored.
        /// </summary>
        public static void SetUsernameForThisMachine(string username)
        {
            if (string.IsNullOrWhiteSpace(username)) return;
            EnsureDatabaseAndTable();
            try
            {
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    // Raised inside the try, so it is caught by the general clause below and
                    // logged before being rethrown.
                    if (!UsernameColumnExists(conn))
                        throw new InvalidOperationException("Sunucu yetkileri nedeniyle kullanıcı adı özelliği devre dışı.");

                    // fetch existing room_id (may be empty)
                    string currentRoom = null;
                    using (var sel = conn.CreateCommand())
                    {
                        sel.CommandText = $"SELECT room_id FROM `{TableName}` WHERE machine_key=@mk LIMIT 1;";
                        sel.Parameters.Add(new MySqlParameter("@mk", MySqlDbType.VarChar) { Value = GetMachineKey() });
                        var obj = sel.ExecuteScalar();
                        currentRoom = obj == null || obj == DBNull.Value ? string.Empty : obj.ToString();
                    }

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $@"INSERT INTO `{TableName}` (machine_key, room_id, username)
                                             VALUES (@mk, @rid, @u)
                                             ON DUPLICATE KEY UPDATE username = VALUES(username), updated_at = CURRENT_TIMESTAMP;";
                        cmd.Parameters.Add(new MySqlParameter("@mk", MySqlDbType.VarChar) { Value = GetMachineKey() });
                        // use existing room_id if present, otherwise empty string
                        cmd.Parameters.Add(new MySqlParameter("@rid", MySqlDbType.VarChar) { Value = currentRoom ?? string.Empty });
                        cmd.Parameters.Add(new MySqlParameter("@u", MySqlDbType.VarChar) { Value = username });
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (MySqlException)
            {
                // Database errors, such as the duplicate-key failure from the unique username
                // index, leave without a log line. This clause must precede the general one, which
                // would otherwise log them too.
                throw;
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] SetUsernameForThisMachine failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Returns the most appropriate current room_id for a username.
        /// Preference order: online rows first, then active negotiation states,
        /// then most recently updated row. Empty/null room_id values are ignored.
        /// </summary>
        public static string TryGetRoomIdByUsername(string username)
        {
            // Rows are ranked by status ('online' 0, 'connection_requested' 1,
            // 'connection_approved' 2, anything else or NULL 9) and then by newest updated_at. For
            // example, an 'online' row updated yesterday beats an 'offline' row updated today.
            // Errors, no match and blank input all give null.
            if (string.IsNullOrWhiteSpace(username)) return null;
            try
            {
                EnsureDatabaseAndTable();
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // Each status needs its own WHEN because CASE compares exact values. A new
                        // status string added elsewhere falls into rank 9 until it is listed here.
                        cmd.CommandText = $@"SELECT room_id
                                             FROM `{TableName}`
                                             WHERE username = @u
                                                 AND room_id IS NOT NULL
                                                 AND room_id <> ''
                                             ORDER BY
                                                 CASE
                                                     WHEN status = 'online' THEN 0
                                                     WHEN status = 'connection_requested' THEN 1
                                                     WHEN status = 'connection_approved' THEN 2
                                                     ELSE 9
                                                 END,
                                                 updated_at DESC
                                             LIMIT 1;";
                        cmd.Parameters.Add(new MySqlParameter("@u", MySqlDbType.VarChar) { Value = username });
                        var obj = cmd.ExecuteScalar();
                        var roomId = obj == null || obj == DBNull.Value ? null : obj.ToString();
                        // All spaces are removed from the chosen value, so "ab c" is returned as
                        // "abc". A value made only of whitespace becomes null rather than an empty
                        // string.
                        return string.IsNullOrWhiteSpace(roomId) ? null : roomId.Replace(" ", "");
                    }
                }
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] TryGetRoomIdByUsername failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Counts rows with this exact room_id. Errors return false, so an unreachable server
        /// cannot be told apart from an unknown room id.
        /// </summary>
        public static bool RoomIdExists(string roomId)
        {
            if (string.IsNullOrWhiteSpace(roomId)) return false;
            try
            {
                EnsureDatabaseAndTable();
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $"SELECT COUNT(1) FROM `{TableName}` WHERE room_id=@rid;";
                        cmd.Parameters.Add(new MySqlParameter("@rid", MySqlDbType.VarChar) { Value = roomId });
                        var count = Convert.ToInt32(cmd.ExecuteScalar());
                        return count > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] RoomIdExists failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                // Because failures map to false here, a caller that treats false as "id is free"
                // will also do so when the database is unreachable.
                return false;
            }
        }

        /// <summary>
        /// Has no try: open failures, schema failures and query errors all propagate to the caller.
        /// A missing username column returns false instead of throwing, unlike IsUsernameAvailable.
        /// </summary>
        public static bool UsernameExists(string username)
        {
            if (string.IsNullOrWhiteSpace(username)) return false;
            EnsureDatabaseAndTable();
            using (var conn = new MySqlConnection(DbConnectionString))
            {
                conn.Open();
                if (!UsernameColumnExists(conn)) return false; // feature disabled
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = $"SELECT COUNT(1) FROM `{TableName}` WHERE username=@u;";
                    cmd.Parameters.Add(new MySqlParameter("@u", MySqlDbType.VarChar) { Value = username });
                    var count = Convert.ToInt32(cmd.ExecuteScalar());
                    return count > 0;
                }
            }
        }

        /// <summary>
        /// Updates every row carrying this room_id, so several rows sharing an id all change
        /// together. No row is inserted when none matches. Blank roomId returns at once, and every
        /// failure is logged and swallowed.
        /// </summary>
        public static void SetStatusForRoomId(string roomId, string status)
        {
            if (string.IsNullOrWhiteSpace(roomId)) return;
            try
            {
                EnsureDatabaseAndTable();
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // updated_at is set explicitly. The column's ON UPDATE clause alone skips
                        // rows whose values are unchanged, and this way rewriting the same status
                        // still refreshes the timestamp used for ordering in
                        // TryGetRoomIdByUsername.
                        cmd.CommandText = $"UPDATE `{TableName}` SET status = @status, updated_at = CURRENT_TIMESTAMP WHERE room_id = @rid;";
                        cmd.Parameters.Add(new MySqlParameter("@status", MySqlDbType.VarChar) { Value = status });
                        cmd.Parameters.Add(new MySqlParameter("@rid", MySqlDbType.VarChar) { Value = roomId });
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] SetStatusForRoomId failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
            }
        }

        /// <summary>
        /// Returns the status of one row with this room_id, or null for a blank id, no match, a
        /// NULL status or any failure.
        /// </summary>
        public static string GetStatusForRoomId(string roomId)
        {
            if (string.IsNullOrWhiteSpace(roomId)) return null;
            try
            {
                EnsureDatabaseAndTable();
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $"SELECT status FROM `{TableName}` WHERE room_id = @rid LIMIT 1;";
                        cmd.Parameters.Add(new MySqlParameter("@rid", MySqlDbType.VarChar) { Value = roomId });
                        var obj = cmd.ExecuteScalar();
                        return obj == null || obj == DBNull.Value ? null : obj.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] GetStatusForRoomId failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Bulk lookup statuses for multiple room ids. Returns a dictionary keyed by room_id.
        /// </summary>
        public static Dictionary<string, string> GetStatusesForRoomIds(List<string> roomIds)
        {
            // Returns an empty dictionary for a null or empty list without touching the database.
            // Room ids with no row are simply absent from the result, and a NULL status is stored
            // as a null value.
            var results = new Dictionary<string, string>();
            if (roomIds == null || roomIds.Count == 0) return results;
            try
            {
                EnsureDatabaseAndTable();
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // build parameter list
                        var paramNames = string.Join(",", roomIds.Select((_, i) => $"@rid{i}"));
                        // One placeholder per list element keeps every value parameterized. With
                        // three ids the text becomes "... WHERE room_id IN (@rid0,@rid1,@rid2);".
                        cmd.CommandText = $"SELECT room_id, status FROM `{TableName}` WHERE room_id IN ({paramNames});";
                        for (int i = 0; i < roomIds.Count; i++)
                        {
                            // A null entry is bound as an empty string, so it matches any
                            // placeholder rows whose room_id is ''.
                            cmd.Parameters.Add(new MySqlParameter($"@rid{i}", MySqlDbType.VarChar) { Value = roomIds[i] ?? string.Empty });
                        }
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var rid = reader["room_id"].ToString();
                                var st = reader["status"] == DBNull.Value ? null : reader["status"].ToString();
                                // Indexer assignment rather than Add, so when several rows share a
                                // room_id the status read last overwrites the earlier ones instead
                                // of throwing on a duplicate key.
                                results[rid] = st;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] GetStatusesForRoomIds failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
            }
            // When the query fails partway through reading, the rows already read stay in the
            // dictionary. The caller can get a partial result as well as an empty one.
            return results;
        }

        /// <summary>
        /// Plain UPDATE, so it changes nothing when this machine has no row yet. The row is created
        /// only by one of the upserting setters. Errors are logged and swallowed.
        /// </summary>
        public static void SetStatusForThisMachine(string status)
        {
            try
            {
                EnsureDatabaseAndTable();
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // As in SetStatusForRoomId, updated_at is written explicitly so that
                        // repeating the same status still counts as an update.
                        cmd.CommandText = $"UPDATE `{TableName}` SET status = @status, updated_at = CURRENT_TIMESTAMP WHERE machine_key = @mk;";
                        cmd.Parameters.Add(new MySqlParameter("@status", MySqlDbType.VarChar) { Value = status });
                        cmd.Parameters.Add(new MySqlParameter("@mk", MySqlDbType.VarChar) { Value = GetMachineKey() });
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] SetStatusForThisMachine failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
            }
        }

        /// <summary>
        /// Reads status by machine key. A row created by an upsert without a status shows 'offline'
        /// from the column default.
        /// </summary>
        public static string GetStatusForThisMachine()
        {
            try
            {
                EnsureDatabaseAndTable();
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $"SELECT status FROM `{TableName}` WHERE machine_key = @mk LIMIT 1;";
                        cmd.Parameters.Add(new MySqlParameter("@mk", MySqlDbType.VarChar) { Value = GetMachineKey() });
                        var obj = cmd.ExecuteScalar();
                        return obj == null || obj == DBNull.Value ? null : obj.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] GetStatusForThisMachine failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                return null;
            }
        }
        /// <summary>
        /// Tests whether the machine can reach and query the MySQL server.
        /// Returns true if a simple query completes successfully.
        /// </summary>
        public static bool CheckConnection()
        {
            try
            {
                // Uses the root string and skips EnsureDatabaseAndTable, so it succeeds whenever
                // the server accepts the login, even before the target database exists. It returns
                // true only after both Open and SELECT 1 complete.
                using (var conn = new MySqlConnection(RootConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT 1;";
                        cmd.ExecuteScalar();
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] CheckConnection failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Stores the external and primary local IPv4 address for this machine.
        /// </summary>
        public static void SetIpsForThisMachine(string externalIp, string localIp)
        {
            // Called outside the try, so schema or connection failures here propagate without this
            // method's log line. Null arguments are stored as empty strings, not NULL. Only
            // external_ip, local_ip and updated_at change on an existing row.
            EnsureDatabaseAndTable();
            try
            {
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    // fetch existing room_id if any, so we don't insert an empty key when row doesn't exist
                    string currentRoom = null;
                    using (var sel = conn.CreateCommand())
                    {
                        sel.CommandText = $"SELECT room_id FROM `{TableName}` WHERE machine_key=@mk LIMIT 1;";
                        sel.Parameters.Add(new MySqlParameter("@mk", MySqlDbType.VarChar) { Value = GetMachineKey() });
                        var obj = sel.ExecuteScalar();
                        currentRoom = obj == null || obj == DBNull.Value ? string.Empty : obj.ToString();
                    }

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $@"INSERT INTO `{TableName}` (machine_key, room_id, external_ip, local_ip)
                                             VALUES (@mk, @rid, @ext_ip, @local_ip)
                                             ON DUPLICATE KEY UPDATE external_ip = VALUES(external_ip), local_ip = VALUES(local_ip), updated_at = CURRENT_TIMESTAMP;";
                        cmd.Parameters.Add(new MySqlParameter("@mk", MySqlDbType.VarChar) { Value = GetMachineKey() });
                        cmd.Parameters.Add(new MySqlParameter("@rid", MySqlDbType.VarChar) { Value = currentRoom ?? string.Empty });
                        cmd.Parameters.Add(new MySqlParameter("@ext_ip", MySqlDbType.VarChar) { Value = externalIp ?? string.Empty });
                        cmd.Parameters.Add(new MySqlParameter("@local_ip", MySqlDbType.VarChar) { Value = localIp ?? string.Empty });
                        System.Diagnostics.Debug.WriteLine($"[DB] Setting external_ip={externalIp ?? "(empty)"}, local_ip={localIp ?? "(empty)"}");
                        cmd.ExecuteNonQuery();
                        System.Diagnostics.Debug.WriteLine($"[DB] IP update complete");
                    }
                }
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] SetIpsForThisMachine failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Ignores a null or empty array. Otherwise it stores the addresses joined by commas in
        /// local_ips. On insert it also copies room_id and external_ip read from the current row,
        /// which are both '' when no row exists. On update only local_ips and updated_at change.
        /// </summary>
        public static void SetLocalIpsForThisMachine(string[] localIps)
        {
            if (localIps == null || localIps.Length == 0) return;
            EnsureDatabaseAndTable();
            try
            {
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    string currentRoom = null;
                    string currentExternal = null;
                    using (var sel = conn.CreateCommand())
                    {
                        sel.CommandText = $"SELECT room_id, external_ip FROM `{TableName}` WHERE machine_key=@mk LIMIT 1;";
                        sel.Parameters.Add(new MySqlParameter("@mk", MySqlDbType.VarChar) { Value = GetMachineKey() });
                        using (var reader = sel.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // Columns are read by position, matching the SELECT order room_id,
                                // external_ip. Reordering that column list requires changing these
                                // indices too.
                                currentRoom = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                                currentExternal = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                            }
                        }
                    }

                    var localIpsStr = string.Join(",", localIps);
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $@"INSERT INTO `{TableName}` (machine_key, room_id, external_ip, local_ips)
                                             VALUES (@mk, @rid, @ext_ip, @local_ips)
                                             ON DUPLICATE KEY UPDATE local_ips = VALUES(local_ips), updated_at = CURRENT_TIMESTAMP;";
                        cmd.Parameters.Add(new MySqlParameter("@mk", MySqlDbType.VarChar) { Value = GetMachineKey() });
                        cmd.Parameters.Add(new MySqlParameter("@rid", MySqlDbType.VarChar) { Value = currentRoom ?? string.Empty });
                        cmd.Parameters.Add(new MySqlParameter("@ext_ip", MySqlDbType.VarChar) { Value = currentExternal ?? string.Empty });
                        cmd.Parameters.Add(new MySqlParameter("@local_ips", MySqlDbType.Text) { Value = localIpsStr });
                        System.Diagnostics.Debug.WriteLine($"[DB] Setting local_ips={localIpsStr}");
                        cmd.ExecuteNonQuery();
                        System.Diagnostics.Debug.WriteLine($"[DB] Local IPs update complete");
                    }
                }
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] SetLocalIpsForThisMachine failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Returns the stored external address. The empty string written for a null argument comes
        /// back as "", not null.
        /// </summary>
        public static string TryGetExternalIpForThisMachine()
        {
            try
            {
                EnsureDatabaseAndTable();
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $"SELECT external_ip FROM `{TableName}` WHERE machine_key = @mk LIMIT 1;";
                        cmd.Parameters.Add(new MySqlParameter("@mk", MySqlDbType.VarChar) { Value = GetMachineKey() });
                        var obj = cmd.ExecuteScalar();
                        return obj == null || obj == DBNull.Value ? null : obj.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] TryGetExternalIpForThisMachine failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Returns this machine's single local_ip value, which only SetIpsForThisMachine writes.
        /// The multi-address list lives in local_ips.
        /// </summary>
        public static string TryGetLocalIpForThisMachine()
        {
            try
            {
                EnsureDatabaseAndTable();
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $"SELECT local_ip FROM `{TableName}` WHERE machine_key = @mk LIMIT 1;";
                        cmd.Parameters.Add(new MySqlParameter("@mk", MySqlDbType.VarChar) { Value = GetMachineKey() });
                        var obj = cmd.ExecuteScalar();
                        return obj == null || obj == DBNull.Value ? null : obj.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] TryGetLocalIpForThisMachine failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Reads local_ips and splits it on commas, trimming each entry and dropping empty ones.
        /// "a, b,,c" becomes ["a","b","c"]. NULL, a blank string, no row or any failure give null,
        /// never an empty array.
        /// </summary>
        public static string[] TryGetLocalIpsForThisMachine()
        {
            try
            {
                EnsureDatabaseAndTable();
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $"SELECT local_ips FROM `{TableName}` WHERE machine_key = @mk LIMIT 1;";
                        cmd.Parameters.Add(new MySqlParameter("@mk", MySqlDbType.VarChar) { Value = GetMachineKey() });
                        var obj = cmd.ExecuteScalar();
                        if (obj == null || obj == DBNull.Value) return null;
                        var str = obj.ToString();
                        if (string.IsNullOrWhiteSpace(str)) return null;
                        // Trimming happens before the emptiness filter, so an entry of only spaces
                        // is dropped as well.
                        return str.Split(',').Select(ip => ip.Trim()).Where(ip => !string.IsNullOrEmpty(ip)).ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] TryGetLocalIpsForThisMachine failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Looks up external_ip for the first row the server finds with this room_id. Blank input,
        /// no match, NULL and errors give null.
        /// </summary>
        public static string TryGetExternalIpByRoomId(string roomId)
        {
            if (string.IsNullOrWhiteSpace(roomId)) return null;
            try
            {
                EnsureDatabaseAndTable();
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $"SELECT external_ip FROM `{TableName}` WHERE room_id = @rid LIMIT 1;";
                        cmd.Parameters.Add(new MySqlParameter("@rid", MySqlDbType.VarChar) { Value = roomId });
                        var obj = cmd.ExecuteScalar();
                        return obj == null || obj == DBNull.Value ? null : obj.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] TryGetExternalIpByRoomId failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Same lookup as TryGetExternalIpByRoomId but for the single local_ip column.
        /// </summary>
        public static string TryGetLocalIpByRoomId(string roomId)
        {
            if (string.IsNullOrWhiteSpace(roomId)) return null;
            try
            {
                EnsureDatabaseAndTable();
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $"SELECT local_ip FROM `{TableName}` WHERE room_id = @rid LIMIT 1;";
                        cmd.Parameters.Add(new MySqlParameter("@rid", MySqlDbType.VarChar) { Value = roomId });
                        var obj = cmd.ExecuteScalar();
                        return obj == null || obj == DBNull.Value ? null : obj.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] TryGetLocalIpByRoomId failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Same splitting as TryGetLocalIpsForThisMachine, applied to the row found by room_id.
        /// When rows share the room id, which row is chosen is unspecified.
        /// </summary>
        public static string[] TryGetLocalIpsByRoomId(string roomId)
        {
            if (string.IsNullOrWhiteSpace(roomId)) return null;
            try
            {
                EnsureDatabaseAndTable();
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $"SELECT local_ips FROM `{TableName}` WHERE room_id = @rid LIMIT 1;";
                        cmd.Parameters.Add(new MySqlParameter("@rid", MySqlDbType.VarChar) { Value = roomId });
                        var obj = cmd.ExecuteScalar();
                        if (obj == null || obj == DBNull.Value) return null;
                        var str = obj.ToString();
                        if (string.IsNullOrWhiteSpace(str)) return null;
                        return str.Split(',').Select(ip => ip.Trim()).Where(ip => !string.IsNullOrEmpty(ip)).ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] TryGetLocalIpsByRoomId failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Blank versions are ignored. Otherwise app_version is upserted, with room_id '' on the
        /// insert path. Failures inside the try are logged and rethrown, while failures from
        /// EnsureDatabaseAndTable propagate unlogged because that call sits before the try.
        /// </summary>
        public static void SetAppVersionForThisMachine(string version)
        {
            if (string.IsNullOrWhiteSpace(version)) return;
            EnsureDatabaseAndTable();
            try
            {
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    // Get existing room_id if any
                    string currentRoom = null;
                    using (var sel = conn.CreateCommand())
                    {
                        sel.CommandText = $"SELECT room_id FROM `{TableName}` WHERE machine_key=@mk LIMIT 1;";
                        sel.Parameters.Add(new MySqlParameter("@mk", MySqlDbType.VarChar) { Value = GetMachineKey() });
                        var obj = sel.ExecuteScalar();
                        currentRoom = obj == null || obj == DBNull.Value ? string.Empty : obj.ToString();
                    }

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $@"INSERT INTO `{TableName}` (machine_key, room_id, app_version)
                                             VALUES (@mk, @rid, @version)
                                             ON DUPLICATE KEY UPDATE app_version = VALUES(app_version), updated_at = CURRENT_TIMESTAMP;";
                        cmd.Parameters.Add(new MySqlParameter("@mk", MySqlDbType.VarChar) { Value = GetMachineKey() });
                        cmd.Parameters.Add(new MySqlParameter("@rid", MySqlDbType.VarChar) { Value = currentRoom ?? string.Empty });
                        cmd.Parameters.Add(new MySqlParameter("@version", MySqlDbType.VarChar) { Value = version });
                        System.Diagnostics.Debug.WriteLine($"[DB] Setting app_version={version}");
                        cmd.ExecuteNonQuery();
                        System.Diagnostics.Debug.WriteLine($"[DB] App version update complete");
                    }
                }
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] SetAppVersionForThisMachine failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Reads app_version for this machine. NULL, no row and failures give null.
        /// </summary>
        public static string TryGetAppVersionForThisMachine()
        {
            try
            {
                EnsureDatabaseAndTable();
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $"SELECT app_version FROM `{TableName}` WHERE machine_key = @mk LIMIT 1;";
                        cmd.Parameters.Add(new MySqlParameter("@mk", MySqlDbType.VarChar) { Value = GetMachineKey() });
                        var obj = cmd.ExecuteScalar();
                        return obj == null || obj == DBNull.Value ? null : obj.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] TryGetAppVersionForThisMachine failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Reads app_version by room_id. Blank input returns null before any schema check or
        /// connection.
        /// </summary>
        public static string TryGetAppVersionByRoomId(string roomId)
        {
            if (string.IsNullOrWhiteSpace(roomId)) return null;
            try
            {
                EnsureDatabaseAndTable();
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $"SELECT app_version FROM `{TableName}` WHERE room_id = @rid LIMIT 1;";
                        cmd.Parameters.Add(new MySqlParameter("@rid", MySqlDbType.VarChar) { Value = roomId });
                        var obj = cmd.ExecuteScalar();
                        return obj == null || obj == DBNull.Value ? null : obj.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                try { System.Diagnostics.Debug.WriteLine($"[DB] TryGetAppVersionByRoomId failed: {ex.GetType().Name} - {ex.Message}"); } catch { }
                return null;
            }
        }

        #region Connection Logs

        /// <summary>
        /// Creates the log table if missing and swallows every failure, including an open failure.
        /// It does not call EnsureDatabaseAndTable, so it depends on the database already existing.
        /// If it fails, the following insert or query fails in turn and is caught by its caller's
        /// empty catch.
        /// </summary>
        private static void EnsureConnectionLogsTable()
        {
            using (var conn = new MySqlConnection(DbConnectionString))
            {
                try
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // id is auto-increment and is the value handed back by LogConnectionStart.
                        // Indexes on both room columns and on created_at serve the filters in
                        // GetConnectionLogs.
                        cmd.CommandText = $@"CREATE TABLE IF NOT EXISTS `{ConnectionLogsTableName}` (
                            `id` BIGINT AUTO_INCREMENT PRIMARY KEY,
                            `from_room_id` VARCHAR(32) NOT NULL,
                            `to_room_id` VARCHAR(32) NOT NULL,
                            `from_username` VARCHAR(64) NULL,
                            `to_username` VARCHAR(64) NULL,
                            `connection_start_time` DATETIME NOT NULL,
                            `connection_end_time` DATETIME NULL,
                            `duration_seconds` INT NULL,
                            `disconnection_reason` VARCHAR(255) NULL,
                            `created_at` TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,
                            KEY `idx_from_room_id` (`from_room_id`),
                            KEY `idx_to_room_id` (`to_room_id`),
                            KEY `idx_connection_start` (`connection_start_time`),
                            KEY `idx_created_at` (`created_at`)
                        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Log the start of a connection.
        /// </summary>
        public static long LogConnectionStart(string fromRoomId, string toRoomId, string fromUsername = null, string toUsername = null)
        {
            // Returns -1 for a blank room id and for any failure, with no log output. Usernames
            // are optional and stored as NULL when null.
            if (string.IsNullOrWhiteSpace(fromRoomId) || string.IsNullOrWhiteSpace(toRoomId))
                return -1;
            try
            {
                EnsureConnectionLogsTable();
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // The INSERT and SELECT LAST_INSERT_ID() go in one command on one
                        // connection. LAST_INSERT_ID is tracked per connection, so an insert made
                        // concurrently by another client cannot change the id returned here. Start
                        // time comes from the server clock via NOW().
                        cmd.CommandText = $@"INSERT INTO `{ConnectionLogsTableName}` 
                            (from_room_id, to_room_id, from_username, to_username, connection_start_time)
                            VALUES (@from_rid, @to_rid, @from_uname, @to_uname, NOW());
                            SELECT LAST_INSERT_ID();";
                        cmd.Parameters.Add(new MySqlParameter("@from_rid", MySqlDbType.VarChar) { Value = fromRoomId });
                        cmd.Parameters.Add(new MySqlParameter("@to_rid", MySqlDbType.VarChar) { Value = toRoomId });
                        cmd.Parameters.Add(new MySqlParameter("@from_uname", MySqlDbType.VarChar) { Value = (object)fromUsername ?? DBNull.Value });
                        cmd.Parameters.Add(new MySqlParameter("@to_uname", MySqlDbType.VarChar) { Value = (object)toUsername ?? DBNull.Value });

                        var result = cmd.ExecuteScalar();
                        // The scalar arrives as a boxed numeric. Parsing its string form into long
                        // avoids depending on which integer type the connector uses for it.
                        if (result != null && long.TryParse(result.ToString(), out long id))
                            return id;
                    }
                }
            }
            catch { }
            // Reached both after an exception and when the scalar was null or unparsable, so -1 is
            // the only failure signal.
            return -1;
        }

        /// <summary>
        /// Log the end of a connection and calculate duration.
        /// </summary>
        public static void LogConnectionEnd(long connectionId, string disconnectionReason = null)
        {
            // Ids of zero or less are ignored, so passing the -1 from a failed LogConnectionStart
            // does nothing.
            if (connectionId <= 0) return;
            try
            {
                EnsureConnectionLogsTable();
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // The duration is computed on the server in whole seconds from the stored
                        // start. A start at 10:00:00 ended at 10:01:30 stores 90. Calling this
                        // twice for one id overwrites the end time, duration and reason. An
                        // unknown id updates nothing, and every failure is swallowed.
                        cmd.CommandText = $@"UPDATE `{ConnectionLogsTableName}` 
                            SET connection_end_time = NOW(),
                                duration_seconds = TIMESTAMPDIFF(SECOND, connection_start_time, NOW()),
                                disconnection_reason = @reason
                            WHERE id = @id;";
                        cmd.Parameters.Add(new MySqlParameter("@id", MySqlDbType.Int64) { Value = connectionId });
                        cmd.Parameters.Add(new MySqlParameter("@reason", MySqlDbType.VarChar) { Value = (object)disconnectionReason ?? DBNull.Value });
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Retrieve connection logs from the last N days for a room.
        /// </summary>
        public static List<(long Id, string FromRoomId, string ToRoomId, DateTime StartTime, DateTime? EndTime, int? DurationSeconds)> 
            GetConnectionLogs(string roomId, int limitDays = 30)
        {
            // Returned in place of null for blank input and for failures, so callers can always
            // enumerate the result.
            var results = new List<(long, string, string, DateTime, DateTime?, int?)>();
            if (string.IsNullOrWhiteSpace(roomId)) return results;

            try
            {
                EnsureConnectionLogsTable();
                using (var conn = new MySqlConnection(DbConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // The day window is applied to created_at, which is the insert time, not
                        // connection_start_time. Rows where the room is either side of the
                        // connection are included, newest start first. With limitDays 30, a log
                        // created 31 days ago is excluded.
                        cmd.CommandText = $@"SELECT id, from_room_id, to_room_id, connection_start_time, connection_end_time, duration_seconds
                            FROM `{ConnectionLogsTableName}`
                            WHERE (from_room_id = @rid OR to_room_id = @rid)
                            AND created_at >= DATE_SUB(NOW(), INTERVAL @days DAY)
                            ORDER BY connection_start_time DESC;";
                        cmd.Parameters.Add(new MySqlParameter("@rid", MySqlDbType.VarChar) { Value = roomId });
                        // Bound as a parameter inside INTERVAL @days DAY. Zero keeps only rows
                        // created at or after the current second, and a negative value reaches
                        // into the future, so nothing older is returned.
                        cmd.Parameters.Add(new MySqlParameter("@days", MySqlDbType.Int32) { Value = limitDays });

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                long id = reader.GetInt64(0);
                                string from = reader.GetString(1);
                                string to = reader.GetString(2);
                                // Reader ordinals follow the SELECT column order. Nullable end
                                // time and duration are checked with IsDBNull before reading,
                                // because the Get methods throw on NULL.
                                DateTime start = reader.GetDateTime(3);
                                DateTime? end = reader.IsDBNull(4) ? (DateTime?)null : reader.GetDateTime(4);
                                int? duration = reader.IsDBNull(5) ? (int?)null : reader.GetInt32(5);

                                results.Add((id, from, to, start, end, duration));
                            }
                        }
                    }
                }
            }
            catch { }

            // An exception while reading leaves the rows already added in the list, so a failure
            // can return a partial log rather than an empty one.
            return results;
        }

        #endregion
    }
}
