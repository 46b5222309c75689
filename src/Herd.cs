/*
 * Serves the tame admin commands on the server. HandleAdmin passes a command line to TameAdmin
 * only once the world is loaded, with the shared Instance as host, and TameAdmin calls back
 * through the ITameHost members. Pets lists tamed creatures of every prefab the plugin made
 * tameable, Spawn places new ones around an online owner, and Remove destroys one by its uid.
 * Options and Set expose the mod's config entries. Spawn, Remove and Set end with a successful
 * change by calling Stable.Instance.SendStateToAll, so clients see the new state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Elralix.Admin;
using TameLab.Core;

namespace TameLab
{
    /* «elralix tame» — админ-команды ручных существ: список, создание, удаление и настройки.
       `set` проходит через конвертацию и границы настройки и сразу сохраняет конфиг.
       Разбор команд и формат ответа решает TameAdmin */
    internal sealed class Herd : ITameHost
    {
        /// <summary>
        /// The one host object handed to TameAdmin; it keeps no state of its own and reads
        /// everything from the live world and Plugin.
        /// </summary>
        internal static readonly Herd Instance = new Herd();

        /// <summary>
        /// Distance in metres from the owner at which spawned creatures are placed.
        /// </summary>
        private const float SpawnRing = 3f;

        /// <summary>
        /// Until this is a server with ZNet, ZDOMan and ZNetScene present, this returns a waiting
        /// message without dispatching, so the host methods below can use those instances without
        /// null checks.
        /// </summary>
        internal static string HandleAdmin(string line, string admin, string adminId)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() ||
                ZDOMan.instance == null || ZNetScene.instance == null)
                return "мир ещё загружается";
            return TameAdmin.Handle(line, adminId, Instance);
        }

        /// <summary>
        /// Builds a fresh snapshot on each call by walking world objects; nothing is cached between
        /// calls.
        /// </summary>
        public IReadOnlyList<PetInfo> Pets()
        {
            var list = new List<PetInfo>();
            // Reused across prefabs and cleared before each one, so every pass starts from an
            // empty list.
            var all = new List<ZDO>();
            foreach (var good in StableRules.Goods)
            {
                if (!Plugin.Added.Contains(good.Prefab))
                    continue;
                all.Clear();
                int page = 0;
                // The iterative call returns false until it has walked every ZDO of the prefab,
                // filling the list and advancing page between calls, so this loop runs until the
                // list is complete.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(good.Prefab, all, ref page)) { }
                // Wild creatures of the same prefab share these ZDOs, so only ones whose tamed
                // flag is true are reported.
                foreach (var zdo in all.Where(z => z.GetBool(ZDOVars.s_tamed, false)))
                {
                    // Level is clamped to at least 1, so a stored 0 reads as 1. Health and max
                    // health come out as -1 when the ZDO stores none. OwnerName is taken from the
                    // s_follow value.
                    Vector3 pos = zdo.GetPosition();
                    list.Add(new PetInfo
                    {
                        Uid = zdo.m_uid.ToString(),
                        Prefab = good.Prefab,
                        Level = Math.Max(1, zdo.GetInt(ZDOVars.s_level, 1)),
                        OwnerId = zdo.GetString(Stable.OwnerKey, ""),
                        OwnerName = zdo.GetString(ZDOVars.s_follow, ""),
                        X = pos.x,
                        Z = pos.z,
                        Health = zdo.GetFloat(ZDOVars.s_health, -1f),
                        MaxHealth = zdo.GetFloat(ZDOVars.s_maxHealth, -1f)
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Resolves a target peer among ready peers that have a character. A blank name selects the
        /// admin's own peer, text that AdminCommand.TryId accepts is matched by id, and anything
        /// else is matched by player name ignoring case. If two players share a name, the first in
        /// the peer list wins.
        /// </summary>
        public bool FindTarget(string who, string adminId, out string id, out string name, out string error)
        {
            ZNetPeer found = null;
            string w = (who ?? "").Trim();
            var peers = ZNet.instance.GetPeers().Where(p => p.IsReady() && !p.m_characterID.IsNone()).ToList();
            if (w == "")
                found = peers.FirstOrDefault(p => Stable.Id(p) == adminId);
            else if (AdminCommand.TryId(w, out string wanted))
                found = peers.FirstOrDefault(p => Stable.Id(p) == wanted);
            else
                found = peers.FirstOrDefault(p => string.Equals(p.m_playerName, w, StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                id = name = "";
                // A blank name that finds nothing means the admin is not in the world, for example
                // when the command came from a file, so the message asks for an online player.
                error = w == ""
                    ? "вас нет в мире (команда из файла?): укажите игрока в сети"
                    : "игрока «" + w + "» нет в мире: существо появляется рядом с хозяином, он должен быть в сети";
                return false;
            }
            id = Stable.Id(found);
            name = found.m_playerName;
            error = null;
            return true;
        }

        /// <summary>
        /// Every group not listed here, including any added later, falls back to the overall
        /// per-player limit StableLimit.
        /// </summary>
        public int Limit(LimitGroup group) => group switch
        {
            LimitGroup.Voltures => Plugin.VoltureLimit.Value,
            LimitGroup.Bats => Plugin.BatLimit.Value,
            LimitGroup.Bosses => Plugin.BossLimit.Value,
            _ => Plugin.StableLimit.Value
        };

        /// <summary>
        /// Refuses prefabs that Plugin.Apply did not make tameable, and needs the owner's character
        /// ZDO so it has a position and facing to spawn around.
        /// </summary>
        public bool Spawn(Good good, int level, int count, string ownerId, string ownerName, out string error)
        {
            if (!Plugin.Added.Contains(good.Prefab))
            {
                error = good.Prefab + " не приручаем на сервере (см. журнал при запуске)";
                return false;
            }
            ZNetPeer peer = ZNet.instance.GetPeers()
                .FirstOrDefault(p => Stable.Id(p) == ownerId && !p.m_characterID.IsNone());
            ZDO owner = peer == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            if (owner == null)
            {
                error = "персонажа игрока нет в мире";
                return false;
            }
            Vector3 spawnPos = owner.GetPosition();
            Quaternion spawnRot = owner.GetRotation();
            for (int i = 0; i < count; i++)
            {
                // Spreads creatures evenly on a ring that turns with the owner's facing. With
                // count 4 the angles are 0, 90, 180 and 270, so the first lands 3 m in front of
                // the owner and the rest 3 m to the side and behind. With count 1 the creature is
                // placed straight ahead.
                float angle = count == 1 ? 0f : 360f * i / count;
                Vector3 pos = spawnPos + spawnRot * (Quaternion.Euler(0f, angle, 0f) * Vector3.forward) * SpawnRing;
                // Flying creatures are lifted 2 m above the ring point.
                if (good.Flyer)
                    pos.y += 2f;
                Stable.Instance.Spawn(good.Prefab, pos, level, ownerId, ownerName);
            }
            Plugin.Log.LogInfo($"Приручение: создано {good.Prefab} уровня {level} ×{count} для {ownerName} ({ownerId}).");
            // State is sent once after the whole batch, not once per creature.
            Stable.Instance.SendStateToAll();
            error = null;
            return true;
        }

        /// <summary>
        /// Accepts only two colon-separated numbers. The first may carry a sign, but the second
        /// must be plain digits because NumberStyles.None rejects signs and spaces. So "-123:45"
        /// parses and "123:-4" does not.
        /// </summary>
        public bool Remove(string uid, out string what)
        {
            string[] parts = (uid ?? "").Split(':');
            if (parts.Length != 2 ||
                !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long user) ||
                !uint.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out uint id))
            {
                what = "«" + uid + "» — не id существа; id есть в list";
                return false;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(user, id));
            // Only tamed creatures of prefabs this plugin made tameable can be removed this way;
            // wild creatures and other objects with a valid id are refused.
            if (zdo == null || !Plugin.AddedHashes.Contains(zdo.GetPrefab()) ||
                !zdo.GetBool(ZDOVars.s_tamed, false))
            {
                what = "ручного существа с id " + uid + " нет (уже убрано или погибло?)";
                return false;
            }
            // The description is taken before the ZDO is destroyed, because afterwards Pets would
            // no longer list it. If no matching entry is found, the raw uid is used.
            PetInfo pet = Pets().FirstOrDefault(x => x.Uid == uid);
            what = pet == null ? uid : TameAdmin.Describe(pet);
            // The server takes ownership of the ZDO before destroying it.
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
            Plugin.Log.LogInfo($"Приручение: убрано {what}.");
            Stable.Instance.SendStateToAll();
            return true;
        }

        /// <summary>
        /// Lists every bound config entry, ordered ordinally by section and then by key. The
        /// allowed text is BepInEx's acceptable-values description with its prefixes removed and
        /// its range words translated, so "# Acceptable value range: From 0 to 10" becomes "от 0 до
        /// 10". A bool with no acceptable values shows "true или false", and any other type without
        /// limits shows an empty string.
        /// </summary>
        public IReadOnlyList<OptionInfo> Options() => Plugin.Settings.Keys
            .OrderBy(k => k.Section, StringComparer.Ordinal).ThenBy(k => k.Key, StringComparer.Ordinal)
            .Select(k =>
            {
                ConfigEntryBase e = Plugin.Settings[k];
                string tech = e.Description.AcceptableValues?.ToDescriptionString()
                    ?.Replace("# Acceptable value range: ", "").Replace("# Acceptable values: ", "").Trim()
                    ?? (e.SettingType == typeof(bool) ? "true или false" : "");
                return new OptionInfo
                {
                    Key = k.Section + "." + k.Key,
                    Value = e.GetSerializedValue(),
                    Description = e.Description.Description,
                    Allowed = tech.Replace("From ", "от ").Replace(" to ", " до ")
                };
            }).ToList();

        /// <summary>
        /// Returns null on success or a message on failure. The value must convert to the entry's
        /// type, pass the entry's acceptable values and, for the Prices section, parse as prices.
        /// It is then applied, and if ReloadPrices rejects the resulting set, the old value is put
        /// back before anything is saved.
        /// </summary>
        public string Set(string key, string value)
        {
            int dot = key.IndexOf('.');
            ConfigDefinition definition = Plugin.Settings.Keys
                .FirstOrDefault(k => k.Section + "." + k.Key == key);
            // A key with no dot or with a leading dot is rejected even if it matches a definition.
            if (dot <= 0 || definition == null)
                return "нет такой настройки";
            ConfigEntryBase entry = Plugin.Settings[definition];
            object wanted;
            try { wanted = TomlTypeConverter.ConvertToValue(value.Trim(), entry.SettingType); }
            catch (Exception) { return "«" + value + "» — не значение типа " + entry.SettingType.Name; }
            if (entry.Description.AcceptableValues != null &&
                !entry.Description.AcceptableValues.IsValid(wanted))
                return "допустимо: " + entry.Description.AcceptableValues.ToDescriptionString().Replace("# ", "");
            // Price entries are strings, so the cast gives the raw text, and ParsePrices returning
            // null marks it as unusable.
            if (definition.Section == "Prices" && StableRules.ParsePrices(wanted as string) == null)
                return "нужно 3 положительных числа через запятую";
            // The old value is kept both to roll back on a price failure and to show in the log
            // line.
            object old = entry.BoxedValue;
            entry.BoxedValue = wanted;
            if (!Stable.Instance.ReloadPrices(out string priceError))
            {
                entry.BoxedValue = old;
                return priceError;
            }
            // Saving writes the new value to the config file before Reload rereads the file, so
            // the reload does not bring back the old value.
            Plugin.Settings.Save();
            Plugin.Settings.Reload();
            Plugin.Log.LogInfo($"Приручение: {key} = {entry.GetSerializedValue()} " +
                $"(было {TomlTypeConverter.ConvertToString(old, entry.SettingType)}).");
            Stable.Instance.SendStateToAll();
            return null;
        }
    }
}
