/*
 * Keeps a per-folder set of item ids in a SQLite file, one table per folder, so callers can record
 * an item and later ask whether it was seen or how many there are. The constructor resolves the
 * database path, derives the table name from the folder id, creates the file and table if missing,
 * and stores the connection string that every later call opens a fresh connection with. Each
 * public method holds one named system mutex around its work, which serialises access across all
 * instances and any process using the same name. Failures are logged and swallowed: lookups then
 * return false or 0 and inserts do nothing.
 */
using System;
using System.IO;
using System.Data.SQLite;
using System.Threading;
using System.Runtime.CompilerServices;

namespace CommonAPI
{
    public class ItemsDb
    {
        private readonly string _connectionString;
        private LogGenerator m_objLogger;
        private string _tableName;
        /// <summary>
        /// The mutex is named, so it is one lock for every instance of this class and for other
        /// processes that open a mutex of the same name, not just for this object.
        /// </summary>
        private static readonly Mutex m_ItemMutex = new Mutex(false, "DMT");
        public ItemsDb(String domain,String SrcUserId, String DesUserId, TypeEnum type, string folderId,LogGenerator objLogger)
        {
            try
            {
                m_ItemMutex.WaitOne();
                m_objLogger = objLogger;
                string dbPath = PathHelper.GetDatabaseFilePath(domain, SrcUserId, DesUserId, type, folderId);
                // The long-path prefix is stripped before the path goes into the SQLite connection
                // string; a network share gets back its plain \\server\share form.
                if (dbPath.StartsWith("\\\\?\\UNC\\"))
                {
                    // For example \\?\UNC\server\share\items.db loses its 8-character prefix and
                    // becomes \\server\share\items.db, while a local \\?\C:\data\items.db drops 4
                    // characters to C:\data\items.db.
                    dbPath = "\\\\" + dbPath.Substring(8);
                }
                else if (dbPath.StartsWith("\\\\?\\"))
                {
                    dbPath = dbPath.Substring(4);
                }

                if (string.IsNullOrWhiteSpace(folderId))
                {
                    // An empty or blank folder id maps to a table named root.
                    folderId = "root";
                }
                _tableName = SanitizeTableName(folderId);
                if (!File.Exists(dbPath))
                {
                    SQLiteConnection.CreateFile(dbPath);
                }
                // The path is quoted so spaces or semicolons in it stay part of the one Data
                // Source value.
                _connectionString = $"Data Source=\"{dbPath}\";Version=3;";
                using (var conn = new SQLiteConnection(_connectionString))
                {
                    conn.Open();
                    EnsureTableExists(conn);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    objLogger.WriteLog("Error :" + ex.ToString());
                }
                catch (Exception ex1)
                {
                }
            }
            finally
            {
                try
                {
                    m_ItemMutex.ReleaseMutex();
                }
                catch { }
            }

        }
        private string SanitizeTableName(string tableName)
        {
            try
            {
                foreach (char c in Path.GetInvalidFileNameChars())
                {
                    try
                    {
                        tableName = tableName.Replace(c, '_');
                    }
                    catch{}
                }
            }
            catch(Exception ex)
            {
                m_objLogger.WriteLog(ex.ToString());
            }
            // Hyphens become underscores and each ] is doubled because the name is written inside
            // [ ] brackets in SQL; for example a-b]c becomes a_b]]c, which SQLite reads as the
            // table a_b]c.
            return tableName.Replace("-", "_").Replace("]", "]]");
        }
        private void EnsureTableExists(SQLiteConnection connection)
        {
            try
            {              
                var tableName = _tableName;
                // ItemId is the primary key, so the table cannot hold the same id twice.
                using (var command = new SQLiteCommand($@"
            CREATE TABLE IF NOT EXISTS [{tableName}] (
                ItemId TEXT PRIMARY KEY
            );", connection))
                {
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                try
                {
                    m_objLogger.WriteLog(ex.ToString());
                }
                catch
                {
                }
            }
        }
        public void InsertItems(string itemId)
        {
            try
            {
                m_ItemMutex.WaitOne();
                // A blank id is neither stored nor looked up; the finally block still releases the
                // mutex after the early return.
                if (string.IsNullOrWhiteSpace(itemId))
                {
                    return;
                }
                using (var conn = new SQLiteConnection(_connectionString))
                {
                    conn.Open();
                    var tableName = _tableName;  // safe-checked above
                    // INSERT OR IGNORE turns a second insert of an existing id into a no-op
                    // instead of a constraint error.
                    using (var command = new SQLiteCommand($@"
                INSERT OR IGNORE INTO [{tableName}] (ItemId)
                VALUES (@ItemId);",
                        conn))
                    {
                        command.Parameters.AddWithValue("@ItemId", itemId);
                        command.ExecuteNonQuery();
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                try
                {
                    m_ItemMutex.ReleaseMutex();
                    m_objLogger.WriteLog(ex.ToString());
                }
                catch
                {
                }
                return;
            }
            finally
            {
                try
                {
                    m_ItemMutex.ReleaseMutex();
                }
                catch { }
            }


        }
        public bool ItemExists(string itemId)
        {
            bool bRes = false;
            try
            {
                m_ItemMutex.WaitOne();
                if (string.IsNullOrWhiteSpace(itemId))
                {
                    return bRes;
                }
                using (var conn = new SQLiteConnection(_connectionString))
                {
                    conn.Open();
                    var tableName = _tableName; // sanitized

                    using (var command = new SQLiteCommand($@"
        SELECT COUNT(1) 
        FROM [{tableName}] 
        WHERE ItemId = @ItemId;", conn))
                    {
                        command.Parameters.AddWithValue("@ItemId", itemId);
                        // SQLite returns COUNT as a 64-bit integer, hence the cast to long; any
                        // row with the id makes the result true.
                        bRes = (long)command.ExecuteScalar() > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                try {
                    m_objLogger.WriteLog(ex.ToString());
                }
                catch { }
            }
            finally
            {
                try
                {
                    m_ItemMutex.ReleaseMutex();
                }
                catch { }
            }
            return bRes;
        }
        public int GetItemCount()
        {
            try
            {
                m_ItemMutex.WaitOne();
                using (var conn = new SQLiteConnection(_connectionString))
                {
                    conn.Open();
                    var tableName = _tableName;
                    using (var cmd = new SQLiteCommand($"SELECT COUNT(*) FROM [{tableName}];", conn))
                    {
                        object res = cmd.ExecuteScalar();
                        // The count is read back through its text form, so a value that does not
                        // fit in an int fails TryParse and the method returns 0.
                        if (res != null && int.TryParse(res.ToString(), out int count))
                        {
                            return count;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                try 
                {
                    m_objLogger.WriteLog(ex.ToString());
                }
                catch
                {
                }
            }
            finally
            {
                try
                {
                    m_ItemMutex.ReleaseMutex();
                }
                catch { }
            }    
            return 0;
        }
    }
}
