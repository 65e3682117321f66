/*
 * Signals one extra refresh after the image stops changing: true once, at least 450 ms after the
 * last change and 2000 ms after the previous refresh. lastRefresh starts at -2000 so a first
 * refresh isn't held back; for example, a change at 1000 followed by an observe at 1450 returns
 * true.
 */
namespace SoldeLin.Client;

public sealed class StaticImageRefresh
{
    private long changedAt;
    private long lastRefresh = -2000;
    private bool pending;

    public bool Observe(long milliseconds, bool changed)
    {
        if (changed) { changedAt = milliseconds; pending = true; return false; }
        if (!pending || milliseconds - changedAt < 450 || milliseconds - lastRefresh < 2000) return false;
        pending = false; lastRefresh = milliseconds; return true;
    }
}
