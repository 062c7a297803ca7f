/// <summary>
/// Tracks how long a window stays unusable and signals a restart after each 2000 ms stretch, at
/// most twice; a usable report resets the timer.
/// </summary>
sealed class LoadingWindowRecovery {
    int restarts;
    long unavailableSince = -1;
    internal bool Observe(long milliseconds, bool usable) {
        if (usable) {
            unavailableSince = -1;
            return false;
        }
        if (unavailableSince < 0) unavailableSince = milliseconds;
        if (restarts >= 2 || milliseconds - unavailableSince < 2000) return false;
        restarts++;
        unavailableSince = milliseconds;
        return true;
    }
}
