/*
 * Each call opens its own connection to the record database and closes it before returning.
 * ReadBIRecords loads every GUID and encrypted record into memory; DeleteSQLiteRecordByGuid
 * removes rows by GUID inside one transaction.
 */
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace BusinessIntelligenceTransfer.Statistics
{
    /// <summary>
    /// Reads and deletes the rows of a record database's BIRecord table (schema in BIRecord.sql).
    /// </summary>
    static class SqliteHelper
    {
        private static SqliteConnection Open(string dbPath)
        {
            // ReadWrite mode never creates a file, so a missing database makes Open throw.
            SqliteConnection connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Mode = SqliteOpenMode.ReadWrite }.ToString());
            connection.Open();
            return connection;
        }

        /// <returns>Each row's GUID and encrypted record.</returns>
        public static List<KeyValuePair<string, string>> ReadBIRecords(string dbPath)
        {
            List<KeyValuePair<string, string>> rows = new List<KeyValuePair<string, string>>();
            using (SqliteConnection connection = Open(dbPath))
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT GUID, Record FROM BIRecord";
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // GetString throws on a NULL column, so both GUID and Record must hold
                        // text. All rows are read before the connection closes.
                        rows.Add(new KeyValuePair<string, string>(reader.GetString(0), reader.GetString(1)));
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// One command and one parameter are reused for every GUID. A GUID that no row has deletes
        /// nothing, and an empty list commits an empty transaction.
        /// </summary>
        public static void DeleteSQLiteRecordByGuid(List<string> guids, string dbPath)
        {
            using (SqliteConnection connection = Open(dbPath))
            using (SqliteTransaction transaction = connection.BeginTransaction())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "DELETE FROM BIRecord WHERE GUID = $guid";
                SqliteParameter guidParameter = command.Parameters.Add("$guid", SqliteType.Text);
                foreach (string guid in guids)
                {
                    guidParameter.Value = guid;
                    command.ExecuteNonQuery();
                }
                // If any delete throws, Commit is skipped and disposing the transaction rolls it
                // back, so no row of the batch is removed.
                transaction.Commit();
            }
        }
    }
}
