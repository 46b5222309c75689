/*
 * Adjusts the game's behaviour for creatures the plugin made tameable. The TamingUpdate prefix
 * skips the game's taming progress for those prefabs. The HandleDestroyedZDO prefix records tamed
 * ones in the dead-ZDO table before the game processes their removal. The Follow prefix replaces
 * following for tamed flyers with an orbit around the followed object, or a direct flight when
 * they fall far behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using TameLab.Core;
using UnityEngine;

namespace TameLab
{
    [HarmonyPatch(typeof(Tameable), "TamingUpdate")]
    internal static class TamingUpdatePatch
    {
        private static bool Prefix(Tameable __instance)
        {
            // Returning false skips the original method, so every instance of an added prefab,
            // tamed or wild, gets no taming update.
            return !Plugin.Added.Contains(Utils.GetPrefabName(__instance.gameObject));
        }
    }

    [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
    [HarmonyPriority(Priority.First)]
    internal static class NoEwpLootPatch
    {
        /// <summary>
        /// Runs before other prefixes on the server only. For a tamed creature of an added prefab,
        /// it stamps the uid into the private dead-ZDO table with the current network time before
        /// the original method runs.
        /// </summary>
        private static void Prefix(ZDOMan __instance, ZDOID uid, Dictionary<ZDOID, long> ___m_deadZDOs)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                    return;
                ZDO zdo = __instance.GetZDO(uid);
                if (zdo != null && Plugin.AddedHashes.Contains(zdo.GetPrefab()) && zdo.GetBool(ZDOVars.s_tamed, false))
                    ___m_deadZDOs[uid] = ZNet.instance.GetTime().Ticks;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Удаление ручного существа: " + e);
            }
        }
    }

    /* Ручные летуны кружат вокруг хозяина; слишком далеко — летят к нему напрямую */
    [HarmonyPatch(typeof(BaseAI), "Follow")]
    internal static class BatOrbitPatch
    {
        /// <summary>
        /// The original Follow runs unless the creature is a tamed flyer of an added prefab with a
        /// valid view. Taking radius 6 as an example: beyond 12 m it flies straight to the target;
        /// otherwise it heads for an orbit point around the target from StableRules.Orbit, seeded
        /// with the time and its ZDO id. The last MoveTo flag is true beyond 9 m.
        /// </summary>
        private static bool Prefix(BaseAI __instance, ZNetView ___m_nview, GameObject go, float dt)
        {
            Character character = CharacterOf(__instance);
            if (go == null || character == null || ___m_nview == null || !___m_nview.IsValid() ||
                !Flyers.TryGetValue(___m_nview.GetZDO().GetPrefab(), out string prefab) ||
                !character.IsTamed() || !Plugin.Added.Contains(prefab))
                return true;
            float radius = Plugin.BatFollowDistance.Value;
            Vector3 target = go.transform.position;
            float distance = Utils.DistanceXZ(target, __instance.transform.position);
            if (distance > radius * 2f)
            {
                MoveTo(__instance, dt, target, 0f, true);
                return false;
            }
            StableRules.Orbit(radius, ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time,
                (int)___m_nview.GetZDO().m_uid.ID, out float x, out float y, out float z);
            MoveTo(__instance, dt, target + new Vector3(x, y, z), 1f, distance > radius * 1.5f);
            return false;
        }

        /// <summary>
        /// Built once from the Flyer goods, keyed by the same stable name hash that ZDO.GetPrefab
        /// returns.
        /// </summary>
        private static readonly Dictionary<int, string> Flyers = StableRules.Goods
            .Where(g => g.Flyer)
            .ToDictionary(g => g.Prefab.GetStableHashCode(), g => g.Prefab);

        /// <summary>
        /// Accessors for BaseAI's private character field and MoveTo method, created once through
        /// Harmony reflection helpers.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, Character> CharacterOf =
            AccessTools.FieldRefAccess<BaseAI, Character>("m_character");

        private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
            AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
                AccessTools.Method(typeof(BaseAI), "MoveTo"));
    }
}
