/*
 * Counts requests per scope and client in fixed one-minute windows, refusing once the scope's
 * limit is reached and reporting how long until the window ends. Counters live in a shared
 * concurrent dictionary, and each one is locked while it is read or changed. Every 256th granted
 * request sweeps out counters that have been idle for two windows.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
namespace BTCPayServer.Plugins.TalleTo.EventTickets.Services;
public sealed class TicketRequestRateLimiter
{
    public const int ReservationLimit = 20;
    public const int InvoiceLimit = 10;
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(1);
    private readonly ConcurrentDictionary<string, Counter> _counters = new(StringComparer.Ordinal);
    private long _requests;
    public bool TryAcquire(TicketRateLimitScope scope, string clientId, DateTimeOffset now, out TimeSpan retryAfter)
    {
        // Scope in the key keeps reservation and invoice counts apart, and trimming, lowercasing
        // and the 128-character cap make variants of one id share a counter.
        var key = $"{scope}:{Normalize(clientId, 128)}";
        var counter = _counters.GetOrAdd(key, _ => new Counter(now));
        var limit = scope == TicketRateLimitScope.Reservation ? ReservationLimit : InvoiceLimit;
        lock (counter)
        {
            // A counter purged before this lock is put back, or the one that replaced it counts.
            if (!ReferenceEquals(_counters.GetOrAdd(key, counter), counter)) return TryAcquire(scope, clientId, now, out retryAfter);
            // A clock that moved backwards also restarts the window.
            if (now < counter.WindowStart || now - counter.WindowStart >= Window)
            {
                counter.WindowStart = now;
                counter.Count = 0;
            }
            if (counter.Count >= limit)
            {
                // For example, a window started at 10:00:00 and full at 10:00:40 gives 20 seconds.
                retryAfter = Window - (now - counter.WindowStart);
                if (retryAfter <= TimeSpan.Zero) retryAfter = TimeSpan.FromSeconds(1);
                return false;
            }
            ++counter.Count;
            retryAfter = TimeSpan.Zero;
        }
        if (Interlocked.Increment(ref _requests) % 256 == 0) PurgeExpired(now);
        return true;
    }
    private void PurgeExpired(DateTimeOffset now)
    {
        foreach (var entry in _counters)
        {
            lock (entry.Value)
            {
                // Removing the entry under its lock pairs with the check in TryAcquire, so a
                // caller holding a removed counter retries.
                if (now - entry.Value.WindowStart >= Window + Window) _counters.TryRemove(entry.Key, out _);
            }
        }
    }
    private static string Normalize(string value, int maximum)
    {
        value = value.Trim().ToLowerInvariant();
        return value.Length <= maximum ? value : value[..maximum];
    }
    private sealed class Counter(DateTimeOffset windowStart)
    {
        public DateTimeOffset WindowStart = windowStart;
        public int Count;
    }
}
