using StardewModdingAPI;

namespace Pathoschild.Stardew.Automate
{
    /// <summary>An abstraction layer over the mod's localised text.</summary>
    internal static class I18n
    {
        /*********
        ** Fields
        *********/
        /// <summary>The translation helper.</summary>
        private static ITranslationHelper? Translations = null;

        /// <summary>Map direction indexes to their translation keys.</summary>
        private static readonly string[] DirectionKeys =
        {
            "relay.direction.up",
            "relay.direction.right",
            "relay.direction.down",
            "relay.direction.left"
        };


        /*********
        ** Public methods
        *********/
        /// <summary>Initialise the translation helper.</summary>
        /// <param name="translations">The translations helper.</param>
        public static void Init(ITranslationHelper translations)
        {
            // Init must be called before any other method here. Every getter dereferences
            // Translations with the null-forgiving operator, so an earlier call throws a
            // NullReferenceException.
            I18n.Translations = translations;
        }

        /// <inheritdoc cref="ITranslationHelper.Get(string)" />
        public static string Config_Title_MainOptions()
        {
            // Get returns a SMAPI Translation, which is converted to the string return type. A key
            // with no translation still yields a value rather than null.
            return I18n.Translations!.Get("config.title.main-options");
        }

        /// <inheritdoc cref="config.enabled.name" />
        public static string Config_Enabled_Name()
        {
            return I18n.Translations!.Get("config.enabled.name");
        }

        /// <inheritdoc cref="config.enabled.desc" />
        public static string Config_Enabled_Desc()
        {
            return I18n.Translations!.Get("config.enabled.desc");
        }

        /// <inheritdoc cref="config.automation-interval.name" />
        public static string Config_AutomationInterval_Name()
        {
            return I18n.Translations!.Get("config.automation-interval.name");
        }

        /// <inheritdoc cref="config.automation-interval.desc" />
        public static string Config_AutomationInterval_Desc()
        {
            return I18n.Translations!.Get("config.automation-interval.desc");
        }

        /// <inheritdoc cref="config.toggle-overlay-key.name" />
        public static string Config_ToggleOverlayKey_Name()
        {
            return I18n.Translations!.Get("config.toggle-overlay-key.name");
        }

        /// <inheritdoc cref="config.toggle-overlay-key.desc" />
        public static string Config_ToggleOverlayKey_Desc()
        {
            return I18n.Translations!.Get("config.toggle-overlay-key.desc");
        }

        /// <inheritdoc cref="relay.title" />
        public static string RelayTitle()
        {
            return I18n.Translations!.Get("relay.title");
        }

        /// <inheritdoc cref="relay.mode" />
        public static string RelayMode()
        {
            return I18n.Translations!.Get("relay.mode");
        }

        /// <inheritdoc cref="relay.role.sending" />
        /// <param name="index">The role index: <c>0</c> for Sending, any other value for Receiving.</param>
        public static string RelayRole(int index)
        {
            // Only 0 maps to the sending role. Every other value, including negative or large
            // ones, maps to receiving.
            return I18n.Translations!.Get(index == 0 ? "relay.role.sending" : "relay.role.receiving");
        }

        /// <inheritdoc cref="relay.sender-description" />
        public static string RelaySenderDescription()
        {
            return I18n.Translations!.Get("relay.sender-description");
        }

        /// <inheritdoc cref="relay.receiver-description" />
        public static string RelayReceiverDescription()
        {
            return I18n.Translations!.Get("relay.receiver-description");
        }

        /// <inheritdoc cref="relay.color-channel" />
        public static string RelayColorChannel()
        {
            return I18n.Translations!.Get("relay.color-channel");
        }

        /// <inheritdoc cref="relay.points-at" />
        public static string RelayPointsAt()
        {
            return I18n.Translations!.Get("relay.points-at");
        }

        /// <inheritdoc cref="relay.direction.up" />
        /// <param name="index">The direction index, where <c>0</c> is north, then clockwise through the compass.</param>
        public static string RelayDirection(int index)
        {
            // The index must be in the range 0 to 3, or the array lookup throws
            // IndexOutOfRangeException. It follows the order of DirectionKeys, going clockwise
            // from up: for example, 2 gives "relay.direction.down" and 3 gives
            // "relay.direction.left".
            return I18n.Translations!.Get(I18n.DirectionKeys[index]);
        }

        /// <inheritdoc cref="relay.target" />
        public static string RelayTargetTemplate()
        {
            return I18n.Translations!.Get("relay.target");
        }

        /// <inheritdoc cref="relay.done" />
        public static string RelayDone()
        {
            return I18n.Translations!.Get("relay.done");
        }
    }
}
