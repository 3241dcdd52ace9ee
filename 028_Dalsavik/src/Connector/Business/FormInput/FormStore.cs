/*
 * Keeps forms and their submissions in a SQLite file at data/forms.db under the application's base
 * directory. One process-wide instance creates the directory and tables the first time it is
 * reached. Each public method runs its blocking database work on the thread pool and holds the
 * same lock while it opens a fresh connection. That makes all store operations in this process run
 * one at a time. Forms holds each definition with its expiry and submission limit, and
 * FormSubmissions rows point to a form by FormId. Form status is derived from both tables
 * together.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Dalsavik.Connector.Business.FormInput
{
    /// <summary>
    /// Only the executors in this namespace use this class, and always through Instance, because
    /// the constructor is private.
    /// </summary>
    internal sealed class FormStore
    {
        /// <summary>
        /// Lazy's default mode is thread-safe, so the constructor and schema setup run once. If
        /// that constructor throws, Lazy caches the exception and rethrows it on later accesses.
        /// </summary>
        private static readonly Lazy<FormStore> _instance = new(() => new FormStore());
        private readonly string _dbPath;
        /// <summary>
        /// This lock orders calls only inside this process; other processes opening the same file
        /// are not covered by it.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// NullLogger discards everything, so the debug message about non-JSON submission data is
        /// never written anywhere.
        /// </summary>
        private static readonly ILogger _log = NullLogger.Instance;

        public static FormStore Instance => _instance.Value;

        private FormStore()
        {
            // The directory is resolved against the application's base directory rather than the
            // current working directory.
            var dataDir = Path.Combine(AppContext.BaseDirectory, "data");
            Directory.CreateDirectory(dataDir);

            _dbPath = Path.Combine(dataDir, "forms.db");
            EnsureSchema();
        }

        /// <summary>
        /// Each call returns a new open connection, and the caller disposes it with using.
        /// </summary>
        private SqliteConnection Open()
        {
            var c = new SqliteConnection($"Data Source={_dbPath}");
            c.Open();
            return c;
        }

        /// <summary>
        /// Every statement uses IF NOT EXISTS, so running this on an existing file leaves its data
        /// alone. The datetime('now') defaults go unused, because both inserts below always supply
        /// their own "o" timestamps.
        /// </summary>
        private void EnsureSchema()
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS Forms (
    FormId         TEXT PRIMARY KEY,
    Title          TEXT NOT NULL,
    Definition     TEXT NOT NULL,
    ExpiresAt      TEXT,
    MaxSubmissions INTEGER DEFAULT 0,
    CreatedAt      TEXT NOT NULL DEFAULT (datetime('now'))
);
CREATE TABLE IF NOT EXISTS FormSubmissions (
    SubmissionId TEXT PRIMARY KEY,
    FormId       TEXT NOT NULL,
    Data         TEXT NOT NULL,
    SubmitterName TEXT,
    SubmittedAt  TEXT NOT NULL DEFAULT (datetime('now')),
    FOREIGN KEY (FormId) REFERENCES Forms(FormId)
);
CREATE INDEX IF NOT EXISTS IX_FormSubmissions_FormId ON FormSubmissions(FormId);";
            // Microsoft.Data.Sqlite runs every statement in the command text, so both tables and
            // the index are created by this one call.
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// FormId is the primary key, so inserting an id that already exists makes the returned
        /// task fail with a SqliteException.
        /// </summary>
        public Task SaveFormAsync(string formId, string title, string definition,
            string expiresAt, int maxSubmissions)
        {
            // Task.Run moves the synchronous SQLite work off the caller's thread, and the lock
            // inside keeps it ordered with the other operations.
            return Task.Run(() =>
            {
                lock (_lock)
                {
                    using var conn = Open();
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = @"INSERT INTO Forms (FormId, Title, Definition, ExpiresAt, MaxSubmissions, CreatedAt)
VALUES (@formId, @title, @definition, @expiresAt, @maxSubmissions, @createdAt)";
                    cmd.Parameters.AddWithValue("@formId", formId);
                    cmd.Parameters.AddWithValue("@title", title);
                    cmd.Parameters.AddWithValue("@definition", definition);
                    // An empty expiry is stored as NULL, and GetFormStatusAsync turns NULL back
                    // into "".
                    cmd.Parameters.AddWithValue("@expiresAt", string.IsNullOrEmpty(expiresAt) ? DBNull.Value : expiresAt);
                    cmd.Parameters.AddWithValue("@maxSubmissions", maxSubmissions);
                    // CreatedAt is written by the code in "o" format, replacing the column's
                    // datetime('now') default.
                    cmd.Parameters.AddWithValue("@createdAt", DateTime.UtcNow.ToString("o"));
                    cmd.ExecuteNonQuery();
                }
            });
        }

        /// <summary>
        /// Stores one submission with a new id, stamped like CreatedAt in ISO 8601 "o" text so that
        /// GetSubmissionsAsync's sinceDate filter and ordering compare like values.
        /// </summary>
        public Task<string> SaveSubmissionAsync(string formId, string data, string? submitterName)
        {
            return Task.Run(() =>
            {
                lock (_lock)
                {
                    // Uses the same 8-byte random hex scheme as form ids, with a "sub-" prefix.
                    var submissionId = "sub-" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
                    using var conn = Open();
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = @"INSERT INTO FormSubmissions (SubmissionId, FormId, Data, SubmitterName, SubmittedAt)
VALUES (@submissionId, @formId, @data, @submitterName, @submittedAt)";
                    cmd.Parameters.AddWithValue("@submissionId", submissionId);
                    cmd.Parameters.AddWithValue("@formId", formId);
                    cmd.Parameters.AddWithValue("@data", data);
                    cmd.Parameters.AddWithValue("@submitterName", (object?)submitterName ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@submittedAt", DateTime.UtcNow.ToString("o"));
                    cmd.ExecuteNonQuery();
                    return submissionId;
                }
            });
        }

        /// <summary>
        /// Returns up to maxResults submissions for one form, newest first. sinceDate is compared
        /// as text, so "2024-01-01T00:00:00Z" against a stored "2024-01-01T10:15:00.1234567Z"
        /// matches up to 'T', then '1' beats '0', and the row is included.
        /// </summary>
        public Task<List<object>> GetSubmissionsAsync(string formId, string sinceDate, int maxResults)
        {
            return Task.Run(() =>
            {
                lock (_lock)
                {
                    using var conn = Open();
                    using var cmd = conn.CreateCommand();
                    if (!string.IsNullOrEmpty(sinceDate))
                    {
                        cmd.CommandText = @"SELECT SubmissionId, Data, SubmitterName, SubmittedAt
FROM FormSubmissions WHERE FormId = @formId AND SubmittedAt >= @sinceDate
ORDER BY SubmittedAt DESC LIMIT @maxResults";
                        cmd.Parameters.AddWithValue("@sinceDate", sinceDate);
                    }
                    else
                    {
                        cmd.CommandText = @"SELECT SubmissionId, Data, SubmitterName, SubmittedAt
FROM FormSubmissions WHERE FormId = @formId
ORDER BY SubmittedAt DESC LIMIT @maxResults";
                    }
                    // These two parameters are added after the branch because both query texts use
                    // them. In SQLite, a LIMIT of 0 returns no rows and a negative LIMIT returns
                    // every row.
                    cmd.Parameters.AddWithValue("@formId", formId);
                    cmd.Parameters.AddWithValue("@maxResults", maxResults);

                    var submissions = new List<object>();
                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        var dataString = reader.GetString(1);
                        object? dataObj;
                        try
                        {
                            // Valid JSON comes back as a JsonElement. Text that is not JSON
                            // throws, and the catch keeps the raw string instead of failing the
                            // whole read.
                            dataObj = JsonSerializer.Deserialize<object>(dataString);
                        }
                        catch (JsonException jex)
                        {
                            _log.LogDebug(jex, "[FormStore] Submission data is not JSON — keeping raw string.");
                            dataObj = dataString;
                        }

                        submissions.Add(new
                        {
                            submissionId = reader.GetString(0),
                            data = dataObj,
                            submitterName = reader.IsDBNull(2) ? "" : reader.GetString(2),
                            submittedAt = reader.GetString(3)
                        });
                    }
                    return submissions;
                }
            });
        }

        /// <summary>
        /// Returns null when no form has this id. Otherwise the result also carries the stored
        /// definition as JSON and a status derived from the expiry and the submission count.
        /// </summary>
        public Task<object?> GetFormStatusAsync(string formId)
        {
            return Task.Run(() =>
            {
                lock (_lock)
                {
                    using var conn = Open();
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT Title, ExpiresAt, MaxSubmissions, CreatedAt, Definition FROM Forms WHERE FormId = @formId";
                    cmd.Parameters.AddWithValue("@formId", formId);

                    using var reader = cmd.ExecuteReader();
                    if (!reader.Read()) return (object?)null;

                    var title = reader.GetString(0);
                    var expiresAt = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    var maxSubs = reader.GetInt32(2);
                    var createdAt = reader.GetString(3);
                    // Unlike submission data, a stored definition that is not JSON throws here,
                    // and the executor turns that into a failed step.
                    var definition = JsonSerializer.Deserialize<object>(reader.GetString(4));

                    // Count submissions
                    reader.Close();
                    // The reader is closed just above, before this second command runs on the same
                    // connection.
                    using var countCmd = conn.CreateCommand();
                    countCmd.CommandText = "SELECT COUNT(*) FROM FormSubmissions WHERE FormId = @formId";
                    countCmd.Parameters.AddWithValue("@formId", formId);
                    var submissionCount = Convert.ToInt32(countCmd.ExecuteScalar());

                    // Parses the stored "o" text as UTC. An empty or unparsable expiry never
                    // counts as expired, so only a parsable time already in the past closes the
                    // form.
                    var isExpired = !string.IsNullOrEmpty(expiresAt)
                        && DateTime.TryParse(expiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var exp)
                        && exp < DateTime.UtcNow;
                    // A limit of 0 means unlimited. With a limit of 10, the tenth submission makes
                    // the count 10 and the form "closed".
                    var isMaxedOut = maxSubs > 0 && submissionCount >= maxSubs;
                    var status = isExpired || isMaxedOut ? "closed" : "open";

                    return new
                    {
                        formId,
                        title,
                        status,
                        submissionCount,
                        createdAt,
                        expiresAt,
                        definition,
                        ok = true
                    };
                }
            });
        }
    }
}
