/*
 * Stand-in for the game's characters (its types sit in the global namespace): Character, Humanoid
 * and Player with their state checks, equipment, inventory and attack input, and the message HUD.
 * Not the game: there is no physics, animation or UI; the host sets the player's controls and what
 * it hovers over, and reads the centre messages from MessageHud.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDoodadController { }

public class Character : MonoBehaviour
{
    protected ZNetView m_nview;
    public float m_health = 100f;
    public float m_swimDepth = 1.6f;
    protected bool m_groundContact = true;
    protected bool m_attached;

    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }

    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;
    public bool IsDead() => GetHealth() <= 0f;
    /// <summary>Swimming below the water level by more than the swim depth.</summary>
    public bool IsSwimming() => transform.position.y < WearNTear.WaterLevel - m_swimDepth;
    public bool IsOnGround() => m_groundContact;
    public virtual bool IsAttached() => m_attached;
    public virtual bool InPlaceMode() => false;
    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory");
    protected ItemDrop.ItemData m_rightItem;
    protected float m_attackEnd = -1f;
    protected float m_minorActionEnd = -1f;

    public ItemDrop.ItemData RightItem => m_rightItem;
    public Inventory GetInventory() => m_inventory;
    public bool InAttack() => Time.time < m_attackEnd;
    public bool InMinorAction() => Time.time < m_minorActionEnd;

    /// <summary>Using an equipable item toggles it; the inventory defaults to the character's own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        inventory ??= m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (item.IsEquipable()) ToggleEquipped(item);
    }

    protected bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable()) return false;
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
        return true;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && m_rightItem == item;

    /// <summary>Tools go into the right hand, replacing what it held.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (!item.IsEquipable() || !m_inventory.ContainsItem(item)) return false;
        if (m_rightItem != null) UnequipItem(m_rightItem, triggerEquipEffects);
        m_rightItem = item;
        item.m_equipped = true;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        item.m_equipped = false;
    }

    /// <summary>Starts the game's own attack unless one is running.</summary>
    protected bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack()) return false;
        m_attackEnd = Time.time + (secondaryAttack ? 1f : 0.6f);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_maxInteractDistance = 5f;
    /// <summary>What the player aims at; the host sets it, as the game's hover search would.</summary>
    public GameObject m_hovering;
    long m_playerID;
    bool m_teleporting;
    bool m_inPlaceMode;
    float m_dodgeEnd = -1f;
    IDoodadController m_doodadController;
    bool m_attack, m_attackHold, m_secondaryAttack, m_secondaryAttackHold;
    float m_queuedAttackTimer, m_queuedSecondAttackTimer;

    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; this.name = name; }
    public void SetLocalPlayer() => m_localPlayer = this;
    public GameObject GetHoverObject() => m_hovering;
    public bool IsTeleporting() => m_teleporting;
    public bool InDodge() => Time.time < m_dodgeEnd;
    public override bool InPlaceMode() => m_inPlaceMode;
    public IDoodadController GetDoodadController() => m_doodadController;

    /// <summary>This frame's buttons: attack is a fresh press, attackHold a held button.</summary>
    public void SetControls(bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold)
    {
        m_attack = attack; m_attackHold = attackHold;
        m_secondaryAttack = secondaryAttack; m_secondaryAttackHold = secondaryAttackHold;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg);
    }

    /// <summary>No chat, console or menu exists in the stand-in to take the input away.</summary>
    private bool TakeInput() => true;

    private void Update()
    {
        if (this != m_localPlayer || IsDead() || !TakeInput()) return;
        PlayerAttackInput(Time.deltaTime);
        // A press lasts one frame; a held button stays until the host changes the controls.
        m_attack = m_secondaryAttack = false;
    }

    /// <summary>Fires the game's own attack on a press, or queues it while an attack runs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayerAttackInput(float dt)
    {
        if (m_queuedAttackTimer > 0f) m_queuedAttackTimer -= dt;
        if (m_queuedSecondAttackTimer > 0f) m_queuedSecondAttackTimer -= dt;
        if (m_attack || m_queuedAttackTimer > 0f)
        {
            if (StartAttack(null, false)) m_queuedAttackTimer = 0f;
            else if (m_attack) m_queuedAttackTimer = 0.5f;
        }
        if (m_secondaryAttack || m_queuedSecondAttackTimer > 0f)
        {
            if (StartAttack(null, true)) m_queuedSecondAttackTimer = 0f;
            else if (m_secondaryAttack) m_queuedSecondAttackTimer = 0.5f;
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center = 2 }
    public static MessageHud instance;
    /// <summary>Every centre message shown, oldest first.</summary>
    public readonly List<string> m_centerMessages = new List<string>();

    private void Awake() { instance = this; }
    public void ShowMessage(MessageType type, string text) => m_centerMessages.Add(text);
    public string LastCenterMessage => m_centerMessages.Count > 0 ? m_centerMessages[m_centerMessages.Count - 1] : null;
}
