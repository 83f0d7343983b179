/*
 * User settings and their defaults: filtering with quality comparison, pushing to and pulling from
 * machines, and green direction arrows are all on, with vanilla update mode, 10-tick spacing and
 * −1 items per operation.
 */
using Microsoft.Xna.Framework;

namespace RotatableHoppers
{
    public class ModConfig
    {
        #region Configuration

        public bool EnableFiltering { get; set; } = true;
        public bool CompareQuality { get; set; } = true;
        public bool AllowPushToMachines { get; set; } = true;
        public bool AllowPullFromMachines { get; set; } = true;
        public bool ShowDirectionArrows { get; set; } = true;
        public Color ArrowColor { get; set; } = new Color(50, 220, 50);
        public string UpdateMode { get; set; } = "Vanilla";
        public int TicksBetweenUpdates { get; set; } = 10;
        public int ItemsPerOperation { get; set; } = -1;

        #endregion
    }
}
