// Stand-in for Valheim's creatures: Character (health, tame state, level), Humanoid with its inventory, the
// local Player (messages kept for reading, build mode with a placement ghost), the plain AI (BaseAI/MonsterAI:
// walking to a point, looking, following, eating food that lies in reach, regeneration every 2 s), Tameable's
// hunger from the feeding timer, Procreation's love points and births, Growup and EggGrow.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, Dverger }

    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_flying;
    public float m_health = 100f;
    public float m_regenAllHPTime = 3600f;
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 5f;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Rigidbody m_body;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        s_characters.Add(this);
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f)
            m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
    public bool IsTamed() => Zdo != null && Zdo.GetBool(ZDOVars.s_tamed);
    public void SetTamed(bool tamed) => Zdo?.Set(ZDOVars.s_tamed, tamed);
    public float GetMaxHealth() => m_health;
    public float GetHealth() => Zdo != null ? Zdo.GetFloat(ZDOVars.s_health, m_health) : m_health;
    public void SetHealth(float hp) => Zdo?.Set(ZDOVars.s_health, Mathf.Clamp(hp, 0f, GetMaxHealth()));
    /// <summary>
    /// Heal ignores showText in this stub. The game can show the healed amount as floating text.
    /// </summary>
    public void Heal(float hp, bool showText = true) => SetHealth(GetHealth() + hp);
    public bool IsDead() => GetHealth() <= 0f;
    public int GetLevel() => Zdo != null ? Zdo.GetInt(ZDOVars.s_level, 1) : 1;
    public void SetLevel(int level) => Zdo?.Set(ZDOVars.s_level, level);
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public string GetHoverName() => m_name;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public class Humanoid : Character
{
    public EffectList m_consumeItemEffects = new EffectList();
    [NonSerialized] public Inventory m_inventory = new Inventory();
    [NonSerialized] public ItemDrop.ItemData m_rightItem;

    public Inventory GetInventory() => m_inventory;
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) { m_rightItem = item; return true; }
    public virtual void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) { if (m_rightItem == item) m_rightItem = null; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    // Stand-in only: the messages shown to this player, newest last.
    [NonSerialized] public readonly List<string> m_messages = new List<string>();
    [NonSerialized] public GameObject m_placementGhost;
    [NonSerialized] public PieceTable m_buildPieces;
    [NonSerialized] public bool m_noPlacementCost;
    [NonSerialized] public float m_lookPitch;
    [NonSerialized] public Transform m_eye;
    private Vector3 _lookDir = Vector3.forward;

    protected override void Awake()
    {
        base.Awake();
        m_eye = transform;
        if (m_nview != null && m_nview.IsValid()) m_localPlayer = this;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        m_messages.Add(Localization.instance.Localize(msg));

    /// <summary>
    /// God mode and ghost mode do nothing in this stub, unlike the game, which switches them.
    /// IsTeleporting always gives false and GetHoverObject always gives null, whatever the player
    /// is doing or looking at.
    /// </summary>
    public void SetGodMode(bool on) { }
    public void SetGhostMode(bool on) { }
    public bool IsTeleporting() => false;
    public GameObject GetHoverObject() => null;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) => _lookDir = dir;
    public void UpdateEyeRotation() => m_eye.rotation = Quaternion.LookRotation(new Vector3(_lookDir.x, 0f, _lookDir.z));
    /// <summary>
    /// Does nothing in this stub. The game rebuilds the list of pieces the player can place here.
    /// </summary>
    public void UpdateAvailablePiecesList() { }
    public bool InPlaceMode() => m_buildPieces != null;

    public override bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        base.EquipItem(item, triggerEquipEffects);
        m_buildPieces = item.m_shared.m_buildPieces;
        return true;
    }

    public override void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        base.UnequipItem(item, triggerEquipEffects);
        if (m_rightItem == null) { m_buildPieces = null; SetupPlacementGhost(); }
    }

    public void SetBuildCategory(Piece.PieceCategory category)
    {
        if (m_buildPieces != null) m_buildPieces.m_selectedCategory = category;
        SetupPlacementGhost();
    }

    public void SetSelectedPiece(Vector2Int index)
    {
        if (m_buildPieces != null) m_buildPieces.m_selectedPiece = index;
        SetupPlacementGhost();
    }

    public Piece GetSelectedPiece() => m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;

    // The ghost is a copy of the selected piece that gets no ZDO.
    private void SetupPlacementGhost()
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_placementGhost = null;
        var piece = GetSelectedPiece();
        if (piece == null) return;
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = Instantiate(piece.gameObject); }
        finally { ZNetView.m_forceDisableInit = false; }
        m_placementGhost.name = piece.name;
    }

    private void Update()
    {
        if (InPlaceMode()) UpdatePlacementGhost(false);
    }

    // Puts the ghost on the ground a few metres ahead.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        // flashGuardStone is ignored in this stub. The ghost is not cast onto the terrain as in
        // the game: it always sits at height 0.
        if (m_placementGhost == null) return;
        var ahead = new Vector3(_lookDir.x, 0f, _lookDir.z).normalized * 4f;
        m_placementGhost.transform.position = new Vector3(transform.position.x + ahead.x, 0f, transform.position.z + ahead.z);
    }
}

public class BaseAI : MonoBehaviour
{
    [NonSerialized] public Character m_character;
    [NonSerialized] public Tameable m_tamable;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Animator m_animator;
    [NonSerialized] public float m_regenTimer;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_tamable = GetComponent<Tameable>();
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>();
    }

    private void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsOwner() || m_character == null || m_character.IsDead()) return;
        float dt = Time.fixedDeltaTime;
        UpdateAI(dt);
        UpdateRegeneration(dt);
    }

    public virtual bool UpdateAI(float dt) => true;

    // Every 2 s the game heals the missing health at its own pace, over the world time that passed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegeneration(float dt)
    {
        m_regenTimer += dt;
        if (m_regenTimer <= 2f) return;
        m_regenTimer = 0f;
        float world = GetWorldTimeDelta();
        m_character.Heal(m_character.GetMaxHealth() / m_character.m_regenAllHPTime * world, true);
    }

    // Seconds of world time since the last call; 0 the first time.
    public float GetWorldTimeDelta()
    {
        var zdo = m_nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        long last = zdo.GetLong(ZDOVars.s_worldTimeHash, 0L);
        zdo.Set(ZDOVars.s_worldTimeHash, now);
        return last == 0L ? 0f : (float)TimeSpan.FromTicks(now - last).TotalSeconds;
    }

    // Steps toward the point at walking speed (running speed when run); true once within dist.
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        var pos = transform.position;
        var to = new Vector3(point.x - pos.x, 0f, point.z - pos.z);
        if (to.magnitude <= dist) return true;
        float step = (run ? m_character.m_runSpeed : m_character.m_walkSpeed) * dt;
        transform.position = pos + to.normalized * Mathf.Min(step, to.magnitude);
        transform.rotation = Quaternion.LookRotation(to);
        return false;
    }

    /// <summary>
    /// HavePath always gives true and StopMoving does nothing in this stub, where the game asks its
    /// pathfinder. MoveTo here walks in a straight line through anything in the way.
    /// </summary>
    public bool HavePath(Vector3 target) => true;
    public void StopMoving() { }

    public void LookAt(Vector3 point)
    {
        var d = point - transform.position;
        d.y = 0f;
        if (d.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(d);
    }

    public bool IsLookingAt(Vector3 point, float minAngle, bool inverted = false)
    {
        var d = point - transform.position;
        d.y = 0f;
        if (d.sqrMagnitude < 1e-6f) return true;
        var f = transform.forward;
        f.y = 0f;
        return Vector3.Angle(f, d) < minAngle != inverted;
    }

    /// <summary>
    /// Both are always false in this stub, unlike the game, where a creature can be alerted or
    /// asleep.
    /// </summary>
    public bool IsAlerted() => false;
    public bool IsSleeping() => false;
}

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;
    [NonSerialized] public ItemDrop m_consumeTarget;
    [NonSerialized] public float m_consumeSearchTimer;
    [NonSerialized] public GameObject m_follow;
    public Action<ItemDrop> m_onConsumedItem;

    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;
    public Character GetTargetCreature() => null;

    public override bool UpdateAI(float dt)
    {
        if (UpdateConsumeItem(m_character as Humanoid, dt)) return true;
        if (m_follow != null) MoveTo(dt, m_follow.transform.position, 3f, false);
        return true;
    }

    // A hungry animal walks to the nearest food it likes lying within its search range and eats it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateConsumeItem(Humanoid humanoid, float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0) return false;
        m_consumeSearchTimer += dt;
        if (m_consumeSearchTimer > m_consumeSearchInterval)
        {
            m_consumeSearchTimer = 0f;
            if (m_tamable != null && !m_tamable.IsHungry()) return false;
            m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange);
        }
        if (m_consumeTarget == null || !m_consumeTarget.m_nview.IsValid()) { m_consumeTarget = null; return false; }
        if (MoveTo(dt, m_consumeTarget.transform.position, m_consumeRange, false))
        {
            LookAt(m_consumeTarget.transform.position);
            var item = m_consumeTarget;
            m_consumeTarget = null;
            m_onConsumedItem?.Invoke(item);
            humanoid?.m_consumeItemEffects.Create(transform.position, Quaternion.identity);
            m_animator?.SetTrigger("consume");
            item.RemoveOne();
        }
        return true;
    }

    private ItemDrop FindClosestConsumableItem(float range)
    {
        var names = new HashSet<string>(m_consumeItems.Where(i => i != null).Select(i => i.name));
        return FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => d.m_nview != null && d.m_nview.IsValid() && names.Contains(Utils.GetPrefabName(d.gameObject))
                        && Vector3.Distance(d.transform.position, transform.position) < range)
            .OrderBy(d => Vector3.Distance(d.transform.position, transform.position)).FirstOrDefault();
    }
}

public class Tameable : MonoBehaviour
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public bool m_commandable;
    public ItemDrop m_saddleItem;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Character m_character;
    [NonSerialized] public MonsterAI m_monsterAI;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_monsterAI != null) m_monsterAI.m_onConsumedItem = OnConsumedItem;
    }

    public bool IsTamed() => m_character != null && m_character.IsTamed();

    // Hungry once the fed duration has passed since the last meal; never fed is hungry.
    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        var last = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L));
        return (ZNet.instance.GetTime() - last).TotalSeconds > m_fedDuration;
    }

    public void ResetFeedingTimer() => m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);

    private void OnConsumedItem(ItemDrop item) => ResetFeedingTimer();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid()) return "";
        string text = m_character.GetHoverName();
        if (IsTamed()) text += " ( $hud_tame, " + (IsHungry() ? "$hud_tamehungry" : "$hud_tamehappy") + " )";
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet");
    }
}

public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public GameObject m_offspring;
    public int m_minOffspringLevel;
    public float m_spawnOffset = 1f;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Tameable m_tameable;
    [NonSerialized] public Character m_character;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_tameable = GetComponent<Tameable>();
        m_character = GetComponent<Character>();
        InvokeRepeating(nameof(Procreate), m_updateInterval, m_updateInterval);
    }

    // A love point unless the pregnancy chance says skip; enough love makes it pregnant, a due pregnancy gives birth.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Procreate()
    {
        // This stub reads none of m_totalCheckRange, m_partnerCheckRange or m_maxCreatures. The
        // game needs a partner close by and no more than m_maxCreatures around before it adds
        // love.
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !m_character.IsTamed()) return;
        var zdo = m_nview.GetZDO();
        if (IsPregnant())
        {
            if (IsDue())
            {
                zdo.Set(ZDOVars.s_pregnant, 0L);
                var child = Instantiate(m_offspring, transform.position + transform.forward * m_spawnOffset, Quaternion.identity);
                var c = child.GetComponent<Character>();
                if (c != null)
                {
                    c.SetTamed(true);
                    c.SetLevel(Mathf.Max(m_minOffspringLevel, m_character.GetLevel()));
                }
            }
            return;
        }
        if (UnityEngine.Random.value <= m_pregnancyChance) return;
        int love = zdo.GetInt(ZDOVars.s_lovePoints) + 1;
        if (love >= m_requiredLovePoints)
        {
            love = 0;
            zdo.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks);
        }
        zdo.Set(ZDOVars.s_lovePoints, love);
    }

    public bool IsPregnant() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L) != 0L;

    public bool IsDue() => IsPregnant()
        && (ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L))).TotalSeconds > m_pregnancyDuration;
}

public class Growup : MonoBehaviour
{
    [Serializable]
    public class GrowupPrefab
    {
        public GameObject m_prefab;
    }

    public float m_growTime = 3000f;
    public GameObject m_grownPrefab;
    public List<GrowupPrefab> m_altGrownPrefabs = new List<GrowupPrefab>();
}

public class EggGrow : MonoBehaviour
{
    public float m_growTime = 1800f;
    public GameObject m_grownPrefab;
    public bool m_requireNearbyFire = true;
    public bool m_requireUnderRoof = true;
}
