using System;
using System.Collections.Generic;
using System.Linq;
using FeedingTroughs.Core;
using FeedingTroughs.Visual;
using Jotunn.Managers;
using UnityEngine;

namespace FeedingTroughs.Gameplay
{
    /// <summary>
    ///   Feeding trough. Each one belongs to a herd and accepts whatever that herd eats.
    ///
    ///   State lives on the ZDO. Only the owner edits the stored food; everyone else forwards by RPC. Visual updates
    ///   are render-only.
    /// </summary>
    public class FeedingStation : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// The serialized larder is stored on the ZDO under this key. Changing the key orphans the
        /// food in existing saves.
        /// </summary>
        public static readonly int ZKey = "ft_larder".GetStableHashCode();
        private const string RpcAdd = "FT_Add";
        private const string RpcRequestOwn = "FT_RequestOwn";

        /// <summary>All live stations.</summary>
        private static readonly List<FeedingStation> Live = new();
        public static IReadOnlyList<FeedingStation> All => Live;

        public string HerdId;        // <see cref="Gameplay.Herd.Id"/>
        public Tier Tier;

        private ZNetView _nview;
        private Piece _piece;
        private TroughModel _model;
        private Larder _larder = new();
        /// <summary>
        /// MaxValue makes the first read parse the ZDO. Store resets it so the next read parses
        /// again.
        /// </summary>
        private uint _rev = uint.MaxValue;
        private float _staleAt;
        /// <summary>
        /// Starting far in the past lets the first ownership request go out at once.
        /// </summary>
        private float _nextVisual, _nextPrune, _lastOwnRequest = -99f;
        private CircleProjector _ring;
        private float _ringUntil;
        private Herd _herd;

        /// <summary>The herd this trough belongs to.</summary>
        public Herd Herd => _herd ??= Gameplay.Herd.Get(HerdId);
        internal TroughShape Shape => Herd.Shape(Tier);
        public int Capacity => Cfg.For(Tier).Capacity.Value;
        public int Portions => Herd.Portions.Value;
        public float Reach => Cfg.For(Tier).Reach.Value;

        public bool IsValid => _nview != null && _nview.IsValid();

        /// <summary>
        /// Each claim carries an expiry time, so a claim left behind by an animal that never
        /// arrives lapses by itself.
        /// </summary>
        private readonly Dictionary<int, (MonsterAI ai, float until)> _claims = new();       // spot -> who is going there

        private void Awake()
        {
            // Herd is resolved from HerdId. If it is unknown, the component is disabled before
            // anything is registered or added to Live.
            if (Herd is null)
            {
                FeedingTroughsPlugin.Log.LogWarning("Feeding station without a herd: " + HerdId);
                enabled = false;
                return;
            }

            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            // A headless server has no model, so there is nothing to draw.
            if (!GUIManager.IsHeadless()) _model = GetComponentInChildren<TroughModel>();
            if (_model != null) _model.Bind();

            _ring = GetComponentInChildren<CircleProjector>(true);
            if (_ring != null)
            {
                ReachRing.Fit(_ring, Reach);
                if (!Cfg.ShowReach.Value || GUIManager.IsHeadless()) _ring.gameObject.SetActive(false);
                // On a headless server the ring is dropped, so Update and ShowReach skip it.
                if (GUIManager.IsHeadless()) _ring = null;
            }

            // nothing below applies to an instance without a network object
            if (_nview == null || _nview.GetZDO() is null) return;
            // Only networked instances start with the ring hidden. One without a network object
            // keeps the ring as it was set above.
            if (_ring != null) _ring.gameObject.SetActive(false);

            _nview.Register<string>(RpcAdd, RPC_Add);
            _nview.Register(RpcRequestOwn, RPC_RequestOwn);

            var wnt = GetComponent<WearNTear>();
            if (wnt != null) wnt.m_onDestroyed += OnDestroyed;

            // Only networked stations enter Live. Removing one that was never added in OnDestroy
            // does nothing.
            Live.Add(this);
        }

        private void OnDestroy() => Live.Remove(this);

        private void Update()
        {
            // hide the ring once its time is up
            if (_ring != null && Time.time > _ringUntil && IsValid && _ring.gameObject.activeSelf)
                _ring.gameObject.SetActive(false);

            // Visuals refresh at most twice a second.
            if (Time.time < _nextVisual) return;
            _nextVisual = Time.time + 0.5f;
            if (_model != null && IsValid) _model.Show(Larder, Capacity);

            // periodically drop food whose prefab is gone
            if (Time.time > _nextPrune && IsValid && _nview.IsOwner())
            {
                // Pruning writes to the ZDO, so only the owner does it, every five seconds.
                _nextPrune = Time.time + 5f;
                PruneUnknown();
            }
        }

        public Larder Larder
        {
            get
            {
                if (!IsValid) return _larder;
                var z = _nview.GetZDO();
                // The larder is parsed again when the ZDO revision changes, or when the optimistic
                // window opened by SendAdd has run out. A _staleAt of 0 means no window is open.
                if (z.DataRevision != _rev || (_staleAt > 0f && Time.time > _staleAt))
                {
                    _rev = z.DataRevision;
                    _staleAt = 0f;
                    // Parsing replaces any optimistic local additions with the stored state.
                    _larder = Larder.Parse(z.GetString(ZKey, ""));
                }
                return _larder;
            }
        }

        /// <summary>Removes food whose prefab no longer exists (a mod's been removed with items in it or in a save).</summary>
        private void PruneUnknown()
        {
            var db = ObjectDB.instance;
            // While ObjectDB is empty, every item would look unknown and the whole larder would be
            // pruned, so this waits.
            if (db == null || db.m_items.Count == 0 || ZNetScene.instance == null) return;
            // cheap first: if every stored item still resolves there's nothing to do, and this is the common case
            if (Larder.Entries.All(e => db.GetItemPrefab(e.Item) != null)) return;

            // The ZDO is parsed fresh rather than editing the cached larder, which may hold
            // optimistic additions.
            var l = Larder.Parse(_nview.GetZDO().GetString(ZKey, ""));
            var removed = l.RemoveWhere(item => db.GetItemPrefab(item) == null);
            if (removed.Count == 0) return;
            FeedingTroughsPlugin.Log.LogInfo(name + ": removed unknown food " + Larder.FormatMeal(removed));
            Store(l);
        }

        /// <summary>Shows the reach ring briefly. Called when the player looks at a trough.</summary>
        public void ShowReach(float seconds)
        {
            if (_ring == null || !Cfg.ShowReach.Value) return;
            // Max keeps a shorter request from cutting off a longer display that is already
            // running.
            _ringUntil = Mathf.Max(_ringUntil, Time.time + seconds);
            if (_ring.gameObject.activeSelf) return;
            ReachRing.Fit(_ring, Reach);
            _ring.gameObject.SetActive(true);       // per-station child; never toggles the prefab
        }

        public Vector3 FoodPoint => transform.TransformPoint(Shape.FoodCenter);

        /// <summary>Animals without a herd are served by any station; others only by their own herd's.</summary>
        public bool Serves(Diet.Animal a) => a.Herd == null || ReferenceEquals(a.Herd, Herd);

        /// <summary>
        /// The total across every food this animal eats must reach Portions.
        /// </summary>
        public bool HasMealFor(Diet.Animal a) => Larder.Available(a.Eats) >= Portions;

        /// <summary>
        ///   Picks the edge spot an animal should stand at: a trough edge pushed outwards. Edges already claimed by
        ///   someone else are passed over, so animals spread around instead of piling onto one side.
        /// </summary>
        public int PickSpot(MonsterAI ai, Vector3 from, float radius, out Vector3 stand, out Vector3 rim)
        {
            stand = rim = Vector3.zero;
            float now = Time.time;
            int best = -1;
            float bestDist = float.MaxValue;
            var edges = Shape.Edges;
            for (int i = 0; i < edges.Length; i++)
            {
                // Edges claimed by another live animal with an unexpired claim are skipped. The
                // caller's own claim and claims by destroyed animals do not block.
                if (_claims.TryGetValue(i, out var c) && c.ai != null && c.ai != ai && c.until > now) continue;
                var r = transform.TransformPoint(edges[i].Point);
                // The stand point sits outside the rim by the animal's radius plus a 0.12 gap. For
                // example, a radius of 0.5 puts it 0.62 out along the edge normal.
                var pos = r + transform.TransformDirection(edges[i].Out) * (radius + 0.12f);
                float d = Utils.DistanceXZ(pos, from);
                if (d >= bestDist) continue;
                bestDist = d;
                best = i;
                stand = pos;
                rim = r;
            }
            // Returns -1 when every edge is claimed by someone else.
            return best;
        }

        /// <summary>Claims an edge for a short while so others go elsewhere.</summary>
        public void Claim(int spot, MonsterAI ai, float seconds) => _claims[spot] = (ai, Time.time + seconds);
        /// <summary>
        /// Only the claimant can release its spot, so a claim someone else has since taken stays in
        /// place.
        /// </summary>
        public void Release(int spot, MonsterAI ai)
        {
            if (_claims.TryGetValue(spot, out var c) && c.ai == ai) _claims.Remove(spot);
        }

        /// <summary>
        ///   Consumes one meal and returns what was taken, or null if none. Called from the animal's own step.
        ///
        ///   If we don't own the ZDO, ownership is requested and <paramref name="wait"/> is set so the caller retries
        ///   rather than failing — the request needs a RPC round trip.
        /// </summary>
        public List<Larder.Entry> TakeMeal(Diet.Animal a, out bool wait)
        {
            wait = false;
            if (!IsValid) return null;

            // Only the owner may change the stored food. Anyone else asks for ownership and the
            // caller retries.
            if (!_nview.IsOwner())
            {
                wait = true;
                // Ownership requests go out at most once a second.
                if (Time.time - _lastOwnRequest > 1f)
                {
                    _lastOwnRequest = Time.time;
                    _nview.InvokeRPC(RpcRequestOwn);
                }
                return null;
            }

            // The meal is planned from the stored state, not the cached larder, which may include
            // additions not yet confirmed.
            var l = Larder.Parse(_nview.GetZDO().GetString(ZKey, ""));
            var take = l.PlanMeal(a.Eats, Portions);
            // Null means the larder cannot cover the meal, and nothing is removed.
            if (take == null) return null;
            foreach (var e in take) l.Remove(e.Item, e.Count);
            Store(l);
            return take;
        }

        /// <summary>Hands ownership to whoever asks for it.</summary>
        private void RPC_RequestOwn(long sender)
        {
            // Only the current owner hands over. A later request that reaches a former owner is
            // ignored.
            if (_nview.IsOwner()) _nview.GetZDO().SetOwner(sender);
        }

        private void Store(Larder l)
        {
            _nview.GetZDO().Set(ZKey, l.Serialize());
            // Forces the next Larder read to parse the ZDO again.
            _rev = uint.MaxValue;
        }

        // ------------------------------------------------------------ E to fill -----------------------------------

        /// <summary>
        ///   Key shown for fill-all; on a gamepad with non-classic controls it is the alt keys binding.
        /// </summary>
        private static string AltKey => ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive() ? "$KEY_AltKeys" : "$KEY_AltPlace";

        public string GetHoverName() => _piece != null ? _piece.m_name : "";
        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            if (!IsValid) return "";
            // Hover text is rebuilt every frame, which keeps the ring alive for another half
            // second while looking at the trough.
            ShowReach(0.5f);

            // Without access, only the name and a notice are shown; the contents stay hidden.
            if (!PrivateArea.CheckAccess(transform.position, 0f, false, false))
                return Lang.L(GetHoverName()) + "\n" + Lang.L("$piece_noaccess");

            var sb = new System.Text.StringBuilder();
            sb.Append(Lang.L(GetHoverName()));
            sb.Append(" <color=#b0b0b0>(").Append(Lang.T("ft_for", Lang.T("ft_herd_" + Herd.Id))).Append(")</color>");

            var l = Larder;
            sb.Append('\n');
            if (l.IsEmpty)
                sb.Append("<color=#ff8f6b>").Append(Lang.T("ft_empty")).Append("</color> · ").Append(Lang.T("ft_stock", 0, Capacity));
            else
            {
                sb.Append(Lang.T("ft_stock", l.Total, Capacity)).Append(": ");
                var top = l.Summary();
                sb.Append(string.Join(", ", top.Take(4).Select(e => ItemName(e.Item) + " " + e.Count)));
                // More than four kinds of food are cut short with an ellipsis.
                if (top.Count > 4) sb.Append(", …");
            }

            // name what this herd eats
            string eats = Diet.FoodNames(Herd, 5);
            if (eats.Length > 0) sb.Append("\n<color=#b0b0b0>").Append(Lang.T("ft_eats", eats)).Append("</color>");

            sb.Append("\n<color=#b0b0b0>").Append(Lang.T("ft_portions", Portions)).Append(" · ").Append(Lang.T("ft_reach", Mathf.RoundToInt(Reach))).Append("</color>");

            // the well-fed line is only shown on large troughs
            string bonuses = Tier == Tier.Large ? WellFed.StationLine() : "";
            if (bonuses.Length > 0) sb.Append("\n<color=#9be08c>").Append(Lang.T("ft_wellfed")).Append(":</color> <color=#b0b0b0>").Append(bonuses).Append("</color>");

            string nearby = NearbyLine();
            if (nearby.Length > 0) sb.Append('\n').Append(nearby);

            sb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] ").Append(Lang.T("ft_fill"));
            sb.Append("\n[<color=yellow><b>").Append(AltKey).Append(" + $KEY_Use</b></color>] ").Append(Lang.T("ft_fill_all"));
            return Localization.instance.Localize(sb.ToString());
        }

        /// <summary>
        ///   Tamed animals in reach, with whether they are fed, hungry, or can't eat here. Animals belonging to a
        ///   <i>different</i> herd are listed with where they eat rather than left out.
        /// </summary>
        private string NearbyLine()
        {
            var counts = new Dictionary<string, (int here, int hungry, Herd other, bool nothingFits)>();

            // only whoever is within reach is listed
            float reach = Reach;
            var l = Larder;
            foreach (var ch in Character.GetAllCharacters())
            {
                if (ch == null || !ch.IsTamed() || ch.IsDead()) continue;
                if (Utils.DistanceXZ(ch.transform.position, transform.position) > reach) continue;
                var a = Diet.Get(Utils.GetPrefabName(ch.gameObject));
                if (a is null) continue;

                var tame = ch.GetComponent<Tameable>();
                string name = Lang.L(ch.m_name);
                if (string.IsNullOrWhiteSpace(name)) name = Utils.GetPrefabName(ch.gameObject);
                // Animals that share a display name are counted in one entry.
                counts.TryGetValue(name, out var c);
                c.here++;
                if (tame != null && tame.IsHungry()) c.hungry++;
                c.other = Serves(a) ? null : a.Herd;
                // This is shown only when the larder holds something; an empty larder is already
                // reported above.
                if (Serves(a) && l.Available(a.Eats) == 0) c.nothingFits = true;
                counts[name] = c;
            }
            if (counts.Count == 0) return "";

            var parts = new List<string>();
            // Animals served here are listed first, then other herds, each group by name. At most
            // five entries are shown.
            foreach (var kv in counts.OrderBy(k => k.Value.other != null).ThenBy(k => k.Key))
            {
                var c = kv.Value;
                string s = kv.Key + (c.here > 1 ? " ×" + c.here : "");
                if (c.other != null) s += " <color=#ff8f6b>(" + Lang.T("ft_eats_at", Lang.T("ft_stations_" + c.other.Id)) + ")</color>";
                else if (c.nothingFits && !l.IsEmpty) s += " <color=#ff8f6b>(" + Lang.T("ft_nothing_for") + ")</color>";
                else if (c.hungry > 0) s += " <color=#ffd36b>(" + Lang.T("ft_hungry", c.hungry) + ")</color>";
                else s += " <color=#9be08c>(" + Lang.T("ft_fed") + ")</color>";
                parts.Add(s);
            }
            return Lang.T("ft_nearby") + ": " + string.Join(" · ", parts.Take(5));
        }

        /// <summary>Use fills with plain food; Alt+Use also takes prepared food.</summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding Use does nothing, so one press fills once.
            if (hold || !IsValid) return false;
            // Returning true on denied access consumes the press without filling.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;

            var inv = user.GetInventory();
            int space = Larder.Space(Capacity);
            if (space <= 0)
            {
                user.Message(MessageHud.MessageType.Center, Lang.T("ft_msg_full", Lang.L(GetHoverName())));
                return true;
            }

            var added = new List<Larder.Entry>();
            bool refusedPrepared = false;
            // The inventory is copied first because items are removed while looping.
            foreach (var item in inv.GetAllItems().ToList())
            {
                if (space <= 0) break;
                var prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
                if (!Diet.Accepts(Herd, prefab)) continue;
                if (!alt && Diet.IsPrepared(prefab)) { refusedPrepared = true; continue; }   // prepared food goes through AltUse

                // A stack can be taken in part when only some space is left.
                int n = Mathf.Min(item.m_stack, space);
                inv.RemoveItem(item, n);
                space -= n;
                Merge(added, prefab, n);
            }

            if (added.Count == 0)
            {
                user.Message(MessageHud.MessageType.Center,
                    refusedPrepared
                        ? Lang.T("ft_msg_nofodder", Localization.instance.Localize(AltKey + " + $KEY_Use"))
                        : Lang.T("ft_msg_nofood", Lang.T("ft_herd_" + Herd.Id)));
                return true;
            }
            SendAdd(user, added);
            return true;
        }

        /// <summary>Fills the trough from the item used on it.</summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (!IsValid || item is null) return false;
            var prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;

            bool food = Diet.Accepts(Herd, prefab);
            // Returning false lets the game handle items that are neither this herd's food nor
            // fodder. Fodder for another herd gets a message instead.
            if (!food && !Diet.IsFodder(prefab)) return false;
            // Unlike Interact, denied access returns false here.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;

            if (!food)
            {
                user.Message(MessageHud.MessageType.Center, Lang.T("ft_msg_wrongfood", Lang.L(item.m_shared.m_name)));
                return true;
            }

            int space = Larder.Space(Capacity);
            if (space <= 0)
            {
                user.Message(MessageHud.MessageType.Center, Lang.T("ft_msg_full", Lang.L(GetHoverName())));
                return true;
            }
            int n = Mathf.Min(item.m_stack, space);
            user.GetInventory().RemoveItem(item, n);
            SendAdd(user, new List<Larder.Entry> { new(prefab, n) });
            return true;
        }

        private void SendAdd(Humanoid user, List<Larder.Entry> added)
        {
            // optimistic local update so the visual doesn't flicker while the RPC is in flight
            foreach (var e in added) _larder.Add(e.Item, e.Count, int.MaxValue);
            // For three seconds the optimistic copy is kept; after that Larder parses again even
            // without a revision change.
            _staleAt = Time.time + 3f;
            _nview.InvokeRPC(RpcAdd, Larder.FormatMeal(added));

            Effects.Add(transform.position + Vector3.up * Shape.FoodCenter.y);
            string names = string.Join(", ", added.Select(e => e.Count + " " + ItemName(e.Item)));
            user.Message(MessageHud.MessageType.Center, Lang.T("ft_msg_added", names, Mathf.Min(_larder.Total, Capacity), Capacity));
            // The visual refreshes on the next Update.
            _nextVisual = 0f;
            ShowReach(Cfg.ReachAfterFilling.Value);
        }

        // ------------------------------------------------------------ RPC (owner side) ----------------------------

        private void RPC_Add(long sender, string payload)
        {
            if (!_nview.IsOwner()) return;
            var db = ObjectDB.instance;
            if (db == null) return;

            var l = Larder.Parse(_nview.GetZDO().GetString(ZKey, ""));
            // One payload can never add more than Capacity in total, whatever is already stored.
            int budget = Capacity;
            foreach (var e in Larder.ParseMeal(payload))
            {
                // Items whose prefab is unknown are skipped.
                if (db.GetItemPrefab(e.Item) == null) continue; // unknown prefab: skipped
                int n = Mathf.Min(e.Count, budget);
                if (n <= 0) break;
                budget -= n;
                int stored = l.Add(e.Item, n, Capacity);
                // Whatever no longer fits, for example after two fills raced, is dropped beside
                // the trough.
                if (stored < n) Drop(e.Item, n - stored, spill: true); // racing over capacity
            }
            Store(l);
        }

        // ------------------------------------------------------------ destruction ---------------------------------

        private void OnDestroyed()
        {
            // Only the owner drops the contents, so the items appear once.
            if (!IsValid || !_nview.IsOwner()) return;
            var l = Larder.Parse(_nview.GetZDO().GetString(ZKey, ""));
            foreach (var e in l.Summary()) Drop(e.Item, e.Count, spill: false);
            _nview.GetZDO().Set(ZKey, ""); // so a zone save never resurrects items from a dead trough
        }

        private void Drop(string item, int count, bool spill)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(item);
            var comp = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (comp == null) return;

            // The stack size is at least 1, so the loop always ends. For example, 75 items with a
            // stack of 50 drop as 50 and 25.
            int maxStack = Mathf.Max(1, comp.m_itemData.m_shared.m_maxStackSize);
            var shape = Shape;
            while (count > 0)
            {
                int n = Mathf.Min(maxStack, count);
                count -= n;
                Vector3 pos;
                if (spill)
                {
                    var edge = shape.Edges[UnityEngine.Random.Range(0, shape.Edges.Length)];
                    // Spilled food lands outside a random edge, pushed out by the item size plus
                    // 0.3.
                    pos = transform.TransformPoint(edge.Point + edge.Out * (shape.ItemSize + 0.3f)) + Vector3.up * (shape.FloorY + 0.4f);
                }
                else
                {
                    // Contents of a destroyed trough scatter around its food centre.
                    pos = transform.position + Vector3.up * (shape.FoodCenter.y + 0.3f) + UnityEngine.Random.insideUnitSphere * 0.3f;
                }
                var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                var itemDrop = go.GetComponent<ItemDrop>();
                itemDrop.SetStack(n);
                ItemDrop.OnCreateNew(go, false);
            }
        }

        // ------------------------------------------------------------ names ---------------------------------------

        private static void Merge(List<Larder.Entry> list, string item, int n)
        {
            // Entries with the same item are summed into one.
            int i = list.FindIndex(e => e.Item == item);
            if (i >= 0) list[i] = new Larder.Entry(item, list[i].Count + n);
            else list.Add(new Larder.Entry(item, n));
        }

        public static string ItemName(string item)
        {
            var p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            var comp = p != null ? p.GetComponent<ItemDrop>() : null;
            // Falls back to the prefab name when the item has no prefab.
            return comp != null ? Lang.L(comp.m_itemData.m_shared.m_name) : item;
        }
    }
}
