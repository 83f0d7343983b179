/*
 * Runs a transfer only while holding a lock: it returns false if the lock is already held or the
 * request callback never fires, and releases and updates even when the transfer throws.
 */
using System;

namespace RotatableHoppers;

internal static class HostAutoLoadAttempt
{
    public static bool TryRun(
        Action update,
        Func<bool> isLocked,
        Action<Action> request,
        Action release,
        Func<bool> transfer)
    {
        update();
        if (isLocked())
            return false;

        bool acquired = false;
        request(() => acquired = true);
        update();
        if (!acquired)
            return false;

        try
        {
            return transfer();
        }
        finally
        {
            release();
            update();
        }
    }
}
