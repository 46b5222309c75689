/*
 * Runs a coin-funded creature shop split between the game's client and server. On the client,
 * ShopTab asks the server for its state every two seconds over a named RPC and draws the reply as
 * a tab with buy and call buttons; those buttons send requests back over a second RPC. On the
 * server, Stable only answers once Prepare has loaded prices and the per-world accounts file. Scan
 * attaches the request handler to each connected peer, and Tick turns coins left in a marked chest
 * into account balance. Purchases create tamed creature ZDOs directly, and two Harmony patches
 * stop those creatures from being healed except by their own regeneration pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using Elralix.Bank;
using ElralixPath;
using TameLab.Core;
using UnityEngine;

namespace TameLab
{
    /// <summary>
    /// Wraps regeneration so that HealPatch can tell a heal raised during it from any other heal.
    /// Prefix refreshes stats for pets and raises the shared flag, and Finalizer clears the flag
    /// even when the original method throws.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.UpdateRegeneration))]
    internal static class RegenerationPatch
    {
        /// <summary>
        /// Static flag shared with HealPatch. It is true only between this Prefix and Finalizer, so
        /// any RPC_Heal that runs while UpdateRegeneration is on the stack sees it set.
        /// </summary>
        internal static bool Active;

        private static void Prefix(Character ___m_character, ZNetView ___m_nview)
        {
            if (TameStats.IsPet(___m_character, ___m_nview))
            {
                TameStats.Refresh(___m_character);
            }

            Active = true;
        }

        private static void Finalizer() => Active = false;
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Heal))]
    internal static class HealPatch
    {
        /// <summary>
        /// Returning false makes Harmony skip the original heal. A heal therefore goes through only
        /// during regeneration, for an untamed character, or for a prefab not listed in
        /// Plugin.Added.
        /// </summary>
        private static bool Prefix(Character __instance) =>
            RegenerationPatch.Active || !__instance.IsTamed() || !Plugin.Added.Contains(Utils.GetPrefabName(__instance.gameObject));
    }

    /// <summary>
    /// Client-side shop tab. It keeps one cached copy of the server's state and a pending purchase
    /// confirmation, both tied to the current server connection.
    /// </summary>
    internal static class ShopTab
    {
        private const float AskEverySeconds = 2f;
        private static ZRpc _server;
        private static string _stateText = "";
        private static ShopState _state;
        /// <summary>
        /// Starts far in the past, so the first Draw asks for state at once.
        /// </summary>
        private static float _askedAt = -100f;
        /// <summary>
        /// Holds the buy argument of the one tier awaiting confirmation, or empty when none is
        /// pending. Because it is a single string, opening one confirmation closes any other.
        /// </summary>
        private static string _confirm = "";

        public static void Register() => PathTabs.Register("Лавка", Draw);

        /// <summary>
        /// Called repeatedly. It only acts when the server connection changes, and on a host that
        /// is itself the server the connection resolves to null. On a change it drops the cached
        /// state and confirmation and registers the state handler on the new connection.
        /// </summary>
        public static void Update()
        {
            ZRpc server = ZNet.instance != null && !ZNet.instance.IsServer() ? ZNet.instance.GetServerRPC() : null;
            if (server == _server)
            {
                return;
            }
            _server = server;
            _state = null;
            _stateText = "";
            _confirm = "";
            server?.Register<string>(Stable.StateRpc, OnState);
        }

        private static void OnState(ZRpc rpc, string text)
        {
            // Polls repeat every two seconds, so the tab is reparsed and redrawn only when the
            // serialized text actually differs from the last reply.
            if (text != _stateText)
            {
                _stateText = text;
                _state = ShopState.Parse(text);
                PathTabs.Refresh();
            }
        }

        private static void Send(string verb, string arg) => _server?.Invoke(Stable.RequestRpc, verb, arg);

        private static void Draw()
        {
            // Drawing doubles as the poll. The server treats "state" as neither buy nor call and
            // simply replies with the current state.
            if (Time.time - _askedAt >= AskEverySeconds)
            {
                _askedAt = Time.time;
                Send("state", "");
            }

            PathTabs.Header("Лавка");
            // Stays null until a reply arrives, which never happens on a server that does not run
            // the shop.
            if (_state == null)
            {
                PathTabs.Line("Запрашиваю данные… Если это сообщение не исчезает, на этом сервере лавки нет.");
                return;
            }

            PathTabs.Line($"На счету: {_state.Balance} монет");
            PathTabs.Line("Пополнить счёт можно монетами через сундук в Чертоге славы, у западной стены.");
            PathTabs.Line("Ручное существо идёт за вами и сражается рядом. Кормить и лечить его нельзя, здоровье восстанавливается само. Погибшее не возвращается.");
            PathTabs.Line($"Куплено живых существ: {_state.TotalOwned} из {_state.Limit}");
            if (_state.Pets > 0)
            {
                PathTabs.Header("Ваши существа");
                PathTabs.Line($"Живых существ у вас: {_state.Pets}. Кнопка переносит их к вам из любого места мира, и они снова идут за вами.");
                if (_state.CallWait > 0)
                {
                    PathTabs.Line($"Позвать снова можно через {_state.CallWait} с.");
                }
                else
                {
                    PathTabs.Button("Позвать моих существ", () => Send("call", ""));
                }
            }

            if (!_state.Near)
            {
                PathTabs.Line("Покупать можно только в Чертоге славы.");
            }

            foreach (ShopItem item in _state.Items)
            {
                Good good = StableRules.GoodOf(item.Prefab);
                if (good == null)
                {
                    continue;
                }
                PathTabs.Header(good.Description);
                PathTabs.Line($"Сейчас у вас: {item.Owned}");
                for (int tier = 0; tier < item.Prices.Length; tier++)
                {
                    DrawTier(good, item, tier);
                }
            }
        }

        /// <summary>
        /// The server's state is used here only to pick the display. The server repeats the same
        /// Decide check with its own data when the purchase request arrives.
        /// </summary>
        private static void DrawTier(Good good, ShopItem item, int tier)
        {
            long price = item.Prices[tier];
            string name = $"{good.Name} {StableRules.Stars(tier)}: {price} монет";
            Deal deal = StableRules.Decide(_state.Balance, price, _state.TotalOwned, _state.Limit, _state.Near);
            if (deal != Deal.Buy)
            {
                // A shortfall is shown as the difference, for example price 500 with balance 120
                // shows 380. Other refusals show just the name.
                PathTabs.Line(deal == Deal.NeedCoins ? $"{name} (не хватает {price - _state.Balance})" : name);
                return;
            }
            string arg = StableRules.BuyArg(good, tier);
            // Buying takes two clicks. The first stores this tier's argument and redraws, and the
            // second shows Yes and Cancel, where Yes clears the confirmation before sending.
            if (_confirm != arg)
            {
                PathTabs.Button("Купить: " + name, () => Choose(arg));
                return;
            }
            PathTabs.Line($"{good.Name} {StableRules.Stars(tier)} за {price} монет? Появится рядом с вами.");
            PathTabs.Button("Да", () =>
            {
                Choose("");
                Send("buy", arg);
            });
            PathTabs.Button("Отмена", () => Choose(""));
        }

        private static void Choose(string arg)
        {
            _confirm = arg;
            PathTabs.Refresh();
        }
    }

    // Лавка: монетные счета игроков и приручённые живые существа за них.
    internal sealed class Stable : IBankHost
    {
        /// <summary>
        /// Single server-side instance holding the accounts, prices, chest and call cooldowns for
        /// the loaded world.
        /// </summary>
        internal static readonly Stable Instance = new Stable();

        internal const string RequestRpc = "elralix.TameLab.Request";
        internal const string StateRpc = "elralix.TameLab.State";
        private const string RoleKey = "elralix.PortalHall.role";
        internal const string OwnerKey = "elralix.TameLab.owner";
        private const float SpawnAhead = 3f;

        /// <summary>
        /// Reused buffer for the sector scan in Tick.
        /// </summary>
        private readonly List<ZDO> _found = new List<ZDO>();
        /// <summary>
        /// Peer connections that already carry the request handler, so registration happens once
        /// per connection.
        /// </summary>
        private readonly HashSet<ZRpc> _registered = new HashSet<ZRpc>();
        private ZDO _chest;
        /// <summary>
        /// Player ID of the last peer credited. It is used when the chest is owned by the server
        /// itself.
        /// </summary>
        private long _lastDepositor;
        private CoinAccounts _accounts = new CoinAccounts();
        private string _path;
        private bool _ready;
        private bool _missingReported;
        /// <summary>
        /// DataRevision of the chest contents last dealt with. Starting at -1, it matches no
        /// revision.
        /// </summary>
        private long _handled = -1;
        private readonly Dictionary<string, long[]> _prices = new Dictionary<string, long[]>();
        /// <summary>
        /// Server time of each account's last successful call. This is kept in memory only.
        /// </summary>
        private readonly Dictionary<string, double> _lastCall = new Dictionary<string, double>();

        private static Vector3 FameAnchor => new Vector3(10820f, 0f, 300f);

        /// <summary>
        /// Validates every sold good's prices and prefab, then loads the accounts. Any failure
        /// returns false with _ready still false, which keeps requests, admin commands and state
        /// broadcasts disabled.
        /// </summary>
        public bool Prepare()
        {
            _prices.Clear();
            foreach (Good good in StableRules.SoldGoods)
            {
                string text = Plugin.Prices[good.Prefab].Value;
                long[] prices = StableRules.ParsePrices(text);
                if (prices == null)
                {
                    Plugin.Log.LogError($"Лавка: цены {good.Prefab} неверны («{text}»), нужно 3 положительных числа. Лавка выключена.");
                    return false;
                }
                if (ZNetScene.instance.GetPrefab(good.Prefab)?.GetComponent<Tameable>() == null)
                {
                    Plugin.Log.LogError($"Лавка: префаб {good.Prefab} не найден или не приручаем. Лавка выключена.");
                    return false;
                }
                _prices[good.Prefab] = prices;
            }

            string directory = Path.Combine(Paths.ConfigPath, "elralix.Bank");
            Directory.CreateDirectory(directory);
            // Removes characters that are invalid in file names from the world name, so "My:World"
            // becomes "MyWorld.accounts".
            string safe = string.Concat(ZNet.instance.GetWorldName().Split(Path.GetInvalidFileNameChars()));
            _path = Path.Combine(directory, safe + ".accounts");
            try
            {
                _accounts = File.Exists(_path) ? CoinAccounts.Parse(File.ReadAllText(_path)) : new CoinAccounts();
            }
            catch (FormatException error)
            {
                Plugin.Log.LogError($"Лавка: файл счетов повреждён ({error.Message}): {_path}. Лавка выключена, файл не тронут.");
                return false;
            }
            _ready = true;
            Plugin.Log.LogInfo($"Лавка: цены {string.Join("; ", _prices.Select(p => p.Key + " " + string.Join(", ", p.Value)))}, предел {Plugin.StableLimit.Value}, радиус {Plugin.StableRadius.Value}, счетов {_accounts.Players.Count}, здоровье ручных ×{Plugin.PetHealthMultiplier.Value}, восстановление {Plugin.PetRegenMinutes.Value} мин.");
            return true;
        }

        /// <summary>
        /// Writes to a temporary file and then swaps it in, so a failed write leaves the previous
        /// accounts file intact. Callers undo their in-memory change when this returns false.
        /// </summary>
        public bool Save()
        {
            try
            {
                string temp = _path + ".tmp";
                File.WriteAllText(temp, _accounts.Serialize());
                if (File.Exists(_path))
                {
                    File.Replace(temp, _path, null);
                }
                else
                {
                    File.Move(temp, _path);
                }
                return true;
            }
            catch (Exception error)
            {
                Plugin.Log.LogError($"Лавка: счета не сохранены: {error.Message}");
                return false;
            }
        }

        /// <summary>
        /// Matches the name case-insensitively and stops at the first match. It returns false if
        /// that peer has no host name, without trying later peers.
        /// </summary>
        public bool FindOnline(string name, out string id, out string shownName)
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (!string.Equals(peer.m_playerName, name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                id = peer.m_socket?.GetHostName() ?? "";
                shownName = peer.m_playerName;
                return id != "";
            }
            id = "";
            shownName = "";
            return false;
        }

        public string HandleAdmin(string line, string admin, string adminId)
        {
            if (!_ready)
            {
                return "лавка не запущена: мир загружается, выключена настройкой или файл счетов повреждён (см. журнал)";
            }
            // An admin command may change any balance, so every registered client gets fresh state
            // afterwards.
            string reply = BankAdmin.Handle(line, _accounts, this);
            SendStateToAll();
            return reply;
        }

        /// <summary>
        /// Should run regularly. It adds the request handler to new connections and forgets
        /// connections that are no longer among the peers.
        /// </summary>
        public void Scan()
        {
            HashSet<ZRpc> live = new HashSet<ZRpc>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer?.m_rpc != null)
                {
                    live.Add(peer.m_rpc);
                    if (_registered.Add(peer.m_rpc))
                    {
                        peer.m_rpc.Register<string, string>(RequestRpc, OnRequest);
                    }
                }
            }
            _registered.RemoveWhere(r => !live.Contains(r));
        }

        private void OnRequest(ZRpc rpc, string verb, string arg)
        {
            ZNetPeer peer = ZNet.instance.GetPeers().Find(p => p.m_rpc == rpc);
            // Requests from peers that are not fully in the world, and every request while the
            // shop is off, get no reply at all.
            if (!_ready || !Plugin.StableEnabled.Value || peer == null || !peer.IsReady() || peer.m_characterID.IsNone())
            {
                return;
            }
            try
            {
                // A malformed buy argument or an unknown verb falls through to a plain state
                // reply.
                if (verb == "buy" && StableRules.TryParseBuy(arg, out Good good, out int tier))
                {
                    Buy(peer, good, tier);
                }
                else if (verb == "call")
                {
                    Call(peer);
                }
                SendState(peer);
            }
            catch (Exception error)
            {
                Plugin.Log.LogError($"Лавка: ошибка запроса {peer.m_playerName}: {error}");
            }
        }

        /// <summary>
        /// Rechecks the purchase with server-side prices and counts, since the client's view may be
        /// stale. Only creatures in the shop group count toward the limit.
        /// </summary>
        private void Buy(ZNetPeer peer, Good good, int tier)
        {
            string id = Id(peer);
            long price = _prices[good.Prefab][tier];
            int owned = OwnedIn(id, LimitGroup.Shop);
            Deal deal = StableRules.Decide(_accounts.Balance(id), price, owned, Plugin.StableLimit.Value, Near(peer));
            if (deal != Deal.Buy)
            {
                Message(peer, StableRules.Refusal(deal, good, _accounts.Balance(id), price, Plugin.StableLimit.Value));
                return;
            }
            // Money is taken and saved before the creature exists. A failed save is undone in
            // memory, and a failed spawn is refunded, saved and rethrown to OnRequest's log.
            _accounts.TrySpend(id, price);
            if (!Save())
            {
                _accounts.Deposit(id, peer.m_playerName, price);
                Message(peer, "Покупка не удалась, монеты на месте.");
                return;
            }
            ZDO owner = ZDOMan.instance.GetZDO(peer.m_characterID);
            try
            {
                // Places the creature three units ahead of where the player faces. A missing
                // character ZDO makes this position lookup throw inside the try, which takes the
                // refund path.
                Spawn(good.Prefab, owner.GetPosition() + owner.GetRotation() * Vector3.forward * SpawnAhead,
                    StableRules.Level(tier), id, peer.m_playerName);
            }
            catch
            {
                _accounts.Deposit(id, peer.m_playerName, price);
                Save();
                Message(peer, "Покупка не удалась, монеты на месте.");
                throw;
            }
            Plugin.Log.LogInfo($"Лавка: {peer.m_playerName} ({id}) купил {good.Prefab} уровня {StableRules.Level(tier)} за {price}, на счету {_accounts.Balance(id)}.");
            Message(peer, StableRules.Bought(good, tier, _accounts.Balance(id)));
        }

        /// <summary>
        /// Teleports every tamed creature owned by the account to the caller and sets it to follow
        /// them. A player with no recorded call gets double.MinValue, so the first call is never
        /// delayed.
        /// </summary>
        private void Call(ZNetPeer peer)
        {
            string id = Id(peer);
            double now = ZNet.instance.GetTimeSeconds();
            int wait = StableRules.CallWait(now, _lastCall.TryGetValue(id, out double last) ? last : double.MinValue, Plugin.CallCooldown.Value);
            if (wait > 0)
            {
                Message(peer, StableRules.CallRefused(wait));
                return;
            }
            ZDO owner = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (owner == null)
            {
                return;
            }
            List<ZDO> pets = OwnedZdos(id);
            Vector3 origin = owner.GetPosition();
            for (int i = 0; i < pets.Count; i++)
            {
                ZDO pet = pets[i];
                // Spreads creatures evenly on a circle three units out, for example four creatures
                // at 0, 90, 180 and 270 degrees. Creatures marked as flyers are raised two units.
                float angle = 360f * i / Math.Max(1, pets.Count);
                Vector3 pos = origin + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * SpawnAhead;
                if (StableRules.GoodOf(ZNetScene.instance.GetPrefab(pet.GetPrefab())?.name ?? "")?.Flyer == true)
                {
                    pos.y += 2f;
                }
                // The server takes ownership before writing position and follow target, and then
                // pushes the ZDO out at once.
                pet.SetOwner(ZDOMan.GetSessionID());
                pet.Set(ZDOVars.s_follow, peer.m_playerName);
                pet.SetPosition(pos);
                ZDOMan.instance.ForceSendZDO(pet.m_uid);
            }
            // The cooldown starts only when something was actually moved.
            if (pets.Count > 0)
            {
                _lastCall[id] = now;
            }
            Plugin.Log.LogInfo($"Лавка: {peer.m_playerName} ({id}) позвал своих существ: {pets.Count}.");
            Message(peer, StableRules.Called(pets.Count));
        }

        /// <summary>
        /// Scans every ZDO of each known good, including goods not currently sold, and keeps those
        /// that are tamed and tagged with this account.
        /// </summary>
        private List<ZDO> OwnedZdos(string id)
        {
            List<ZDO> result = new List<ZDO>();
            List<ZDO> found = new List<ZDO>();
            foreach (Good good in StableRules.Goods)
            {
                found.Clear();
                int page = 0;
                // The iterative query returns true once all pages are collected, so this loop
                // drains it completely.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(good.Prefab, found, ref page)) { }
                result.AddRange(found.Where(z => z.GetBool(ZDOVars.s_tamed, false) && z.GetString(OwnerKey, "") == id));
            }
            return result;
        }

        /// <summary>
        /// A radius of zero or less turns the location check off. Otherwise the check needs both
        /// the player's character and the chest found by the last Tick.
        /// </summary>
        private bool Near(ZNetPeer peer)
        {
            float radius = Plugin.StableRadius.Value;
            if (radius <= 0)
            {
                return true;
            }
            ZDO owner = ZDOMan.instance.GetZDO(peer.m_characterID);
            return owner != null && _chest != null && Vector3.Distance(owner.GetPosition(), _chest.GetPosition()) <= radius;
        }

        private void SendState(ZNetPeer peer)
        {
            string id = Id(peer);
            // Rebuilds the full snapshot for one peer, including world-wide ZDO scans for pet and
            // ownership counts.
            ShopState state = new ShopState
            {
                Balance = _accounts.Balance(id),
                Limit = Plugin.StableLimit.Value,
                Near = Near(peer),
                Pets = OwnedZdos(id).Count,
                CallWait = StableRules.CallWait(ZNet.instance.GetTimeSeconds(),
                    _lastCall.TryGetValue(id, out double last) ? last : double.MinValue, Plugin.CallCooldown.Value)
            };
            foreach (Good good in StableRules.SoldGoods)
            {
                state.Items.Add(new ShopItem { Prefab = good.Prefab, Owned = Owned(id, good.Prefab), Prices = _prices[good.Prefab] });
            }
            peer.m_rpc.Invoke(StateRpc, state.Serialize());
        }

        internal void SendStateToAll()
        {
            if (!_ready || !Plugin.StableEnabled.Value)
            {
                return;
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Only peers whose connection already carries the request handler receive state.
                if (peer.IsReady() && !peer.m_characterID.IsNone() && _registered.Contains(peer.m_rpc))
                {
                    SendState(peer);
                }
            }
        }

        /// <summary>
        /// Runs periodically on the server. It looks for the role-tagged chest and sign in the zone
        /// around a fixed anchor position, keeps the sign text current and handles deposits.
        /// </summary>
        public void Tick()
        {
            _found.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(FameAnchor), new SimulationDistance(1, 0, true), _found, null);
            _chest = _found.FirstOrDefault(z => z.GetString(RoleKey, "") == StableRules.ChestRole);
            ZDO sign = _found.FirstOrDefault(z => z.GetString(RoleKey, "") == StableRules.SignRole);
            if (_chest == null)
            {
                // The missing-chest message is logged once and re-armed when the chest is found
                // again.
                if (!_missingReported)
                {
                    _missingReported = true;
                    Plugin.Log.LogInfo("Лавка: сундука счёта в Чертоге славы нет (нужен Portal Hall 0.5.0), жду.");
                }
                return;
            }
            _missingReported = false;
            if (sign != null)
            {
                SetSign(sign, StableRules.SignText);
            }
            try
            {
                Process(_chest);
            }
            catch (Exception error)
            {
                // Marks the failing contents as handled, so the same error is not retried on every
                // tick.
                _handled = _chest.DataRevision;
                Plugin.Log.LogError("Лавка: ошибка в сундуке счёта: " + error);
            }
        }

        private void Process(ZDO chest)
        {
            // Contents are left alone while a player has the chest open.
            if (chest.GetInt(ZDOVars.s_inUse) == 1)
            {
                return;
            }
            byte[] items = chest.GetByteArray(ZDOVars.s_items);
            if (items == null || items.Length == 0 || _handled == chest.DataRevision)
            {
                return;
            }
            ZNetPeer peer = FindDepositor(chest);
            if (peer == null)
            {
                return;
            }
            Container template = ZNetScene.instance.GetPrefab(chest.GetPrefab())?.GetComponent<Container>();
            if (template == null)
            {
                _handled = chest.DataRevision;
                return;
            }
            Inventory inventory = new Inventory("bank", null, template.m_width, template.m_height);
            inventory.Load(new ZPackage(items));
            List<ItemDrop.ItemData> all = inventory.GetAllItems().ToList();
            List<ItemDrop.ItemData> coins = all.Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Coins").ToList();
            // Only stacks whose drop prefab is Coins count, for example stacks of 50 and 25 credit
            // 75. Other items stay in the chest.
            long total = coins.Sum(i => (long)i.m_stack);
            if (total == 0)
            {
                if (all.Count > 0)
                {
                    Message(peer, StableRules.OnlyCoins);
                }
                _handled = chest.DataRevision;
                return;
            }
            string id = Id(peer);
            _accounts.Deposit(id, peer.m_playerName, total);
            // If saving fails, the deposit is undone and the revision stays unhandled, so the next
            // tick tries again with the coins still in the chest.
            if (!Save())
            {
                _accounts.TrySpend(id, total);
                return;
            }
            coins.ForEach(c => inventory.RemoveItem(c));
            ZPackage result = new ZPackage();
            inventory.Save(result);
            // The server takes ownership to write the coin-free inventory back. The handled
            // revision is read after this write, so the server's own change does not start another
            // pass.
            chest.SetOwner(ZDOMan.GetSessionID());
            chest.Set(ZDOVars.s_items, result.GetArray());
            ZDOMan.instance.ForceSendZDO(chest.m_uid);
            _handled = chest.DataRevision;
            Plugin.Log.LogInfo($"Лавка: {peer.m_playerName} ({id}) внёс {total}, на счету {_accounts.Balance(id)}.");
            Message(peer, StableRules.Deposited(total, _accounts.Balance(id)));
            if (_registered.Contains(peer.m_rpc))
            {
                SendState(peer);
            }
        }

        /// <summary>
        /// Creates the creature as a bare ZDO copied from the prefab's network settings, rather
        /// than instantiating the prefab. The client that loads it builds the object.
        /// </summary>
        internal void Spawn(string prefabName, Vector3 pos, int level, string ownerId, string playerName)
        {
            GameObject source = ZNetScene.instance.GetPrefab(prefabName);
            ZNetView prefab = source.GetComponent<ZNetView>();
            int hash = source.name.GetStableHashCode();
            // If an optional static Skip field exists in a type found by name, it is set to true
            // only around ZDO creation and then restored to its previous value.
            FieldInfo skipField = EwpSkip();
            object skip = skipField?.GetValue(null);
            ZDO zdo;
            try
            {
                skipField?.SetValue(null, true);
                zdo = ZDOMan.instance.CreateNewZDO(pos, hash);
            }
            finally
            {
                if (skip != null)
                {
                    skipField.SetValue(null, skip);
                }
            }
            zdo.Persistent = prefab.m_persistent;
            zdo.Type = prefab.m_type;
            zdo.Distant = prefab.m_distant;
            zdo.SetPrefab(hash);
            zdo.SetRotation(Quaternion.identity);
            zdo.Set(ZDOVars.s_level, level);
            zdo.Set(ZDOVars.s_tamed, true);
            zdo.Set(ZDOVars.s_follow, playerName);
            zdo.Set(OwnerKey, ownerId);
        }

        private bool _ewpLooked;
        private FieldInfo _ewpSkip;

        /// <summary>
        /// The reflection lookup runs once, and a missing type is cached as null.
        /// </summary>
        private FieldInfo EwpSkip()
        {
            if (!_ewpLooked)
            {
                _ewpLooked = true;
                Type skip = AccessTools.TypeByName("ExpandWorld.Prefab.HandleCreated");
                _ewpSkip = skip == null ? null : AccessTools.Field(skip, "Skip");
            }
            return _ewpSkip;
        }

        private int OwnedIn(string id, LimitGroup group) =>
            StableRules.Goods.Where(g => g.Group == group).Sum(g => Owned(id, g.Prefab));

        /// <summary>
        /// Parses every price into a separate map first. Current prices change only when all
        /// entries parse, so one bad entry leaves them untouched.
        /// </summary>
        internal bool ReloadPrices(out string error)
        {
            Dictionary<string, long[]> fresh = new Dictionary<string, long[]>();
            foreach (Good good in StableRules.SoldGoods)
            {
                long[] prices = StableRules.ParsePrices(Plugin.Prices[good.Prefab].Value);
                if (prices == null)
                {
                    error = $"цены {good.Prefab} неверны, нужно 3 положительных числа";
                    return false;
                }
                fresh[good.Prefab] = prices;
            }
            foreach (KeyValuePair<string, long[]> pair in fresh)
            {
                _prices[pair.Key] = pair.Value;
            }
            error = null;
            return true;
        }

        /// <summary>
        /// Counts every ZDO of the prefab tagged with the account, whether or not it is marked
        /// tamed.
        /// </summary>
        private int Owned(string id, string prefab)
        {
            List<ZDO> found = new List<ZDO>();
            int page = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, found, ref page)) { }
            return found.Count(z => z.GetString(OwnerKey, "") == id);
        }

        /// <summary>
        /// The host name is the account ID. A peer without one falls back to an ID built from its
        /// session uid.
        /// </summary>
        internal static string Id(ZNetPeer peer)
        {
            string host = peer.m_socket?.GetHostName() ?? "";
            return host != "" ? host : "player:" + peer.m_uid;
        }

        /// <summary>
        /// If another peer owns the chest, that peer is the depositor. If the server owns it, for
        /// example after its own write-back, the last credited player is used, provided their ID is
        /// not zero.
        /// </summary>
        private ZNetPeer FindDepositor(ZDO chest)
        {
            long owner = chest.GetOwner();
            bool ours = owner == ZDOMan.GetSessionID();
            foreach (ZNetPeer candidate in ZNet.instance.GetPeers())
            {
                ZDO character = candidate.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(candidate.m_characterID);
                if (character == null)
                {
                    continue;
                }
                long player = character.GetLong(ZDOVars.s_playerID);
                if (!(ours ? player == _lastDepositor && player != 0 : candidate.m_uid == owner))
                {
                    continue;
                }
                _lastDepositor = player;
                return candidate;
            }
            return null;
        }

        /// <summary>
        /// Writes only when the coloured text differs, so each Tick does not resend an unchanged
        /// sign.
        /// </summary>
        private static void SetSign(ZDO sign, string text)
        {
            text = "<color=white>" + text + "</color>";
            if (sign.GetString(ZDOVars.s_text, "") == text)
            {
                return;
            }
            sign.SetOwner(ZDOMan.GetSessionID());
            sign.Set(ZDOVars.s_text, text);
            ZDOMan.instance.ForceSendZDO(sign.m_uid);
        }

        /// <summary>
        /// Shows the text on the peer's screen through the game's routed ShowMessage call with
        /// message type 2.
        /// </summary>
        private static void Message(ZNetPeer peer, string text) =>
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "ShowMessage", 2, text);
    }
}
