using BepInEx.Configuration;

namespace BetterBeginnings
{
    /// <summary>
    /// Configuration for virtual health: the part of lost health that can come back out of combat.
    /// </summary>
    internal static class VirtualHealthConfig
    {
        /// <summary>
        /// Assigned only by Initialize; reading either entry before it runs gives null despite the
        /// null-forgiving initializer.
        /// </summary>
        internal static ConfigEntry<float> DamageToVirtualHealthRatio = null!;
        internal static ConfigEntry<float> RestorePerSecond = null!;

        /// <summary>
        /// Section and key name the stored setting in the config file, so renaming either drops a
        /// user's saved value and falls back to the default.
        /// </summary>
        internal static void Initialize(ConfigFile config)
        {
            // With the defaults, a 30 point hit adds 30 x 0.5 = 15 virtual health, and restoring
            // those 15 out of combat at 5 per second takes 3 seconds.
            DamageToVirtualHealthRatio = config.Bind(
                "Virtual Health",
                "DamageToVirtualHealthRatio",
                0.5f,
                new ConfigDescription("Share of each health loss that becomes virtual health. Range: 0 to 1. Restart the game after changing this value.", new AcceptableValueRange<float>(0.0f, 1.0f)));

            RestorePerSecond = config.Bind(
                "Virtual Health",
                "RestorePerSecond",
                5.0f,
                new ConfigDescription("Virtual health restored per second while out of combat. Range: 0 to 100. Restart the game after changing this value.", new AcceptableValueRange<float>(0.0f, 100.0f)));
        }
    }
}
