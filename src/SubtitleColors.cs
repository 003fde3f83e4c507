/*
 * Wraps subtitle text in a rich-text colour tag chosen by speaker. Paint first looks for a colour
 * for the exact enemy and line, then for the enemy alone. It returns the text unchanged when
 * coloured subtitles are off or neither key exists.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UltraVox
{
    internal static class SubtitleColors
    {
        /// <summary>
        /// Alpha is always full, and only RGB reaches the tag.
        /// </summary>
        private static Color32 Rgb(byte r, byte g, byte b)
            => new Color32(r, g, b, 0xFF);

        public static string Paint(string enemyName, string lineName, string text)
        {
            // Example: enemy "ShopTerminal" with line "Boot@P-2_1" matches lineColors and gets
            // (255, 0, 0). Any other ShopTerminal line falls back to the ShopTerminal entry in
            // colors.
            if (!Plugin.ColoredSubtitles.Value
                || (!lineColors.TryGetValue(enemyName + "/" + lineName, out var c)
                    && !colors.TryGetValue(enemyName, out c)))
                return text;

            // ToHtmlStringRGB gives six hex digits, so (255, 0, 0) becomes <color=#FF0000>.
            return $"<color=#{ColorUtility.ToHtmlStringRGB(c)}>{text}</color>";
        }

        /// <summary>
        /// Keys must match EnemyName exactly. Some names share a colour, for example V2 and
        /// V2Second.
        /// </summary>
        private static readonly Dictionary<string, Color32> colors = new Dictionary<string, Color32>
        {
            ["MaliciousFace"] = Rgb(155, 95, 57),
            ["Swordsmachine"] = Rgb(227, 181, 60),
            ["Cerberus"] = Rgb(100, 75, 75),
            ["Streetcleaner"] = Rgb(215, 100, 0),
            ["HideousMass"] = Rgb(124, 10, 11),
            ["Mindflayer"] = Rgb(117, 247, 215),
            ["MindflayerMale"] = Rgb(117, 247, 215),
            ["Virtue"] = Rgb(93, 110, 250),
            ["Stalker"] = Rgb(195, 110, 31),
            ["Sisyphus"] = Rgb(208, 102, 29),
            ["Turret"] = Rgb(159, 189, 57),
            ["Idol"] = Rgb(210, 236, 255),
            ["Ferryman"] = Rgb(150, 187, 213),
            ["Mannequin"] = Rgb(216, 188, 176),
            ["Gutterman"] = Rgb(133, 101, 51),
            ["Guttertank"] = Rgb(220, 0, 0),
            ["Providence"] = Rgb(255, 255, 234),
            ["Deathcatcher"] = Rgb(235, 82, 91),
            ["V2"] = Rgb(183, 22, 9),
            ["V2Second"] = Rgb(183, 22, 9),
            ["Minos"] = Rgb(84, 25, 102),
            ["Leviathan"] = Rgb(163, 13, 33),
            ["MirrorReaper"] = Rgb(63, 44, 49),
            ["Geryon"] = Rgb(213, 26, 30),
            ["Wicked"] = Rgb(50, 50, 50),
            ["Centaur"] = Rgb(75, 65, 65),
            ["ShopTerminal"] = Rgb(245, 205, 0),
            ["ConfigTerminal"] = Rgb(0, 145, 220),
            ["DualRed"] = Rgb(200, 50, 50),
            ["DualBlue"] = Rgb(50, 50, 200),
            ["HellItself"] = Rgb(150, 0, 0),
        };

        /// <summary>
        /// Per-line overrides keyed "enemy/line", checked before colors.
        /// </summary>
        private static readonly Dictionary<string, Color32> lineColors = new Dictionary<string, Color32>
        {
            ["ShopTerminal/Boot@P-2_1"] = Rgb(255, 0, 0),
        };
    }
}
