/*
 * Finds the game server endpoint a session is connected to and polls an HTTP API for the current
 * match id, recording results on the shared SessionData. Start runs a cascade on the thread pool.
 * It first rescans the tail of the game's console log for a "Connecting to" line for up to 30
 * seconds. If that finds nothing, it asks the API for active matches and picks one near the
 * session start. Either way it creates one timer: with an endpoint it polls /api/match/current at
 * once and then on a backoff ladder, and without one it re-probes the log every 30 seconds, and
 * later ticks poll once an endpoint appears. One lock guards the timer, the endpoint and the
 * session writes, and Stop and Dispose detach the timer and wait a bounded time for callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Desktop.Services
{
    /// <summary>
    /// A second Start is ignored, as is Start after Dispose or on a non-Windows OS.
    /// </summary>
    public sealed class MatchIdResolver : IDisposable
    {
        // Cadence for the deferred-resolve poll loop while the server endpoint is still unknown.
        private static readonly TimeSpan DeferredResolveInterval = TimeSpan.FromSeconds(30);

        // Backoff ladder for consecutive empty / failed match polls.
        private static readonly TimeSpan[] PollBackoffLadder =
        {
            TimeSpan.FromSeconds(30),
            TimeSpan.FromSeconds(60),
            TimeSpan.FromSeconds(120),
        };

        // Matches lines like: Connecting to 203.0.113.10:27015
        private static readonly Regex ConnectingLogRegex = new(
            @"Connecting to\s+(?:public\s+)?(\d{1,3}(?:\.\d{1,3}){3}:\d{1,5})",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private readonly HttpClient _http;
        private readonly string _apiBaseUrl;
        private readonly SessionData _session;
        /// <summary>
        /// Tracks the match ids already appended to the session's ObservedMatchIds, so each id goes
        /// there once; it is touched only under _lock.
        /// </summary>
        private readonly HashSet<string> _observedSet = new();
        /// <summary>
        /// Guards _pollTimer, writes to _serverEndpoint, _observedSet and the session's match
        /// fields.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Null until the cascade creates it and again after Stop; PollAsync and RescheduleTimer
        /// treat null as stopped.
        /// </summary>
        private Timer? _pollTimer;
        /// <summary>
        /// PollSafely and PollAsync read this without the lock each tick, so a value set by
        /// DeferredResolveEndpoint is picked up on the next tick.
        /// </summary>
        private string? _serverEndpoint;
        /// <summary>
        /// Index into PollBackoffLadder, capped at its last slot and reset to 0 by a successful
        /// poll.
        /// </summary>
        private int _consecutiveEmptyPolls;
        /// <summary>
        /// Volatile because the cascade and timer callbacks read it without taking the lock.
        /// </summary>
        private volatile bool _disposed;
        private bool _started;
        private Task? _cascadeTask;
        /// <summary>
        /// Swapped with Interlocked.Exchange so only the first Dispose call runs the teardown.
        /// </summary>
        private int _disposedFlag;

        /// <summary>
        /// Property names match the JSON keys of /api/match/current; either may be absent and then
        /// arrives as null.
        /// </summary>
        private record MatchCurrentResponse(string? match_id, string? started_at);

        public MatchIdResolver(HttpClient http, string apiBaseUrl, SessionData session)
        {
            _http = http;
            // A base ending in '/' is trimmed so the "/api/..." paths appended later never contain
            // a double slash.
            _apiBaseUrl = apiBaseUrl.TrimEnd('/');
            _session = session;
        }

        /// <summary>
        /// Best-effort async kick-off. Probes DoD console.log for "Connecting to <ip:port>",
        /// falls back to the API's active endpoints, then starts polling for the match.
        /// Never throws.
        /// </summary>
        public void Start()
        {
            if (_disposed) return;
            if (!OperatingSystem.IsWindows()) return;
            if (_started) return;
            _started = true;
            // The caller never waits on the log retry or network calls; the task is kept so
            // Dispose can wait for it.
            _cascadeTask = Task.Run(ResolveCascadeAsync);
        }

        /// <summary>Stops the poll timer and waits up to 5s for an in-flight callback.</summary>
        public void Stop()
        {
            Timer? timer;
            // Taking and clearing the field under the lock means only one caller disposes this
            // timer, and PollAsync and RescheduleTimer see null afterwards.
            lock (_lock)
            {
                timer = _pollTimer;
                _pollTimer = null;
            }
            if (timer is null)
                return;

            using var waitHandle = new ManualResetEvent(initialState: false);
            // Dispose(WaitHandle) returns true when the handle will be signaled after queued
            // callbacks finish; the wait is capped at 5 seconds.
            if (timer.Dispose(waitHandle))
            {
                waitHandle.WaitOne(TimeSpan.FromSeconds(5));
            }
        }

        public void Dispose()
        {
            // The first caller changes the flag from 0 to 1; every later call sees 1 and returns.
            if (Interlocked.Exchange(ref _disposedFlag, 1) == 1) return;
            // Set before Stop: either Stop disposes a timer the cascade already made, or the
            // cascade sees this flag under the lock and makes none.
            _disposed = true;
            Stop();
            // Waits up to 5 seconds for the cascade; any exception Wait raises is discarded.
            try { _cascadeTask?.Wait(TimeSpan.FromSeconds(5)); }
            catch { /* swallow — best-effort join */ }
        }

        [SupportedOSPlatform("windows")]
        private async Task ResolveCascadeAsync()
        {
            string? serverEndpoint = null;

            if (serverEndpoint is null && !_disposed)
            {
                // Holds this background task for up to the 30-second budget, rescanning every 5
                // seconds.
                serverEndpoint = await TryResolveConsoleLogAsync(TimeSpan.FromSeconds(30))
                    .ConfigureAwait(false);
            }

            // Active-match fallback only when the console.log retry gave up.
            if (serverEndpoint is null && !_disposed)
            {
                // The session is seeded from the chosen match even when that row's endpoint is
                // null.
                var (activeEndpoint, activeMatchId, activeStartedAt) =
                    await TryResolveActiveEndpointsAsync().ConfigureAwait(false);
                serverEndpoint = activeEndpoint;

                if (activeMatchId is not null)
                {
                    lock (_lock)
                    {
                        // HashSet.Add returns false for a repeat id, so the session list gets no
                        // duplicates.
                        if (_observedSet.Add(activeMatchId))
                            _session.ObservedMatchIds.Add(activeMatchId);
                        // Only the first known id becomes MatchId; later ids only go to
                        // ObservedMatchIds.
                        _session.MatchId ??= activeMatchId;
                        // Write-once so an earlier value is never overridden.
                        if (activeStartedAt is { } t && _session.MatchStartUtc is null)
                            _session.MatchStartUtc = t;
                    }
                }
            }

            // With no endpoint from either source, PollSafely re-probes the log on each 30-second
            // tick until one is found.
            if (serverEndpoint is null)
            {
                lock (_lock)
                {
                    if (_disposed) return;
                    _pollTimer = new Timer(_ => PollSafely(),
                        state: null,
                        dueTime: DeferredResolveInterval,
                        period: DeferredResolveInterval);
                }
                return;
            }

            // The endpoint is published to both this resolver and the session before the timer
            // exists, so the first poll sees it.
            lock (_lock)
            {
                _serverEndpoint = serverEndpoint;
                _session.ServerEndpoint = serverEndpoint;
            }
            lock (_lock)
            {
                if (_disposed) return;
                // The 30-second period equals the first backoff step, so OnSuccessfulPoll's reset
                // returns to this same cadence.
                _pollTimer = new Timer(_ => PollSafely(),
                    state: null,
                    dueTime: TimeSpan.Zero,            // immediate first poll on stable resolve
                    period: TimeSpan.FromSeconds(30));
            }
        }

        /// <summary>
        /// Timer callback; must not raise onto the thread-pool (would terminate the process).
        /// </summary>
        private async void PollSafely()
        {
            // The catch covers DeferredResolveEndpoint and the awaited PollAsync, including
            // network exceptions from GetAsync, which therefore do not advance the backoff.
            try
            {
                // The deferred timer keeps its 30-second period; once an endpoint is set, later
                // ticks poll and the backoff ladder can reschedule this same timer.
                if (_serverEndpoint is null)
                {
                    // Endpoint still unresolved — attempt log probe once per tick.
                    DeferredResolveEndpoint();
                    return;
                }
                await PollAsync().ConfigureAwait(false);
            }
            catch { /* swallow — best-effort poller */ }
        }

        /// <summary>
        /// One-shot endpoint probe — mirrors <see cref="TryResolveConsoleLogAsync"/>
        /// without the grace window (the deferred loop's 30s tick provides retry).
        /// </summary>
        private void DeferredResolveEndpoint()
        {
            var endpoint = TryResolveConsoleLogOnce();
            if (endpoint is null) return;

            lock (_lock)
            {
                // An endpoint found after Dispose is dropped.
                if (_disposed) return;
                _serverEndpoint = endpoint;
                _session.ServerEndpoint = endpoint;
            }
        }

        /// <summary>
        /// Single pass over the DoD console log candidates.
        /// </summary>
        private string? TryResolveConsoleLogOnce()
        {
            // Without an install path no log can be located, so the deferred loop just keeps
            // ticking.
            var installPath = _session.DodInstallPath;
            if (string.IsNullOrEmpty(installPath)) return null;

            // console.log is tried before qconsole.log; the first file yielding an endpoint wins.
            string[] candidates =
            {
                Path.Combine(installPath, "dod", "console.log"),
                Path.Combine(installPath, "dod", "qconsole.log"),
            };

            foreach (var candidate in candidates)
            {
                if (!File.Exists(candidate)) continue;

                string? endpoint = ReadConsoleLogTailForEndpoint(candidate);
                if (endpoint is not null) return endpoint;
            }

            return null;
        }

        private async Task PollAsync()
        {
            string? serverEndpoint = _serverEndpoint;
            if (serverEndpoint is null) return;

            var url = $"{_apiBaseUrl}/api/match/current?server_endpoint={Uri.EscapeDataString(serverEndpoint)}";
            // ResponseHeadersRead returns once headers arrive, so the status is checked before the
            // body is read.
            using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)
                .ConfigureAwait(false);
            // A non-success status counts as an empty poll and advances the backoff.
            if (!resp.IsSuccessStatusCode)
            {
                OnEmptyPoll();
                return;
            }

            var dto = await resp.Content.ReadFromJsonAsync<MatchCurrentResponse>().ConfigureAwait(false);
            if (dto is null) { OnEmptyPoll(); return; }
            var matchId = dto.match_id;
            var startedAtRaw = dto.started_at;

            if (string.IsNullOrWhiteSpace(matchId))
            {
                OnEmptyPoll();
                return;
            }

            // AssumeUniversal reads a time with no offset as UTC, and AdjustToUniversal converts
            // one with an offset, so 10:00 at +02:00 becomes 08:00 UTC; an unparseable value
            // leaves startedAt null while the match id is still recorded.
            DateTime? startedAt = null;
            if (!string.IsNullOrEmpty(startedAtRaw) &&
                DateTime.TryParse(startedAtRaw,
                                  null,
                                  System.Globalization.DateTimeStyles.AdjustToUniversal |
                                  System.Globalization.DateTimeStyles.AssumeUniversal,
                                  out var parsed))
            {
                startedAt = parsed;
            }

            lock (_lock)
            {
                // A poll still in flight when Stop or Dispose took the timer writes nothing.
                if (_disposed || _pollTimer is null) return;
                if (_observedSet.Add(matchId))
                    _session.ObservedMatchIds.Add(matchId);

                _session.MatchId ??= matchId;
                // Write-once, like the cascade: an earlier start time is never overridden.
                if (startedAt is { } t && _session.MatchStartUtc is null)
                    _session.MatchStartUtc = t;
            }
            // Only a poll that recorded a match gets here, restoring the base cadence.
            OnSuccessfulPoll();
        }

        private void OnEmptyPoll()
        {
            // Successive empty polls reschedule to 30 s, 60 s, then 120 s for every later one; the
            // counter stops at 2, the last index.
            var idx = Math.Min(_consecutiveEmptyPolls, PollBackoffLadder.Length - 1);
            _consecutiveEmptyPolls = Math.Min(_consecutiveEmptyPolls + 1, PollBackoffLadder.Length - 1);
            RescheduleTimer(PollBackoffLadder[idx]);
        }

        private void OnSuccessfulPoll()
        {
            // At base cadence the timer is left untouched.
            if (_consecutiveEmptyPolls == 0) return;
            _consecutiveEmptyPolls = 0;
            RescheduleTimer(PollBackoffLadder[0]); // reset cadence after freshness restored
        }

        private void RescheduleTimer(TimeSpan due)
        {
            lock (_lock)
            {
                // A null timer means Stop has run, so Change is never called on a timer Stop
                // disposed.
                if (_disposed || _pollTimer is null) return;
                // Sets both the next due time and the period, so the new interval repeats until
                // changed again.
                _pollTimer.Change(due, due);
            }
        }

        private async Task<string?> TryResolveConsoleLogAsync(TimeSpan budget)
        {
            var installPath = _session.DodInstallPath;
            if (string.IsNullOrEmpty(installPath)) return null;

            string[] candidates =
            {
                Path.Combine(installPath, "dod", "console.log"),
                Path.Combine(installPath, "dod", "qconsole.log"),
            };

            // Each pass checks both candidates and then waits 5 seconds, so a 30-second budget
            // allows roughly six passes; Dispose is noticed only at the loop check.
            var deadline = DateTime.UtcNow + budget;
            while (DateTime.UtcNow < deadline && !_disposed)
            {
                foreach (var candidate in candidates)
                {
                    if (!File.Exists(candidate)) continue;

                    string? endpoint = ReadConsoleLogTailForEndpoint(candidate);
                    if (endpoint is not null) return endpoint;
                }

                try { await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
                catch { return null; }
            }
            return null;
        }

        internal static string? ReadConsoleLogTailForEndpoint(string path)
        {
            try
            {
                // FileShare.ReadWrite allows opening the log while another process still has it
                // open for writing.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var fileLength = fs.Length;

                // Read last 64 KB; the newest "Connecting to <ip>:<port>" line wins.
                const int tailBytes = 65536;
                // A 200 KB log yields its final 65536 bytes, a 10 KB log is read whole, and an
                // empty file returns null; the cast cannot overflow because the value is at most
                // 65536.
                int fromEnd = (int)Math.Min(tailBytes, fileLength);
                if (fromEnd <= 0) return null;
                fs.Seek(-fromEnd, SeekOrigin.End);

                var buf = new byte[fromEnd];
                fs.ReadExactly(buf);

                // The tail may begin mid-line or mid-character; a cut-off first line simply fails
                // to match.
                string chunk = Encoding.UTF8.GetString(buf);
                string? lastEndpoint = null;
                // Matches come in file order, so the loop ends holding the most recent connect
                // line.
                foreach (Match m in ConnectingLogRegex.Matches(chunk))
                {
                    lastEndpoint = m.Groups[1].Value;
                }
                return lastEndpoint;
            }
            catch { return null; }
        }

        /// <summary>
        /// Property names match the JSON keys of /api/match/active-endpoints.
        /// </summary>
        public record ActiveMatchRow(string? match_id, string? server_endpoint, string? started_at);
        private record ActiveEndpointsResponse(List<ActiveMatchRow>? matches);

        /// <summary>
        /// Fallback when the console.log retry exhausts: asks the API for the active
        /// matches and picks one by start-time proximity to the session start. Every
        /// network/parse failure falls through as (null, null, null).
        /// </summary>
        private async Task<(string? endpoint, string? matchId, DateTime? startedAt)> TryResolveActiveEndpointsAsync()
        {
            try
            {
                var url = $"{_apiBaseUrl}/api/match/active-endpoints";
                using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                // Every failure path returns three nulls, which the cascade treats as no endpoint.
                if (!resp.IsSuccessStatusCode) return (null, null, null);

                var dto = await resp.Content.ReadFromJsonAsync<ActiveEndpointsResponse>().ConfigureAwait(false);
                var matches = dto?.matches;
                if (matches is null || matches.Count == 0) return (null, null, null);
                return PickBestActiveMatch(matches, _session.SessionStart);
            }
            catch { return (null, null, null); }
        }

        /// <summary>
        /// Picks the row whose started_at falls within
        /// [sessionStartUtc - 60 min, sessionStartUtc + 5 min];
        /// when multiple rows pass, picks newest started_at.
        /// </summary>
        internal static (string? endpoint, string? matchId, DateTime? startedAt) PickBestActiveMatch(
            IReadOnlyList<ActiveMatchRow> matches, DateTime sessionStartUtc)
        {
            // Rows with an unparseable started_at are skipped.
            var windowStart = sessionStartUtc.AddMinutes(-60);
            // For a session starting at 12:00 UTC, rows started from 11:00 to 12:05 qualify; of
            // rows at 11:10 and 11:50, the 11:50 row wins.
            var windowEnd = sessionStartUtc.AddMinutes(5);

            ActiveMatchRow? best = null;
            DateTime bestStartedAt = DateTime.MinValue;

            foreach (var m in matches)
            {
                // A null started_at fails TryParse, so such rows are skipped too.
                if (!DateTime.TryParse(m.started_at,
                                       null,
                                       System.Globalization.DateTimeStyles.AdjustToUniversal |
                                       System.Globalization.DateTimeStyles.AssumeUniversal,
                                       out var startedAt)) continue;
                if (startedAt < windowStart || startedAt > windowEnd) continue;

                // The comparison is strict, so on equal start times the earlier row in list order
                // is kept.
                if (best is null || startedAt > bestStartedAt)
                {
                    best = m;
                    bestStartedAt = startedAt;
                }
            }

            if (best is null) return (null, null, null);
            // server_endpoint may be null even for a picked row, leaving the cascade on the
            // deferred timer while still recording the match id.
            return (best.server_endpoint, best.match_id, bestStartedAt);
        }
    }
}
