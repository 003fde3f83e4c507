/*
 * Tests the shop and config terminals' voices. Build loads a level and adds a ShopZone, optionally
 * with a ShopCategory child. On also switches the zone on and waits 3 s for the greeting. Parts
 * made under the zone stand for its buttons and items. Said counts played lines of the Placeholder
 * actor's first take, so a greeting and later clicks can be counted separately.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace UltraVox.Tests
{
    public class TerminalTests : PluginTest
    {
        public TerminalTests(PluginFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Counts played lines for the first take of the given line by the Placeholder actor of the
        /// voice.
        /// </summary>
        int Said(string line, string voice = "ShopTerminal") => Lines($"played {voice}/Placeholder/{line}_1.wav").Count;

        /// <summary>
        /// Creates a component on a child of the zone. Parts outside a zone are checked separately
        /// below.
        /// </summary>
        static T Part<T>(ShopZone zone, string name) where T : Component => Make<T>(name, parent: zone.transform);

        ShopZone Build(string scene, string name, bool category)
        {
            Level(scene);
            var zone = new GameObject(name).AddComponent<ShopZone>();
            if (category)
                Part<ShopCategory>(zone, "Category");
            Engine.Run(1f);
            return zone;
        }

        ShopZone On(string scene, string name = "Shop", bool category = true)
        {
            var zone = Build(scene, name, category);
            zone.TurnOn();
            Engine.Run(3f);
            return zone;
        }

        [Fact]
        public void ShopGreetsHalfASecondAfterSwitchOn()
        {
            var zone = Build("Level 1-1", "Shop", true);
            StatsManager.Instance.SendInfo();
            zone.TurnOn();
            // The greeting is not out 0.45 s after switch-on, but it is out by 0.55 s.
            Engine.Run(0.45f);
            Assert.Equal(0, Said("Boot"));
            Engine.Run(0.1f);
            Assert.Equal(1, Said("Boot"));
            Assert.Single(Lines("Log: Subtitle: <color=#F5CD00>[Boot_1]</color>"));
        }

        [Fact]
        public void GreetingFollowsLevelLastResultAndCooldown()
        {
            On("Level P-2");
            // Level P-2 has its own greeting, subtitled in red.
            Assert.Single(Lines("Log: Subtitle: <color=#FF0000>[Boot@P-2_1]</color>"));
            On("Level 5-3");
            Assert.Equal(1, Said("Flipped"));
            // Sending a rank score of 12 makes the next greeting Prank instead of Boot.
            StatsManager.Instance.rankScore = 12;
            StatsManager.Instance.SendInfo();
            On("Level 1-1");
            Assert.Equal((1, 0), (Said("Prank"), Said("Boot")));
            // Once cheats are enabled, Cheats wins over Prank.
            new GameObject("Assist").AddComponent<AssistController>().cheatsEnabled = true;
            StatsManager.Instance.rankScore = 12;
            StatsManager.Instance.SendInfo();
            On("Level 1-1");
            Assert.Equal((1, 0), (Said("Cheats"), Said("Prank")));
            var zone = On("Level 1-1");
            Assert.Equal(1, Said("Boot"));
            zone.TurnOff();
            // Switching back on after 15 s off is logged as skipped. After 21 s off, the greeting
            // plays again.
            Engine.Run(15f);
            zone.TurnOn();
            Engine.Run(3f);
            Assert.Equal(1, Said("Boot"));
            Assert.Single(Lines("Boot: skipped: this terminal only just switched off"));
            zone.TurnOff();
            Engine.Run(21f);
            zone.TurnOn();
            Engine.Run(3f);
            Assert.Equal(2, Said("Boot"));
            // A zone named Switch without a category greets nothing.
            On("Level 1-1", "Switch", false);
            Assert.Empty(Lines("played"));
        }

        [Fact]
        public void ConfigTerminalsAnswerTabsWavesAndResults()
        {
            var zone = On("uk_construct", "Sandbox Shop", false);
            Assert.Equal(1, Said("Sandbox", "ConfigTerminal"));
            var themes = Part<Button>(zone, "Themes Button");
            var music = Part<Button>(zone, "Music Button");
            themes.OnPointerClick(null);
            Engine.Run(3f);
            // A click on a button that is not interactable is ignored. So is a click on a button
            // that is inactive. Each tab line therefore plays once.
            music.interactable = false;
            music.OnPointerClick(null);
            themes.gameObject.SetActive(false);
            themes.OnPointerClick(null);
            Engine.Run(3f);
            music.interactable = true;
            music.OnPointerClick(null);
            Assert.Equal((1, 1), (Said("Patterns", "ConfigTerminal"), Said("Music", "ConfigTerminal")));

            On("Endless", "Cybergrind Shop", false);
            Assert.Equal(1, Said("Cybergrind", "ConfigTerminal"));
            var grid = new GameObject("Grid").AddComponent<EndlessGrid>();
            // A wave that starts right after the greeting gets no Wave line. The next wave, 3 s
            // later, does.
            grid.NextWave();
            Assert.Equal(0, Said("Wave"));
            Engine.Run(3f);
            grid.NextWave();
            Assert.Equal(1, Said("Wave"));
            var rank = new GameObject("Rank").AddComponent<FinalCyberRank>();
            // Appear without gameOver is silent. With gameOver, CyberDeath is heard only once over
            // the two calls.
            rank.Appear();
            Assert.Equal(0, Said("CyberDeath"));
            rank.gameOver = true;
            rank.Appear();
            Engine.Run(3f);
            rank.Appear();
            Assert.Equal(1, Said("CyberDeath"));
        }

        [Fact]
        public void ShopAnswersTabsPurchasesAndIdling()
        {
            var zone = On("Level 1-1");
            var weapons = Part<ShopButton>(zone, "WeaponsButton");
            var enemies = Part<ShopButton>(zone, "EnemiesButton");
            weapons.OnPointerClick(null);
            Engine.Run(3f);
            enemies.failure = true;
            // A failed tab click says nothing.
            enemies.OnPointerClick(null);
            Engine.Run(3f);
            enemies.failure = false;
            enemies.OnPointerClick(null);
            Part<VariationInfo>(zone, "Weapon").WeaponBought();
            // A weapon bought outside the zone gives no Purchase line.
            new GameObject("Elsewhere").AddComponent<VariationInfo>().WeaponBought();
            Assert.Equal((1, 1, 1), (Said("Shop"), Said("Enemies"), Said("Purchase")));
            zone.touchMode = true;
            Engine.Run(15f);
            // The mouse press restarts the idle timer. Idle is still silent 15 s after the press
            // and has played by 21 s.
            Input.PressMouseButton(0);
            Engine.Run(15f);
            Assert.Equal(0, Said("Idle"));
            Engine.Run(6f);
            Assert.Equal(1, Said("Idle"));
        }
    }
}
