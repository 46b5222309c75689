// Stand-in for the game's creatures: health and death, the AI's regeneration and following,
// taming by feeding, drops. Plain: enough for the mod's patches to act on live creatures.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Effects played on taming and petting; the stand-in shows none.</summary>
public sealed class EffectList { }

public class Character : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 100f;
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public float m_regenAllHPTime = 3600f;
    protected ZNetView m_nview;
    private bool m_dead;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.IsValid() && !m_nview.GetZDO().Has(ZDOVars.s_maxHealth))
        {
            SetMaxHealth(GetMaxHealthBase() * GetLevel());
            SetHealth(GetMaxHealth());
        }
    }

    private ZDO Zdo => m_nview.GetZDO();

    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_nview.IsValid() && Zdo.GetBool(ZDOVars.s_tamed);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsBoss() => m_boss;

    public bool IsDead() => m_dead;
    public int GetLevel() => m_nview.IsValid() ? Zdo.GetInt(ZDOVars.s_level, 1) : 1;
    public float GetHealth() => Zdo.GetFloat(ZDOVars.s_health, GetMaxHealth());
    public void SetHealth(float health) => Zdo.Set(ZDOVars.s_health, Math.Max(0f, health));
    public float GetMaxHealth() => Zdo.GetFloat(ZDOVars.s_maxHealth, GetMaxHealthBase() * GetLevel());

    public void SetMaxHealth(float health)
    {
        Zdo.Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health)
            SetHealth(health);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxHealthBase() => m_health;

    /// <summary>Healing from any source reaches the creature through this RPC; up to the maximum.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Heal(long sender, float hp, bool showText)
    {
        if (m_dead || !m_nview.IsValid())
            return;
        SetHealth(Math.Min(GetHealth() + hp, GetMaxHealth()));
    }

    public void Heal(float hp) => RPC_Heal(0L, hp, true);

    public void Damage(float hp)
    {
        if (m_dead || !m_nview.IsValid())
            return;
        SetHealth(GetHealth() - hp);
        if (GetHealth() <= 0f)
            OnDeath();
    }

    /// <summary>Sets the defeat key, drops the loot when drops are on, and removes the creature.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath()
    {
        m_dead = true;
        string what = Utils.GetPrefabName(gameObject) + " " + Zdo.m_uid;
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey))
        {
            ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
            what += ", world key " + m_defeatSetGlobalKey;
        }
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null && drop.m_dropsEnabled)
            what += ", dropped " + drop.Drop(transform.position);
        Stubs.Output.Line("[game] died: " + what);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Player : Character
{
    public override bool IsPlayer() => true;

    public string GetPlayerName() => m_nview.GetZDO().GetString(ZDOVars.s_playerName);

    public static Player Find(string name) => ZNetScene.instance.Instances.Select(go => go.GetComponent<Player>())
        .FirstOrDefault(p => p != null && p.m_nview.IsValid() && p.GetPlayerName() == name);
}

public class CharacterDrop : MonoBehaviour
{
    public List<string> m_drops = new List<string>();
    internal bool m_dropsEnabled = true;

    public void SetDropsEnabled(bool enabled) => m_dropsEnabled = enabled;

    internal string Drop(Vector3 position)
    {
        foreach (string item in m_drops)
            ZDOMan.instance.CreateNewZDO(position, item.GetStableHashCode());
        return string.Join(", ", m_drops);
    }
}

public class BaseAI : MonoBehaviour
{
    public const float WalkSpeed = 5f;
    public const float RunSpeed = 10f;
    protected Character m_character;
    protected ZNetView m_nview;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (!m_nview.IsValid() || m_character.IsDead())
            return;
        float dt = Time.deltaTime;
        UpdateRegeneration(dt);
        string follow = m_nview.GetZDO().GetString(ZDOVars.s_follow);
        Player player = m_character.IsTamed() && follow != "" ? Player.Find(follow) : null;
        if (player != null)
            Follow(player.gameObject, dt);
    }

    /// <summary>Heals the share of the maximum that dt is of m_regenAllHPTime.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegeneration(float dt)
    {
        float max = m_character.GetMaxHealth();
        if (m_character.GetHealth() < max)
            m_character.RPC_Heal(0L, max * dt / m_character.m_regenAllHPTime, false);
    }

    /// <summary>Walks to the followed object and stops about 3 m off; runs when far.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Follow(GameObject go, float dt)
    {
        Vector3 target = go.transform.position;
        MoveTo(dt, target, 3f, Vector3.Distance(target, transform.position) > 10f);
    }

    /// <summary>Moves toward the point until within dist of it; true once there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        // Moves in a straight line at a fixed speed with no pathfinding or obstacles, and writes
        // the new position straight into the ZDO; the game's AI steers through its pathfinder.
        Vector3 way = point - transform.position;
        float left = way.magnitude - dist;
        if (left <= 0f)
            return true;
        float step = Math.Min(left, (run ? RunSpeed : WalkSpeed) * dt);
        transform.position = transform.position + way / way.magnitude * step;
        m_nview.GetZDO().SetPosition(transform.position);
        return step >= left;
    }
}

public class MonsterAI : BaseAI
{
    public bool IsEventCreature() => m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_eventCreature);
}

public class Tameable : MonoBehaviour
{
    public bool m_commandable;
    public float m_fedDuration = 600f;
    public float m_tamingTime = 30f;
    public EffectList m_tamedEffect = new EffectList();
    public EffectList m_sootheEffect = new EffectList();
    public EffectList m_petEffect = new EffectList();
    private ZNetView m_nview;
    private Character m_character;
    private MonsterAI m_monsterAI;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
    }

    private void Update()
    {
        if (m_nview.IsValid())
            TamingUpdate();
    }

    /// <summary>A fed wild creature's taming goes on while it is fed, and ends in Tame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TamingUpdate()
    {
        ZDO zdo = m_nview.GetZDO();
        if (m_character.IsTamed() || !zdo.Has(ZDOVars.s_tameLastFeeding) ||
            ZNet.instance.GetTimeSeconds() - zdo.GetFloat(ZDOVars.s_tameLastFeeding) > m_fedDuration)
            return;
        float left = zdo.GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) - Time.deltaTime;
        zdo.Set(ZDOVars.s_tameTimeLeft, left);
        if (left <= 0f)
            Tame();
    }

    /// <summary>The creature eats: it is fed from now on.</summary>
    public void Feed() => m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, (float)ZNet.instance.GetTimeSeconds());

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void Tame()
    {
        if (!m_nview.IsValid() || m_character.IsTamed())
            return;
        m_nview.GetZDO().Set(ZDOVars.s_tamed, true);
        Stubs.Output.Line($"[game] tamed: {GetName()} {m_nview.GetZDO().m_uid}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetName() => m_character.m_name;
}
