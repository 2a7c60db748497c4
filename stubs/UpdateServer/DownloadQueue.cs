// Stand-in for the update website's download queue: a fixed number of slots, each held by a
// token that heartbeats keep alive. It is not the team's website.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;

namespace RalveLin.Stubs.UpdateServer
{
    /// <summary>Grants a slot while one is free; otherwise puts the caller in line (429 with its position).</summary>
    public sealed class DownloadQueue
    {
        private const int RetrySec = 5;
        private readonly object _gate = new object();
        private readonly Dictionary<string, DateTime> _leases = new Dictionary<string, DateTime>();   // token -> expiry (UTC)
        private readonly List<(string client, DateTime seen)> _line = new List<(string, DateTime)>();
        private readonly int _slots, _heartbeatSec, _leaseSec;

        public DownloadQueue(int slots, int heartbeatSec, int leaseSec)
        {
            _slots = slots; _heartbeatSec = heartbeatSec; _leaseSec = leaseSec;
        }

        public IResult Acquire(string client)
        {
            lock (_gate)
            {
                var now = DateTime.UtcNow;
                Expire(now);
                int ahead = _line.FindIndex(w => w.client == client);
                // Whoever waits longest goes first; a newcomer queues behind everyone in line.
                if ((ahead < 0 ? _line.Count : ahead) < _slots - _leases.Count)
                {
                    if (ahead >= 0) _line.RemoveAt(ahead);
                    string token = Guid.NewGuid().ToString("N");
                    _leases[token] = now.AddSeconds(_leaseSec);
                    return Program.Json(200, new { token, heartbeatSec = _heartbeatSec, expiresAt = Program.Iso(_leases[token]) });
                }
                if (ahead < 0) { _line.Add((client, now)); ahead = _line.Count - 1; }
                else _line[ahead] = (client, now);
                return Program.Json(429, new { position = ahead + 1, retryAfter = RetrySec });
            }
        }

        public IResult Heartbeat(string token)
        {
            lock (_gate)
            {
                var now = DateTime.UtcNow;
                Expire(now);
                if (token == null || !_leases.ContainsKey(token)) return Program.Json(410, new { error = "the slot expired or is unknown" });
                _leases[token] = now.AddSeconds(_leaseSec);
                return Program.Json(200, new { expiresAt = Program.Iso(_leases[token]) });
            }
        }

        public IResult Release(string token)
        {
            lock (_gate)
            {
                if (token != null) _leases.Remove(token);
                return Program.Json(200, new { });
            }
        }

        /// <summary>Slots whose heartbeats stopped, and callers who stopped asking, drop out.</summary>
        private void Expire(DateTime now)
        {
            foreach (var token in _leases.Where(l => l.Value <= now).Select(l => l.Key).ToList()) _leases.Remove(token);
            _line.RemoveAll(w => (now - w.seen).TotalSeconds > 3 * RetrySec);
        }
    }
}
