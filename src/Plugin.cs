/*
 * Mod entry point. Awake binds the config entries, registers the bank and tame admin modules and
 * the shop tab, and applies every Harmony patch in the assembly. One of those patches calls Apply
 * after each ZNetScene Awake; Apply adds a Tameable to the listed prefabs and records them in
 * Added and AddedHashes, which the other patches and Herd consult. Update runs the shop tab and
 * admin channel every frame, and on a ready server it runs the stable: Prepare once, then Tick
 * every 5 seconds and Scan every second after a successful start.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using Elralix.Admin;
using TameLab.Core;
using UnityEngine;

namespace TameLab
{
    /* Добавляет приручаемость существам из списка Лавки и регистрирует админ-команды;
       настройки — в конфиге мода */
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("elralix.Path")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id and as the name passed to AdminChannel.CheckFile.
        /// </summary>
        public const string Guid = "elralix.TameLab";
        public const string Name = "Tame Lab";
        public const string Version = "0.9.0";
        /// <summary>
        /// Prefab whose Tameable supplies the tamed, soothe and pet effects copied in Apply.
        /// </summary>
        private const string EffectsSource = "Wolf";

        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> StableEnabled;
        /// <summary>
        /// One entry per good sold, keyed by prefab name under the "Prices" section; Herd.Set
        /// checks price values by that section name.
        /// </summary>
        internal static readonly Dictionary<string, ConfigEntry<string>> Prices = new Dictionary<string, ConfigEntry<string>>();
        internal static ConfigEntry<int> StableLimit;
        internal static ConfigEntry<float> StableRadius;
        internal static ConfigEntry<float> PetHealthMultiplier, PetRegenMinutes;
        internal static ConfigEntry<int> BatLimit, VoltureLimit, BossLimit;
        internal static ConfigEntry<float> BatFollowDistance, CallCooldown;
        internal static ConfigFile Settings;

        /// <summary>
        /// The config entries are bound before the admin handlers and patches are registered, so
        /// every static entry is set before any handler or patch reads it.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Settings = Config;
            StableEnabled = Config.Bind("Stable", "Enabled", true,
                "Лавка: счёт монет в Чертоге славы и покупка ручного существа в окне F8 (настройки читает сервер).");
            // Each price key is the prefab name itself, so the full key reads "Prices." followed
            // by the prefab name.
            foreach (Good good in StableRules.SoldGoods)
                Prices[good.Prefab] = Config.Bind("Prices", good.Prefab, good.DefaultPrices, good.Description +
                    ": цены в монетах через запятую — без звёзд, 1 звезда, 2 звезды.");
            StableLimit = Config.Bind("Stable", "MaxTotalPerPlayer", 3,
                "Сколько живых купленных существ всех видов вместе может быть у игрока.");
            BossLimit = Config.Bind("Stable", "MaxBossesPerPlayer", 2,
                new ConfigDescription("Сколько живых ручных мини-боссов (Тангр, Гейрафа вместе) может быть у игрока; их создаёт только администратор, в Лавке их нет.",
                    new AcceptableValueRange<int>(0, 10)));
            BatLimit = Config.Bind("Stable", "MaxBatsPerPlayer", 10,
                new ConfigDescription("Сколько живых ручных летучих мышей может быть у игрока; их создаёт только администратор (elralix tame spawn), в Лавке их нет.",
                    new AcceptableValueRange<int>(0, 100)));
            VoltureLimit = Config.Bind("Stable", "MaxVolturesPerPlayer", 10,
                new ConfigDescription("Сколько живых ручных стервулканников может быть у игрока; их создаёт только администратор (elralix tame spawn), в Лавке их нет.",
                    new AcceptableValueRange<int>(0, 100)));
            CallCooldown = Config.Bind("Stable", "CallCooldownSeconds", StableRules.DefaultCallCooldownSeconds,
                new ConfigDescription("Пауза в секундах между призывами своих существ кнопкой «Позвать» в окне F8 (существа переносятся к игроку из любого места).",
                    new AcceptableValueRange<float>(0f, 3600f)));
            StableRadius = Config.Bind("Stable", "BuyRadius", 30f,
                "Покупать можно не дальше стольких метров от сундука счёта (весь Чертог славы); 0 — откуда угодно.");
            /* Характеристики — у всех ручных существ, не только из Лавки. */
            PetHealthMultiplier = Config.Bind("Pet", "HealthMultiplier", StableRules.DefaultHealthMultiplier,
                new ConfigDescription("Во сколько раз у ручного существа больше здоровья, чем у дикого того же уровня. Дикие не меняются.",
                    new AcceptableValueRange<float>(1f, 10f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            PetRegenMinutes = Config.Bind("Pet", "RegenMinutes", StableRules.DefaultRegenMinutes,
                new ConfigDescription("За сколько минут ручное существо само восстанавливает здоровье от нуля до полного. В игре 60 минут.",
                    new AcceptableValueRange<float>(1f, 120f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            BatFollowDistance = Config.Bind("Pet", "BatFollowDistance", StableRules.DefaultBatFollowDistance,
                new ConfigDescription("На каком расстоянии в метрах ручные летучие мыши и стервулканники кружат вокруг хозяина (в игре все ручные держатся в 3 м). Дальше двойного расстояния летят к хозяину напрямую.",
                    new AcceptableValueRange<float>(3f, 30f), new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // The bank module is served by Stable.Instance.HandleAdmin and the tame module by
            // Herd.HandleAdmin.
            AdminChannel.Register("bank", BankAdmin.Verbs, Stable.Instance.HandleAdmin, Log);
            AdminChannel.Register(TameAdmin.Module, TameAdmin.Verbs, Herd.HandleAdmin, Log);
            ShopTab.Register();

            // PatchAll applies every HarmonyPatch class in this assembly, including
            // ZNetSceneAwakePatch, which triggers Apply.
            new Harmony(Guid).PatchAll();
            Log.LogInfo(Name + " " + Version + " загружен.");
        }

        /// <summary>
        /// ShopTab and AdminChannel are updated every frame on every machine. The stable work below
        /// runs only when the stable is enabled, this is the server, the listed managers exist and
        /// world locations are generated.
        /// </summary>
        private void Update()
        {
            ShopTab.Update();
            AdminChannel.Tick();
            if (!StableEnabled.Value || ZNet.instance == null || !ZNet.instance.IsServer() ||
                ZDOMan.instance == null || ZNetScene.instance == null || ObjectDB.instance == null ||
                ZoneSystem.instance == null || !ZoneSystem.instance.LocationsGenerated)
                return;
            try
            {
                // Scan is checked before the 5-second gate, so once started it runs about every
                // second, independent of the slower Tick.
                if (_started && Time.time >= _nextScan)
                {
                    _nextScan = Time.time + 1f;
                    Stable.Instance.Scan();
                }
                if (Time.time < _nextTick)
                    return;
                // The next tick is scheduled before Prepare or Tick runs, so a tick that throws
                // still waits 5 seconds before retrying.
                _nextTick = Time.time + 5f;
                // Prepare runs on the first tick only. If it fails, _nextTick becomes
                // float.MaxValue, so neither Prepare nor Tick runs again, and since _started stays
                // false, Scan never runs either.
                if (!_started)
                {
                    if (!Stable.Instance.Prepare())
                    {
                        _nextTick = float.MaxValue;
                        return;
                    }
                    _started = true;
                }
                // File commands for the bank handler are checked on the same 5-second cadence as
                // Tick.
                AdminChannel.CheckFile(Guid, "Лавка", Stable.Instance.HandleAdmin);
                Stable.Instance.Tick();
            }
            catch (Exception e)
            {
                // Errors are logged and Update continues on the next frame instead of stopping the
                // stable.
                Log.LogError("Лавка: ошибка: " + e);
            }
        }

        /// <summary>
        /// These hold Time.time values. Both start at 0, so the first eligible frame ticks at once.
        /// </summary>
        private float _nextTick;
        private float _nextScan;
        private bool _started;

        /// <summary>
        /// Can run on every ZNetScene Awake. A prefab that already has a Tameable is skipped, so
        /// repeated runs add nothing twice. A prefab that was tameable in the base game is never
        /// put into Added, so the other patches leave it alone.
        /// </summary>
        internal static void Apply()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
                return;
            /* эффекты приручения берём у волка */
            Tameable leader = scene.GetPrefab(EffectsSource)?.GetComponent<Tameable>();
            foreach (var good in StableRules.Goods)
            {
                string name = good.Prefab;
                GameObject prefab = scene.GetPrefab(name);
                if (prefab == null)
                {
                    Log.LogWarning("Префаб " + name + " не найден.");
                    continue;
                }
                // A Tameable is added only to prefabs that have both MonsterAI and Character.
                if (prefab.GetComponent<MonsterAI>() == null || prefab.GetComponent<Character>() == null)
                {
                    Log.LogWarning("Префаб " + name + " без MonsterAI или Character, приручаемость не добавлена.");
                    continue;
                }
                if (prefab.GetComponent<Tameable>() != null)
                {
                    Log.LogInfo(Added.Contains(name)
                        ? name + ": приручаемость уже добавлена."
                        : name + ": приручаем в игре, не меняю.");
                    continue;
                }
                var tameable = prefab.AddComponent<Tameable>();
                tameable.m_commandable = true; /* кнопка «Следовать» */
                tameable.m_fedDuration = float.MaxValue; /* без голода */
                if (leader != null)
                {
                    tameable.m_tamedEffect = leader.m_tamedEffect;
                    tameable.m_sootheEffect = leader.m_sootheEffect;
                    tameable.m_petEffect = leader.m_petEffect;
                }
                Added.Add(name);
                // The hash is taken from the prefab's name so it can be compared with
                // ZDO.GetPrefab values on world objects.
                AddedHashes.Add(prefab.name.GetStableHashCode());
                Log.LogInfo(name + ": приручаемость добавлена.");
            }
        }

        /// <summary>
        /// Filled only by Apply, with ordinal matching, so prefab names must match in exact case.
        /// </summary>
        internal static readonly HashSet<string> Added = new HashSet<string>(StringComparer.Ordinal);
        internal static readonly HashSet<int> AddedHashes = new HashSet<int>(); /* хэши имён префабов */
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetSceneAwakePatch
    {
        /// <summary>
        /// Runs after the game's ZNetScene Awake, once prefabs can be looked up by name.
        /// </summary>
        private static void Postfix()
        {
            Plugin.Apply();
        }
    }
}
