using HarmonyLib;

namespace UltraVox
{
    [HarmonyPatch(typeof(ItemIdentifier), "PickUp")]
    static class SkullPickedUp
    {
        static void Postfix(ItemIdentifier __instance)
        {
            ModLog.Guard("Skull picked up", () =>
            {
                if (VoiceBank.CurrentLevel != "0-S")
                    return;

                string which = __instance.itemType == ItemType.SkullBlue ? "BlueSkull"
                             : __instance.itemType == ItemType.SkullRed  ? "RedSkull"
                             : null;
                if (which == null || !SpecialMoments.FirstTime(which))
                    return;

                (SpecialMoments.Wicked()
                    ?? EnemyVoice.ForStandIn(__instance.gameObject, "Wicked")).Say(which);
            });
        }
    }

    [HarmonyPatch(typeof(ItemPlaceZone), "CheckItem")]
    static class RedSkullPlaced
    {
        /// <summary>
        /// Wicked() only finds active objects, so Wicked is looked up before CheckItem while it may
        /// still be active. Preliminary checks are ignored.
        /// </summary>
        static void Prefix(bool prelim, out EnemyVoice __state)
        {
            EnemyVoice wicked = null;
            ModLog.Guard("Red skull placed (before)", () =>
            {
                if (!prelim && VoiceBank.CurrentLevel == "0-S")
                    wicked = SpecialMoments.Wicked();
            });
            __state = wicked;
        }

        static void Postfix(ItemPlaceZone __instance, EnemyVoice __state)
        {
            ModLog.Guard("Red skull placed", () =>
            {
                // Speaks only if this zone takes the red skull and Wicked's object, active before
                // CheckItem, is now inactive.
                if (__state == null
                    || __instance.acceptedItemType != ItemType.SkullRed
                    || __state.gameObject.activeInHierarchy)
                    return;

                if (SpecialMoments.FirstTime("RedSkullPlaced"))
                    __state.SayDetached("RedSkullPlaced");
            });
        }
    }

    [HarmonyPatch(typeof(BossHealthBar), "OnEnable")]
    static class BossBarShown
    {
        static void Postfix(BossHealthBar __instance)
        {
            ModLog.Guard("Boss bar shown", () =>
            {
                // Looks on the bar's own object first, then up its parents.
                var voice = __instance.GetComponent<EnemyVoice>();
                if (voice == null)
                    voice = __instance.GetComponentInParent<EnemyVoice>();
                if (voice != null)
                    voice.OnBossBarShown();
            });
        }
    }
}
