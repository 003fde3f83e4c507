/*
 * Harmony postfixes on MinosArm's SlamDown, SlamLeft and SlamRight make the arm's living enemy say
 * "Chatter_4" once. TargetMethods hands all three methods to the single Postfix.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UltraVox
{
    [HarmonyPatch]
    static class MinosArmAttack
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            return new[] { "SlamDown", "SlamLeft", "SlamRight" }
                .Select(name => AccessTools.Method(typeof(MinosArm), name));
        }

        static void Postfix(MinosArm __instance)
        {
            ModLog.Guard("Minos arm attack", () =>
            {
                var enemy = __instance.GetComponent<EnemyIdentifier>();
                if (enemy == null || enemy.dead)
                    return;

                var voice = EnemyVoice.For(enemy);
                // Spoke stores the result of Say, so a failed attempt is tried again on the next
                // slam.
                if (!voice.Spoke)
                    voice.Spoke = voice.Say("Chatter_4");
            });
        }
    }
}
