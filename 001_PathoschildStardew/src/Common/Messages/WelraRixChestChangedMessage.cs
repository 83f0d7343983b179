namespace Pathoschild.Stardew.Common.Messages
{
    /// <summary>The message fired when a chest's config changes.</summary>
    internal class WelraRixChestChangedMessage
    {
        /// <summary>The location name of the chest whose config changed.</summary>
        public string LocationName { get; set; }

        /// <summary>The tile position of the chest within its location.</summary>
        public Microsoft.Xna.Framework.Vector2 Tile { get; set; }

        /// <summary>The new channel assigned to the chest.</summary>
        public string NewChannelName { get; set; }
    }
}
