/*
 * Stand-in for the game's building pieces and world (its types sit in the global namespace):
 * Piece with its creator and recipe requirements, WearNTear with its wear, weather and damage,
 * HitData, PrivateArea (wards), EnvMan (weather and time of day) and GameCamera. Not the game:
 * there is no physics, terrain or sky; the water level is fixed, and a piece has a roof when
 * another piece stands above it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
    ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    public void SetCreator(long uid) { if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set("creator", uid); }
    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator") : 0L;
    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    [System.Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class HitData
{
    public DamageTypes m_damage;
    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_fire;
        public void Modify(float multiplier) { m_damage *= multiplier; m_blunt *= multiplier; m_fire *= multiplier; }
        public float GetTotalDamage() => m_damage + m_blunt + m_fire;
    }
}

public class WearNTear : MonoBehaviour
{
    public const float WaterLevel = 30f;
    static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public enum MaterialType { Wood, HardWood, ClothHard }
    public MaterialType m_materialType;
    public bool m_noRoofWear = true;
    public float m_health = 100f;
    /// <summary>Health lost per second to rain, as a share of full health.</summary>
    public float m_rainWear = 0.005f;
    public GameObject m_new, m_worn, m_broken, m_wet;
    public MeshRenderer m_snow, m_snowWorn, m_snowBroken;
    ZNetView m_nview;
    float m_lastWear = -1f;
    const float WearInterval = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allInstances.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { s_allInstances.Remove(this); }

    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;

    /// <summary>Wears the piece every second, as the game's wear updater does.</summary>
    private void Update()
    {
        if (m_lastWear >= 0f && Time.time - m_lastWear < WearInterval) return;
        float interval = m_lastWear < 0f ? 0f : Time.time - m_lastWear;
        m_lastWear = Time.time;
        UpdateWear(interval);
    }

    /// <summary>Only the owner wears a piece; a wet piece that ignores roofs loses health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWear(float time)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        bool wet = IsWet();
        if (m_noRoofWear && wet && GetHealth() > 0f)
            m_nview.GetZDO().Set("health", Mathf.Max(0f, GetHealth() - m_health * m_rainWear * time));
    }

    /// <summary>Rain on a piece with no roof, or water over it.</summary>
    private bool IsWet() => (EnvMan.instance && EnvMan.instance.IsWet() && !HaveRoof()) || IsUnderWater();
    private bool IsUnderWater() => transform.position.y < WaterLevel;
    private bool HaveRoof()
    {
        Vector3 p = transform.position;
        return s_allInstances.Any(o => o != this && o && o.transform.position.y > p.y + 0.5f &&
            Mathf.Abs(o.transform.position.x - p.x) < 1f && Mathf.Abs(o.transform.position.z - p.z) < 1f);
    }

    /// <summary>The owner takes the hit's total damage from the piece's health; none left destroys it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float health = GetHealth() - hit.GetTotalDamage();
        m_nview.GetZDO().Set("health", Mathf.Max(0f, health));
        if (health <= 0f) Object.Destroy(gameObject);
    }
}

public class PrivateArea : MonoBehaviour
{
    static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    readonly List<long> m_permitted = new List<long>();
    ZNetView m_nview;
    Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }
    private void OnDestroy() { m_allAreas.Remove(this); }

    public void SetEnabled(bool enabled) { if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set("enabled", enabled); }
    public void AddPermitted(long playerID, string playerName) { if (!m_permitted.Contains(playerID)) m_permitted.Add(playerID); }
    private bool IsEnabled() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool("enabled");
    private bool IsInside(Vector3 point, float radius)
    {
        Vector3 d = point - transform.position;
        return new Vector3(d.x, 0f, d.z).magnitude < m_radius + radius;
    }
    private bool IsPermitted(long playerID) => (m_piece && m_piece.GetCreator() == playerID) || m_permitted.Contains(playerID);
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public long m_dayLengthSec = 1200L;
    /// <summary>The weather the host forces, by name; rain and storms are wet.</summary>
    public string m_forceEnv = "";

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public void SetForceEnvironment(string env) => m_forceEnv = env;
    public bool IsWet() => m_forceEnv == "Rain" || m_forceEnv == "LightRain" || m_forceEnv == "ThunderStorm";
    /// <summary>Fraction of the day from game time, which network time follows; a day starts at midnight.</summary>
    public float GetDayFraction() => Time.time % m_dayLengthSec / m_dayLengthSec;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}
