/*
 * Checks what was written while the fixture loaded the plugin. The load message must count one
 * voice per embedded subtitles.tsv resource, 34 in all. No hook may log "not found", and the
 * config file must contain every setting key.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace UltraVox.Tests
{
    public class LoadingTests : PluginTest
    {
        public LoadingTests(PluginFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void PluginLoadsWithEveryVoiceAndEveryHook()
        {
            string log = File.ReadAllText(PluginFixture.LogFile);
            int voices = typeof(Plugin).Assembly.GetManifestResourceNames().Where(n => n.EndsWith("/subtitles.tsv")).Count();
            Assert.Contains($"UltraVox 1.0.0 loaded with voices for {voices} enemies", log);
            Assert.Equal(34, voices);
            Assert.DoesNotContain("not found", log);
            string config = File.ReadAllText(Fixture.ConfigFile);
            foreach (string key in new[] { "Enabled", "Volume", "Subtitles", "ColoredSubtitles", "ChatterSeconds", "LogVoiceEvents", "AlwaysMaleMindflayer" })
                Assert.Contains(key + " = ", config);
        }
    }
}
