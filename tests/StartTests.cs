using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace BetterBeginnings.Tests
{
    public class StartTests
    {
        private const string Owner = "com.belrovia.betterbeginnings";

        /// <summary>
        /// J1: every patch class of the plug-in has its method patched by this owner, and the
        /// config file holds the seven multipliers with their descriptions.
        /// </summary>
        [Fact]
        public void StartAppliesEveryPatchAndWritesTheConfig()
        {
            TestWorld.Start();
            var patched = Harmony.GetAllPatchedMethods().Where(method => Harmony.GetPatchInfo(method).Owners.Contains(Owner)).ToList();
            var patchClasses = typeof(Plugin).Assembly.GetTypes().Where(type => type.GetCustomAttributes<HarmonyPatch>().Any()).ToList();
            // 46 patch classes: one patches two methods and two share Player.AddAdrenaline.
            Assert.Equal(46, patchClasses.Count);
            Assert.Equal(46, patched.Count);

            string text = File.ReadAllText(Path.Combine("BepInEx", "config", Owner + ".cfg"));
            foreach (string key in new[] { "DaggerHit", "FastOneHandedHit", "StandardOneHandedHit", "PolearmHit", "HeavyTwoHandedHit", "WeaponBlockAndParry", "ShieldBlockAndParry" })
                Assert.Contains(key + " = ", text);
            Assert.Contains("[Adrenaline Multipliers]", text);
            Assert.Contains("## Adrenaline multiplier for dagger hits. Range: 0 to 10.", text);
            Assert.Contains("[Virtual Health]", text);
        }

        /// <summary>
        /// J1: saved values are read back, and one out of range is clamped to it.
        /// </summary>
        [Fact]
        public void SavedValuesAreReadBackAndClamped()
        {
            Plugin plugin = TestWorld.Plugin;
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "[Adrenaline Multipliers]\nDaggerHit = 25\nPolearmHit = 3.25\n");
                AdrenalineGainConfig.Initialize(new ConfigFile(path, typeof(Plugin).GetCustomAttribute<BepInPlugin>()));
                Assert.Equal(10f, AdrenalineGainConfig.DaggerAttackMultiplier.Value);
                Assert.Equal(3.25f, AdrenalineGainConfig.PolearmAttackMultiplier.Value);
                Assert.Contains("DaggerHit = 10", File.ReadAllText(path));
            }
            finally
            {
                AdrenalineGainConfig.Initialize(plugin.Config);
                File.Delete(path);
            }
        }
    }
}
