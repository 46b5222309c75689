/*
 * Gives tamed creatures of the plugin's species more health and their own regeneration time. The
 * GetMaxHealthBase postfix multiplies base health for creatures that IsPet accepts. Refresh sets
 * the regeneration time and, when the maximum moves, rescales current health and applies the new
 * maximum.
 */
using HarmonyLib;
using Jotunn.Utils;
using TameLab.Core;
using UnityEngine;

namespace TameLab
{
    /* Здоровье и регенерация ручных существ тех видов, которым добавлена приручаемость */
    internal static class TameStats
    {
        /* ручной того вида, что приручает Лаба */
        internal static bool IsPet(Character character, ZNetView view)
        {
            // Only tamed non-player characters with a valid view and an added prefab hash pass.
            if (view == null || !view.IsValid() || character.IsPlayer() || !character.IsTamed())
                return false;
            return Plugin.AddedHashes.Contains(view.GetZDO().GetPrefab());
        }

        /* Время регенерации и максимум здоровья ручного — по текущим настройкам */
        internal static void Refresh(Character character)
        {
            // The regeneration time is set from minutes even for a dead character; the health
            // changes below are skipped for it.
            character.m_regenAllHPTime = Plugin.PetRegenMinutes.Value * 60f;
            if (character.IsDead())
                return;
            float from = character.GetMaxHealth();
            // The base value already includes the pet multiplier from the patch below. For
            // example, base 200 with multiplier 2 gives 400, and at level 3 the target is 1200.
            float to = character.GetMaxHealthBase() * character.GetLevel();
            // Differences under 1 point are ignored, so repeated calls with unchanged settings
            // neither reset health nor log again.
            if (Mathf.Abs(to - from) < 1f)
                return;
            float scaled = StableRules.ScaleHealth(character.GetHealth(), from, to);
            character.SetMaxHealth(to);
            character.SetHealth(scaled);
            Plugin.Log.LogInfo($"{Utils.GetPrefabName(character.gameObject)} уровня {character.GetLevel()}: " +
                $"максимум здоровья {from:0} → {to:0}, сейчас {scaled:0}.");
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetMaxHealthBase))]
    internal static class PetHealthPatch
    {
        private static void Postfix(Character __instance, ZNetView ___m_nview, ref float __result)
        {
            // Only pets get the multiplier; wild creatures of the same species keep their base
            // value.
            if (TameStats.IsPet(__instance, ___m_nview))
                __result *= Plugin.PetHealthMultiplier.Value;
        }
    }
}
