/*
 * Tracks when the hopper index needs rebuilding: it starts dirty, any reported change marks it
 * dirty, and after 600 observed ticks without a build it turns dirty again; MarkBuilt clears both.
 */
namespace DalroVel.Multiplayer;

internal sealed class HopperIndexPolicy
{
    internal const int PeriodicRefreshTicks = 600;

    private bool dirty = true;
    private int ageTicks;

    internal bool IsDirty => this.dirty;

    internal void MarkChanged() => this.dirty = true;

    internal void ObserveTick()
    {
        if (++this.ageTicks >= PeriodicRefreshTicks)
        {
            this.ageTicks = 0;
            this.dirty = true;
        }
    }

    internal void MarkBuilt()
    {
        this.ageTicks = 0;
        this.dirty = false;
    }
}
