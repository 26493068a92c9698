/*
 * Caps reconnect attempts within a sliding time window and hands out a delay for each granted
 * attempt. Each grant enqueues its timestamp, and every call first prunes entries that have left
 * the window before granting or refusing. TryAcquire takes one attempt, TryReserve takes several
 * all-or-nothing, and Reset clears the history; all three share one lock.
 */
namespace QuadeRix;

public sealed class ReconnectAttemptLimiter
{
    private readonly int _maxAttempts;
    private readonly TimeSpan _window;
    private readonly TimeSpan[] _delays;
    /// <summary>
    /// Timestamps of granted attempts, oldest first; pruning from the front relies on callers
    /// passing non-decreasing times.
    /// </summary>
    private readonly Queue<DateTimeOffset> _attempts = new();
    private readonly object _sync = new();

    public ReconnectAttemptLimiter(
        int maxAttempts = 3,
        TimeSpan? window = null,
        IReadOnlyList<TimeSpan>? delays = null)
    {
        _maxAttempts = maxAttempts;
        _window = window ?? TimeSpan.FromMinutes(15);
        _delays = (delays ?? [TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10)]).ToArray();
        if (_maxAttempts <= 0 || _window <= TimeSpan.Zero || _delays.Length == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxAttempts), "Reconnect policy values must be positive.");
        }
    }

    public ReconnectDecision TryAcquire(DateTimeOffset now)
    {
        lock (_sync)
        {
            Prune(now);
            if (_attempts.Count >= _maxAttempts)
            {
                // Refusal reports when the oldest entry leaves the window: with a first attempt at
                // 10:00 and a 15-minute window, that is 10:15.
                var retryAt = _attempts.Peek().Add(_window);
                return new ReconnectDecision(false, TimeSpan.Zero, retryAt, _attempts.Count);
            }

            // The delay is indexed by how many attempts are already in the window and clamped to
            // the last entry; with the defaults, the first gets 0, the second 2 s, the third 10 s.
            var delay = _delays[Math.Min(_attempts.Count, _delays.Length - 1)];
            _attempts.Enqueue(now);
            return new ReconnectDecision(true, delay, null, _attempts.Count);
        }
    }

    public ReconnectReservation TryReserve(int attemptCount, DateTimeOffset now)
    {
        if (attemptCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(attemptCount));
        }

        lock (_sync)
        {
            Prune(now);
            if (_attempts.Count + attemptCount > _maxAttempts)
            {
                // An empty queue can still refuse when attemptCount alone exceeds the limit; the
                // retry time is then a full window from now.
                var retryAt = _attempts.Count > 0 ? _attempts.Peek().Add(_window) : now.Add(_window);
                return new ReconnectReservation(
                    false,
                    Array.Empty<TimeSpan>(),
                    retryAt,
                    _attempts.Count);
            }

            var delays = new List<TimeSpan>(attemptCount);
            for (var index = 0; index < attemptCount; index++)
            {
                delays.Add(_delays[Math.Min(_attempts.Count, _delays.Length - 1)]);
                _attempts.Enqueue(now);
            }

            return new ReconnectReservation(true, delays, null, _attempts.Count);
        }
    }

    public void Reset()
    {
        lock (_sync)
        {
            _attempts.Clear();
        }
    }

    private void Prune(DateTimeOffset now)
    {
        while (_attempts.TryPeek(out var oldest) && now - oldest >= _window)
        {
            _attempts.Dequeue();
        }
    }
}
