/*
 * Registers seven float multipliers for Adrenaline gain in the BepInEx config file, all under the
 * section "Adrenaline Multipliers": one for each of five weapon attack classes, one for weapon
 * blocks and parries, and one for shield blocks and parries. Initialize must run before any field
 * is read, because each field only receives its entry from Bind. The defaults rise with weapon
 * weight, from 2.0 for daggers to 4.0 for two-handed weapons, while weapon blocks default to 1.0
 * and shield blocks to 2.0.
 */
using BepInEx.Configuration;

namespace BetterBeginnings
{
    /// <summary>
    /// Configuration for Adrenaline gained from weapon attacks and weapon/shield blocking or parrying.
    /// </summary>
    internal static class AdrenalineGainConfig
    {
        /// <summary>
        /// Each field stays null until Initialize binds it. The null-forgiving initializer only
        /// silences nullable warnings, so reading a field's Value before then throws.
        /// </summary>
        internal static ConfigEntry<float> DaggerAttackMultiplier = null!;
        internal static ConfigEntry<float> FastOneHandedAttackMultiplier = null!;
        internal static ConfigEntry<float> StandardOneHandedAttackMultiplier = null!;
        internal static ConfigEntry<float> PolearmAttackMultiplier = null!;
        internal static ConfigEntry<float> HeavyTwoHandedAttackMultiplier = null!;
        internal static ConfigEntry<float> BlockAndParryMultiplier = null!;
        internal static ConfigEntry<float> ShieldBlockAndParryMultiplier = null!;

        internal static void Initialize(ConfigFile config)
        {
            // All seven entries share this one range object, so changing its bounds changes the
            // allowed values of every multiplier. BepInEx holds values outside 0 to 10 to the
            // nearest bound.
            AcceptableValueRange<float> range = new(0.0f, 10.0f);

            // Bind finds an entry by its section and key. Renaming a key leaves any value saved
            // under the old name unused, and the default applies again.
            DaggerAttackMultiplier = config.Bind(
                "Adrenaline Multipliers",
                "DaggerHit",
                2.0f,
                new ConfigDescription("Adrenaline multiplier for dagger hits. Range: 0 to 10. Restart the game after changing this value.", range));

            FastOneHandedAttackMultiplier = config.Bind(
                "Adrenaline Multipliers",
                "FastOneHandedHit",
                2.5f,
                new ConfigDescription("Adrenaline multiplier for fast one-handed weapon hits, including swords and spears. Range: 0 to 10. Restart the game after changing this value.", range));

            StandardOneHandedAttackMultiplier = config.Bind(
                "Adrenaline Multipliers",
                "StandardOneHandedHit",
                3.0f,
                new ConfigDescription("Adrenaline multiplier for standard one-handed weapon hits, including one-handed axes and clubs. Range: 0 to 10. Restart the game after changing this value.", range));

            PolearmAttackMultiplier = config.Bind(
                "Adrenaline Multipliers",
                "PolearmHit",
                3.5f,
                new ConfigDescription("Adrenaline multiplier for polearm hits, such as atgeirs. Range: 0 to 10. Restart the game after changing this value.", range));

            HeavyTwoHandedAttackMultiplier = config.Bind(
                "Adrenaline Multipliers",
                "HeavyTwoHandedHit",
                4.0f,
                new ConfigDescription("Adrenaline multiplier for two-handed weapon hits. Range: 0 to 10. Restart the game after changing this value.", range));

            // The block defaults sit below every attack default. Shields get twice the weapon
            // value, 2.0 against 1.0.
            BlockAndParryMultiplier = config.Bind(
                "Adrenaline Multipliers",
                "WeaponBlockAndParry",
                1.0f,
                new ConfigDescription("Adrenaline multiplier gained from blocking and parrying with weapons. Range: 0 to 10. Restart the game after changing this value.", range));

            ShieldBlockAndParryMultiplier = config.Bind(
                "Adrenaline Multipliers",
                "ShieldBlockAndParry",
                2.0f,
                new ConfigDescription("Adrenaline multiplier gained from blocking and parrying with shields. Range: 0 to 10. Restart the game after changing this value.", range));
        }
    }
}
