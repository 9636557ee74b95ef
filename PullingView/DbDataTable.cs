/*
 * Keeps JSON objects in a SQLite "data" table, one row per AddDatapoints call, with each row
 * holding that batch as JSON Lines (one compact object per "\r\n"-terminated line). MoveAllToFile
 * joins every row in insertion order into one in-memory stream, stores it through DbFiles (gzip by
 * default), then deletes the rows. The static SaveAsFile writes a JArray to a stored file in the
 * same line format. Each method takes an optional transaction, which it attaches to every command
 * it runs.
 */
using System;
using Fakopp.Streams.Sqlite;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace PullingView
{
    /// <summary>
    /// The connection comes from the caller and is never opened, closed or disposed here.
    /// </summary>
    public class DbDataTable
    {
        private readonly SqliteConnection connection;

        public DbDataTable(SqliteConnection conn)
        {
            this.connection = conn ?? throw new ArgumentNullException(nameof(conn));
        }

        public void CreateTableIfMissing(SqliteTransaction transaction = null)
        {
            using (var cmd = this.connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                // AUTOINCREMENT keeps ids rising and never reuses them, even after Clear. Because
                // of that, ordering by id in ReadAllBlobs gives back batches in the order they
                // were inserted.
                cmd.CommandText = @"
-- the items of the previous ""data"" json array
CREATE TABLE IF NOT EXISTS ""data"" (
    ""data_item_id"" INTEGER NOT NULL,
    ""data_item""    TEXT NOT NULL,
    PRIMARY KEY(""data_item_id"" AUTOINCREMENT)
) STRICT;
";
                SqliteLogging.Log(cmd);
                cmd.ExecuteNonQuery();
            }
        }

        public void AddDatapoints(IReadOnlyList<JObject> list, SqliteTransaction transaction = null)
        {
            if (list == null || list.Count == 0)
            {
                return;
            }

            var sb = new StringBuilder();
            using (var writer = new StringWriter(sb))
            {
                // Null and empty objects are dropped, since null?.Count > 0 is false. Example:
                // [{"a":1}, {}, null] gives the single line {"a":1}\r\n.
                DbDataTable.WriteJsonLinesTo(writer, list.Where(obj => obj?.Count > 0).ToArray(), leaveOpen: false);
            }
            var dataJson = sb.ToString();

            // If every object was filtered out, no row is inserted.
            if (string.IsNullOrWhiteSpace(dataJson))
            {
                return;
            }

            using (var command = this.connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = @"
                INSERT INTO data (""data_item"")
                VALUES ($data_item);
                ";

                command.Parameters.AddWithValue("$data_item", dataJson);

                SqliteLogging.Log(command);
                var affected = command.ExecuteNonQuery();

                // Any count other than one is treated as a failure, and the exception leaves
                // rollback to the caller's transaction.
                if (affected != 1)
                {
                    throw new IOException($"Expected to insert 1 row, but found {affected} rows modified instead!");
                }
            }
        }

        /// <summary>
        /// The results are produced lazily: the command and reader stay open until the caller's
        /// enumeration finishes.
        /// </summary>
        private IEnumerable<string> ReadAllBlobs(SqliteTransaction transaction)
        {
            using (var command = this.connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = @"
                SELECT data_item FROM data
                ORDER BY data_item_id ASC;
                ";

                SqliteLogging.Log(command);
                using (var r = command.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Each stored batch already ends in "\r\n", so writing the batches back to
                        // back still gives valid JSON Lines.
                        yield return r.GetString(0);
                    }
                }
            }
        }

        public void Clear(SqliteTransaction transaction = null)
        {
            using (var command = this.connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Deleting rows does not reset the AUTOINCREMENT counter, so new ids carry on from
                // the highest one used.
                command.CommandText = "DELETE FROM data;";

                SqliteLogging.Log(command);
                command.ExecuteNonQuery();
            }
        }

        private bool IsEmpty(SqliteTransaction transaction = null)
        {
            using (var command = this.connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT EXISTS (SELECT 1 FROM data);";
                SqliteLogging.Log(command);
                var result = command.ExecuteScalar();

                if (result == null)
                {
                    throw new Exception("Unexpected null result from sqlite!");
                }

                // EXISTS yields the integer 0 or 1, which Microsoft.Data.Sqlite returns as a long,
                // hence the cast.
                return (long)result == 0L;
            }
        }

        /// <summary>
        /// Unlike AddDatapoints, this overload writes every element of the array without filtering.
        /// An empty array gives an empty stream.
        /// </summary>
        public static void SaveAsFile(
            SqliteConnection connection,
            JArray data,
            string fileNameAndExt,
            bool caseSensitive,
            bool overwrite,
            out int file_id,
            SqliteTransaction transaction = null,
            bool compress = true)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            using (var str = new MemoryStream())
            {
                using (var sw = Util.CreateStreamWriter(str, true))
                {
                    DbDataTable.WriteJsonLinesTo(sw, data, leaveOpen: true);
                }
                DbDataTable.SaveAsFile(connection, str, fileNameAndExt, caseSensitive, overwrite, out file_id, transaction, compress);
            }
        }

        private static void WriteJsonLinesTo(TextWriter textWriter, IEnumerable<JToken> tokens, bool leaveOpen)
        {
            using (var writer = new JsonTextWriter(textWriter))
            {
                writer.Formatting = Newtonsoft.Json.Formatting.None;

                // Flushing the JSON writer before the raw line break keeps each object's text
                // ahead of its own "\r\n" in the output.
                foreach (var obj in tokens)
                {
                    obj.WriteTo(writer);
                    writer.Flush();
                    textWriter.Write("\r\n");
                }
            }
        }

        /// <summary>
        /// When a file of that name already exists, it is deleted if overwrite is set; otherwise an
        /// IOException is thrown. The new content is inserted only after that check.
        /// </summary>
        private static void SaveAsFile(
            SqliteConnection connection,
            Stream dataStream,
            string fileNameAndExt,
            bool caseSensitive,
            bool overwrite,
            out int file_id,
            SqliteTransaction transaction,
            bool compress)
        {
            var files = new DbFiles(connection);
            files.CreateTableIfMissing(transaction);

            // caseSensitive is passed on to the name lookup.
            if (files.Exists(fileNameAndExt, caseSensitive, out int existing_file_id, transaction))
            {
                if (overwrite)
                {
                    files.Delete(existing_file_id, transaction);
                }
                else
                {
                    throw new IOException($"File \"{fileNameAndExt}\" already exists! (file_id: {existing_file_id})");
                }
            }

            // Writing left the stream positioned at its end, so it is reset to the start before it
            // is handed to Insert.
            dataStream.Position = 0;

            var compressionType = compress ? DbCompressionOptions.GZip : DbCompressionOptions.None;
            files.Insert(
                fileNameAndExt,
                dataStream,
                compressionType,
                out file_id,
                transaction
            );
        }

        /// <summary>
        /// An empty table writes nothing and leaves any existing file untouched. Otherwise any
        /// existing file of that name is always replaced, because overwrite is fixed to true.
        /// </summary>
        public void MoveAllToFile(
            string fileNameAndExt,
            bool caseSensitive,
            SqliteTransaction transaction = null,
            bool compress = true)
        {
            if (this.IsEmpty(transaction))
            {
                return;
            }

            using (var str = new MemoryStream())
            {
                using (var sw = Util.CreateStreamWriter(str, true))
                {
                    foreach (var blob in this.ReadAllBlobs(transaction))
                    {
                        sw.Write(blob);
                    }
                }

                DbDataTable.SaveAsFile(this.connection, str, fileNameAndExt, caseSensitive, true, out var _, transaction, compress);
                // Clear runs only after the save returns, so if storing the file throws, the rows
                // stay in the table.
                this.Clear(transaction);
            }
        }
    }
}
