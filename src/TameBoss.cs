/*
 * Keeps tamed mini-bosses of the plugin's Bosses group from acting as bosses. Is recognises such a
 * creature by its tamed state and its ZDO prefab hash. The IsBoss postfix then reports false for
 * it, and the OnDeath prefix clears its defeat key and removes its drop component before the
 * game's own death handling runs.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using TameLab.Core;
using UnityEngine;

namespace TameLab
{
    /* Ручной мини-босс не считается боссом: без полоски босса, а при гибели — без ключа
       и без добычи. */
    internal static class TameBoss
    {
        /// <summary>
        /// A creature counts only if it has a valid network view, is tamed, and its prefab hash is
        /// both in AddedHashes and equal to a Bosses-group good. Wild copies and prefabs tameable
        /// in the base game return false.
        /// </summary>
        internal static bool Is(Character character)
        {
            ZNetView view = character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !character.IsTamed())
                return false;
            int hash = view.GetZDO().GetPrefab();
            return Plugin.AddedHashes.Contains(hash) &&
                StableRules.Goods.Any(g => g.Group == LimitGroup.Bosses && g.Prefab.GetStableHashCode() == hash);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.IsBoss))]
    internal static class TameBossBarPatch
    {
        private static void Postfix(Character __instance, ref bool __result)
        {
            // Only a true result on a character flagged m_boss is changed; every other result
            // passes through unchanged.
            if (__result && __instance.m_boss && TameBoss.Is(__instance))
                __result = false;
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class NoBossRewardsPatch
    {
        private static void Prefix(Character __instance)
        {
            try
            {
                if (__instance.IsPlayer() || !TameBoss.Is(__instance))
                    return;
                __instance.m_defeatSetGlobalKey = ""; /* ключа «босс побеждён» игра не ставит */
                CharacterDrop drop = __instance.GetComponent<CharacterDrop>();
                if (drop != null)
                {
                    // Drops are disabled and the component is destroyed at once, before the
                    // original OnDeath runs.
                    drop.SetDropsEnabled(false);
                    Object.DestroyImmediate(drop);
                }
                Plugin.Log.LogInfo("Ручной " + Utils.GetPrefabName(__instance.gameObject) +
                    " погиб: без сундука задания и без ключа.");
            }
            catch (System.Exception e)
            {
                // Any error is logged and swallowed, so the creature's death still goes ahead.
                Plugin.Log.LogError("Гибель ручного мини-босса: " + e);
            }
        }
    }
}
