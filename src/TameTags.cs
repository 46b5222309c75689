/*
 * Limits taming and naming for creatures of added prefabs. The Tame prefix refuses event
 * creatures, ones carrying any of the hunt tags, and ones with an override hover name. The GetName
 * postfix shows that override name for wild creatures of those prefabs.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Utils;

namespace TameLab
{
    /* Не приручаются существа событий, помеченные охотой и с заданным именем */
    [HarmonyPatch(typeof(Tameable), "Tame")]
    internal static class SpecialMobsPatch
    {
        /// <summary>
        /// ZDO string keys; a non-empty value under any one of them blocks taming.
        /// </summary>
        private static readonly string[] Tags =
        {
            "elralix.BountyHunt.tag",
            "elralix.Path.hunt",
            "elralix.Path.hunt.retinue"
        };

        private static bool Prefix(Tameable __instance, ZNetView ___m_nview, MonsterAI ___m_monsterAI)
        {
            ZDO zdo = ___m_nview != null ? ___m_nview.GetZDO() : null;
            // Prefabs the plugin did not make tameable, or creatures with no ZDO, go through the
            // game's normal Tame.
            if (zdo == null || !Plugin.Added.Contains(Utils.GetPrefabName(__instance.gameObject)))
                return true;
            if (___m_monsterAI != null && ___m_monsterAI.IsEventCreature())
                return false;
            foreach (string tag in Tags)
                if (zdo.GetString(tag, "") != "")
                    return false;
            // Taming is allowed only when no override name is set; a name made only of spaces
            // counts as unset.
            return string.IsNullOrWhiteSpace(zdo.GetString(ZDOVars.s_overrideHoverName, ""));
        }
    }

    /* Заданное имя дикого существа показываем вместо обычного */
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetName))]
    internal static class LeaderNamePatch
    {
        private static void Postfix(Tameable __instance, ZNetView ___m_nview, Character ___m_character, ref string __result)
        {
            ZDO zdo = ___m_nview != null && ___m_nview.IsValid() ? ___m_nview.GetZDO() : null;
            // Tamed creatures keep the name the game gives them; only wild ones are considered.
            if (zdo == null || ___m_character == null || ___m_character.IsTamed())
                return;
            string banner = zdo.GetString(ZDOVars.s_overrideHoverName, "");
            if (!string.IsNullOrWhiteSpace(banner) && Plugin.Added.Contains(Utils.GetPrefabName(__instance.gameObject)))
                __result = banner;
        }
    }
}
