// Stand-in for the maker's SQLite helper library (Fakopp.Streams.Sqlite): not served, so a small
// replacement with the members that the programs call: a table of named files kept in the same
// SQLite database, optionally gzip-compressed, and the logging of the SQL that is run.
using System;
using System.IO;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using Zennorio.Log;

namespace Fakopp.Streams.Sqlite
{
    public enum DbCompressionOptions
    {
        None = 0,
        GZip = 1,
    }

    public static class SqliteLogging
    {
        public static void Log(SqliteCommand command) => FLog.Debug("SQL: " + command.CommandText.Trim());
    }

    public class DbFiles
    {
        private readonly SqliteConnection connection;

        public DbFiles(SqliteConnection connection)
        {
            this.connection = connection ?? throw new ArgumentNullException(nameof(connection));
        }

        private SqliteCommand CreateCommand(SqliteTransaction transaction, string sql)
        {
            var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            return command;
        }

        public void CreateTableIfMissing(SqliteTransaction transaction = null)
        {
            using (var command = CreateCommand(transaction, @"
CREATE TABLE IF NOT EXISTS ""files"" (
    ""file_id""     INTEGER NOT NULL,
    ""name""        TEXT NOT NULL,
    ""compression"" INTEGER NOT NULL,
    ""content""     BLOB NOT NULL,
    PRIMARY KEY(""file_id"" AUTOINCREMENT)
) STRICT;"))
            {
                SqliteLogging.Log(command);
                command.ExecuteNonQuery();
            }
        }

        public bool Exists(string fileNameAndExt, bool caseSensitive, out int file_id, SqliteTransaction transaction = null)
        {
            var collation = caseSensitive ? "BINARY" : "NOCASE";
            using (var command = CreateCommand(transaction, $"SELECT file_id FROM files WHERE name = $name COLLATE {collation} LIMIT 1;"))
            {
                command.Parameters.AddWithValue("$name", fileNameAndExt);
                SqliteLogging.Log(command);
                var result = command.ExecuteScalar();
                file_id = result == null ? -1 : Convert.ToInt32(result);
                return result != null;
            }
        }

        public void Delete(int file_id, SqliteTransaction transaction = null)
        {
            using (var command = CreateCommand(transaction, "DELETE FROM files WHERE file_id = $file_id;"))
            {
                command.Parameters.AddWithValue("$file_id", file_id);
                SqliteLogging.Log(command);
                command.ExecuteNonQuery();
            }
        }

        public void Insert(string fileNameAndExt, Stream content, DbCompressionOptions compression, out int file_id, SqliteTransaction transaction = null)
        {
            byte[] bytes;
            using (var buffer = new MemoryStream())
            {
                if (compression == DbCompressionOptions.GZip)
                {
                    using (var gzip = new GZipStream(buffer, CompressionLevel.Optimal, leaveOpen: true))
                    {
                        content.CopyTo(gzip);
                    }
                }
                else
                {
                    content.CopyTo(buffer);
                }
                bytes = buffer.ToArray();
            }

            using (var command = CreateCommand(transaction, "INSERT INTO files (name, compression, content) VALUES ($name, $compression, $content); SELECT last_insert_rowid();"))
            {
                command.Parameters.AddWithValue("$name", fileNameAndExt);
                command.Parameters.AddWithValue("$compression", (int)compression);
                command.Parameters.AddWithValue("$content", bytes);
                SqliteLogging.Log(command);
                file_id = Convert.ToInt32(command.ExecuteScalar());
            }
        }
    }
}
