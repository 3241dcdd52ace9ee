using System;
using System.IO;

namespace Dalsavik.Runtime.Security
{
    /// <summary>
    /// Stores the paired agent session on disk so heartbeat resumes after restart.
    /// </summary>
    public sealed class AgentSessionStore
    {
        private readonly string _path;
        private AgentSessionRecord? _cached;
        /// <summary>
        /// Serializes Save and Clear so the cached record and the file on disk change together.
        /// LoadFromDisk runs only from the constructor, before the instance is shared.
        /// </summary>
        private readonly object _lock = new();

        /// <summary>
        /// camelCase names set the on-disk property names. Changing this policy makes existing
        /// session files fail to match on load.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new()
        {
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
            WriteIndented = true,
        };

        public AgentSessionStore(string path)
        {
            _path = path;
            // A missing or corrupt file produces no session instead of an exception, so the agent
            // still starts unpaired.
            _cached = LoadFromDisk();
        }

        /// <summary>
        /// A whitespace-only token counts as no session, which matches the check Save applies.
        /// </summary>
        public bool HasSession => !string.IsNullOrWhiteSpace(_cached?.Token);

        public string? Token => _cached?.Token;

        public AgentSessionRecord? Current => _cached;

        public void Save(AgentSessionRecord record)
        {
            if (string.IsNullOrWhiteSpace(record.Token))
                throw new ArgumentException("Session token is required.", nameof(record));

            // Builds a copy of the record, filling PairedAt with the current UTC time when the
            // caller left it at default.
            lock (_lock)
            {
                _cached = record with
                {
                    PairedAt = record.PairedAt == default ? DateTime.UtcNow : record.PairedAt,
                };

                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var json = System.Text.Json.JsonSerializer.Serialize(_cached, JsonOpts);
                // Overwrites the whole file. If this write throws, the cache already holds the new
                // record, so memory and disk can differ until the next Save.
                File.WriteAllText(_path, json);
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _cached = null;

                if (File.Exists(_path))
                    File.Delete(_path);
            }
        }

        /// <summary>
        /// Any read or parse failure returns null. A file holding the literal "null" also returns
        /// null.
        /// </summary>
        private AgentSessionRecord? LoadFromDisk()
        {
            try
            {
                if (!File.Exists(_path)) return null;

                var json = File.ReadAllText(_path);
                return System.Text.Json.JsonSerializer.Deserialize<AgentSessionRecord>(json, JsonOpts);
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Server-issued agent session (JWT). No long-lived device key in the preferred flow.
    /// </summary>
    public sealed record AgentSessionRecord
    {
        /// <summary>Current access token when signed in to Dalsavik (short-lived JWT).</summary>
        public string Token { get; init; } = "";

        /// <summary>Prior access token retained briefly after refresh (overlap window).</summary>
        public string? PreviousToken { get; init; }

        /// <summary>Opaque refresh secret (empty when paired with mon_ without Dalsavik login).</summary>
        public string RefreshToken { get; init; } = "";

        public DateTime AccessTokenExpiresAt { get; init; }

        public string UserId { get; init; } = "";
        public string DisplayName { get; init; } = "";
        public string Role { get; init; } = "";

        /// <summary>Agent row id on the control plane (after Dalsavik login pairing).</summary>
        public string AgentId { get; init; } = "";

        public DateTime PairedAt { get; init; }
    }
}
