/*
 * Loads the mod through a Host and checks its MelonInfo name and version. A file with
 * SettingsVersion 0 has MaxRange 18 rewritten to 10 and its version raised to 1, and CastRadius 5
 * clamped. A file already at version 1 keeps MaxRange 18.
 */
using System.Reflection;
using MelonLoader;
using Xunit;

namespace UltimateTelekinesis.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadingRegistersTheModMigratesOldDefaultsOnceAndClamps()
        {
            MelonInfoAttribute info = typeof(UltimateTelekinesisMod).Assembly.GetCustomAttribute<MelonInfoAttribute>();
            Assert.Equal(("Ultimate Telekinesis", "1.0.0"), (info.Name, info.Version));

            using (Host host = new Host("MaxRange = 18\nSettingsVersion = 0\nCastRadius = 5\n"))
            {
                Assert.Contains("MaxRange = 10", host.Preferences);
                Assert.Contains("SettingsVersion = 1", host.Preferences);
                // CreateEntry returns the entry that already exists, so this reads the value the
                // mod holds: 0.5 after the clamp, not the default of 0.
                Assert.Equal(0.5f, MelonPreferences.CreateCategory("UltimateTelekinesis").CreateEntry("CastRadius", 0f).Value);
                Assert.Contains("Initialized.", host.Log);
            }

            using (new Host("MaxRange = 18\nSettingsVersion = 1\n"))
            {
                Assert.Equal(18f, MelonPreferences.CreateCategory("UltimateTelekinesis").CreateEntry("MaxRange", 0f).Value);
            }
        }
    }
}
