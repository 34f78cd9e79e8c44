// Stand-in for the game's items, skills, inventory and knowledge (Assembly-CSharp), with the prefab
// registry and the item manager that makes item instances.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct UID
{
    private readonly string m_value;

    public UID(string value)
    {
        m_value = value;
    }

    public string Value { get { return m_value; } }

    public static UID Generate()
    {
        return new UID(Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('/', '_').Replace('+', '-'));
    }

    public static implicit operator string(UID uid) { return uid.m_value; }
    public static implicit operator UID(string value) { return new UID(value); }
    public override string ToString() { return m_value; }
}

public class Item : MonoBehaviour
{
    public int ItemID;
    public UID UID;
    public string m_localizedName = "";
    public string m_localizedDescription = "";
    public Character m_ownerCharacter;
    public int Quantity = 1;
    public bool IsDrink;
    public bool MoveStackAsOne;

    public string Name { get { return m_localizedName; } }
    public Character OwnerCharacter { get { return m_ownerCharacter; } }
    public virtual bool IsStackable { get { return true; } }

    public virtual string Description
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return m_localizedDescription; }
    }

    /// <summary>
    /// The character uses the item: a drink is consumed; a skill is cast.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Use(Character _character)
    {
        OnUse(_character);
    }

    protected virtual void OnUse(Character _character)
    {
        if (IsDrink)
        {
            RemoveQuantity(1);
        }
    }

    public void RemoveQuantity(int _quantity)
    {
        Quantity -= _quantity;
        if (Quantity <= 0)
        {
            m_ownerCharacter?.Inventory.Forget(this);
            ItemManager.Instance.DestroyItem(UID);
        }
    }
}

public class EquipmentSlot
{
    public enum EquipmentSlotIDs { Helmet, Chest, Legs, Foot, RightHand, LeftHand, Back, Quiver }
}

public class Equipment : Item
{
    public EquipmentSlot.EquipmentSlotIDs EquipSlot;

    public override bool IsStackable { get { return false; } }
}

public class EffectPreset
{
    public int PresetID;
}

public class ImbueEffectPreset : EffectPreset { }

public class ImbueStack
{
    public ImbueEffectPreset ImbuedEffectPrefab;
}

public class Weapon : Equipment
{
    public enum WeaponType { Sword_1H, Axe_1H, Mace_1H, Dagger_OH, Chakram_OH, Pistol_OH, Halberd_2H, Sword_2H, Axe_2H, Mace_2H, Spear_2H, FistW_2H, Bow, Shield }

    public WeaponType Type;
    public float BaseAttackSpeed = 1f;
    public bool NeedReload;
    public ImbueStack FirstImbue;

    public bool TwoHanded { get { return Type.ToString().EndsWith("_2H") || Type == WeaponType.Bow; } }
}

public class ProjectileWeapon : Weapon { }

public class Skill : Item
{
    public float Cooldown;
    public float m_remainingCooldownTime;
    public bool IsPassive;
    public float ManaCost;
    public float StaminaCost;
    public Character.SpellCastType CastType = Character.SpellCastType.NONE;
    public bool NextAttackable = true;
    public bool m_quickSlotHasBaseReq;
    public bool m_quickSlotHasAddReq;
    public List<Weapon.WeaponType> RequiredWeaponTypes = new List<Weapon.WeaponType>();
    /// <summary>
    /// Items the character must own or have equipped to use the skill.
    /// </summary>
    public List<int> RequiredItemIDs = new List<int>();

    public override bool IsStackable { get { return false; } }
    public List<Weapon.WeaponType> GetRequiredWeaponTypes { get { return RequiredWeaponTypes; } }

    public bool InCooldown()
    {
        return m_remainingCooldownTime > 0f;
    }

    public bool OwnerReadyForAttack()
    {
        return m_ownerCharacter.NextIsLocomotion;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasEnoughMana(bool _tryingToActivate)
    {
        return m_ownerCharacter.Stats.CurrentMana >= m_ownerCharacter.Stats.GetFinalManaConsumption(null, ManaCost);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasAllRequirements(bool _tryingToActivate)
    {
        Weapon weapon = m_ownerCharacter.CurrentWeapon;
        return !InCooldown() && HasEnoughMana(_tryingToActivate)
            && (RequiredWeaponTypes.Count == 0 || (weapon && RequiredWeaponTypes.Contains(weapon.Type)))
            && RequiredItemIDs.All(m_ownerCharacter.Inventory.OwnsOrHasEquipped);
    }

    /// <summary>
    /// Runs every frame for a learned skill: the cooldown counts down and the quick slot learns
    /// whether the skill can be used.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateProcessing()
    {
        if (m_remainingCooldownTime > 0f)
        {
            m_remainingCooldownTime = Mathf.Max(0f, m_remainingCooldownTime - Time.deltaTime);
        }
        m_quickSlotHasBaseReq = HasAllRequirements(false);
        m_quickSlotHasAddReq = m_quickSlotHasBaseReq;
    }

    protected virtual float StaminaCostOfUse { get { return StaminaCost; } }

    protected override void OnUse(Character _character)
    {
        m_remainingCooldownTime = Cooldown;
        if (ManaCost > 0f)
        {
            _character.Stats.UseMana(null, ManaCost);
        }
        float stamina = StaminaCostOfUse;
        if (stamina > 0f)
        {
            _character.Stats.UseStamina(stamina, 1f);
        }
        if (CastType != Character.SpellCastType.NONE)
        {
            _character.m_currentSpellCastType = CastType;
        }
    }
}

public class AttackSkill : Skill
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetStaminaCost()
    {
        return StaminaCost;
    }

    protected override float StaminaCostOfUse { get { return GetStaminaCost(); } }
}

public class LevelAttackSkill : AttackSkill
{
    public class SkillStage
    {
        public Sprite StageIcon;
        public Character.SpellCastType StageAnim;
    }

    public SkillStage[] m_skillStages = new SkillStage[0];
}

public class ItemQuantity
{
    public Item Item;
    public int Quantity;

    public ItemQuantity(Item item, int quantity)
    {
        Item = item;
        Quantity = quantity;
    }
}

public class ItemReferenceQuantity
{
    public Item RefItem;
    public int Quantity;

    public ItemReferenceQuantity(Item refItem, int quantity)
    {
        RefItem = refItem;
        Quantity = quantity;
    }
}

/// <summary>
/// The game's item and status prefabs, by ID. Prefabs live on inactive GameObjects; an ID the game
/// data does not know yet gets a plain item or status.
/// </summary>
public class ResourcesPrefabManager
{
    public static ResourcesPrefabManager Instance { get; } = new ResourcesPrefabManager();

    private readonly Dictionary<int, Item> m_itemPrefabs = new Dictionary<int, Item>();
    private readonly Dictionary<string, StatusEffect> m_statusPrefabs = new Dictionary<string, StatusEffect>();

    public Item GetItemPrefab(int _itemID)
    {
        return m_itemPrefabs.TryGetValue(_itemID, out Item prefab) ? prefab : AddItemPrefab<Item>(_itemID, "Item " + _itemID);
    }

    public T AddItemPrefab<T>(int _itemID, string _name) where T : Item
    {
        var go = new GameObject(_name);
        go.SetActive(false);
        T prefab = go.AddComponent<T>();
        prefab.ItemID = _itemID;
        prefab.m_localizedName = _name;
        m_itemPrefabs[_itemID] = prefab;
        return prefab;
    }

    public StatusEffect GetStatusEffectPrefab(string _identifier)
    {
        return m_statusPrefabs.TryGetValue(_identifier, out StatusEffect prefab) ? prefab : AddStatusEffectPrefab<StatusEffect>(_identifier);
    }

    public T AddStatusEffectPrefab<T>(string _identifier) where T : StatusEffect
    {
        var go = new GameObject(_identifier);
        go.SetActive(false);
        T prefab = go.AddComponent<T>();
        prefab.IdentifierName = _identifier;
        m_statusPrefabs[_identifier] = prefab;
        return prefab;
    }
}

public class ItemManager
{
    public static ItemManager Instance { get; } = new ItemManager();

    private readonly Dictionary<string, Item> m_worldItems = new Dictionary<string, Item>();

    public Item GenerateItemNetwork(int _itemID)
    {
        Item item = UnityEngine.Object.Instantiate(ResourcesPrefabManager.Instance.GetItemPrefab(_itemID));
        item.gameObject.SetActive(true);
        item.UID = UID.Generate();
        m_worldItems[item.UID] = item;
        return item;
    }

    public Item GetItem(string _itemUID)
    {
        return m_worldItems.TryGetValue(_itemUID, out Item item) ? item : null;
    }

    public void DestroyItem(string _itemUID)
    {
        if (_itemUID != null && m_worldItems.TryGetValue(_itemUID, out Item item))
        {
            m_worldItems.Remove(_itemUID);
            UnityEngine.Object.Destroy(item.gameObject);
        }
    }
}

public class ItemContainer : MonoBehaviour
{
    public readonly List<Item> m_items = new List<Item>();
}

public class CharacterInventory : MonoBehaviour
{
    public Character m_character;
    public CharacterSkillKnowledge SkillKnowledge;
    public CharacterQuestKnowledge QuestKnowledge;
    public ItemContainer Pouch;
    public readonly Dictionary<EquipmentSlot.EquipmentSlotIDs, Equipment> m_equipped = new Dictionary<EquipmentSlot.EquipmentSlotIDs, Equipment>();

    internal void Init(Character character)
    {
        m_character = character;
        SkillKnowledge = new GameObject("SkillKnowledge").AddComponent<CharacterSkillKnowledge>();
        QuestKnowledge = new GameObject("QuestKnowledge").AddComponent<CharacterQuestKnowledge>();
        Pouch = new GameObject("Pouch").AddComponent<ItemContainer>();
        foreach (Component part in new Component[] { SkillKnowledge, QuestKnowledge, Pouch })
        {
            part.transform.SetParent(transform);
        }
        SkillKnowledge.m_character = character;
        QuestKnowledge.m_character = character;
    }

    private IEnumerable<Item> Owned(int _itemID)
    {
        return Pouch.m_items.Where(i => i && i.ItemID == _itemID);
    }

    public Equipment GetEquipped(EquipmentSlot.EquipmentSlotIDs _slot)
    {
        return m_equipped.TryGetValue(_slot, out Equipment e) && e ? e : null;
    }

    public int ItemCount(int _itemID)
    {
        return Owned(_itemID).Sum(i => i.Quantity);
    }

    public bool OwnsItem(int _itemID)
    {
        return ItemCount(_itemID) > 0;
    }

    public bool OwnsOrHasEquipped(int _itemID)
    {
        return OwnsItem(_itemID) || m_equipped.Values.Any(e => e && e.ItemID == _itemID);
    }

    public List<Item> GetOwnedItems(int _itemID)
    {
        return Owned(_itemID).ToList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemContainer GetMostRelevantContainer(Item _item)
    {
        return Pouch;
    }

    /// <summary>
    /// An item picked up or given: it goes into the most relevant container, on its stack if it has
    /// one there.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeItem(Item _takenItem, bool _tryToEquip)
    {
        ItemContainer container = GetMostRelevantContainer(_takenItem);
        Item stack = _takenItem.IsStackable ? container.m_items.FirstOrDefault(i => i && i.ItemID == _takenItem.ItemID) : null;
        if (stack)
        {
            stack.Quantity += _takenItem.Quantity;
            ItemManager.Instance.DestroyItem(_takenItem.UID);
            return true;
        }
        container.m_items.Add(_takenItem);
        _takenItem.m_ownerCharacter = m_character;
        _takenItem.transform.SetParent(container.transform);
        if (_tryToEquip && _takenItem is Equipment equipment && !GetEquipped(equipment.EquipSlot))
        {
            EquipItem(equipment, false);
        }
        return true;
    }

    public void ReceiveItemReward(int _itemID, int _quantity, bool _tryEquip)
    {
        int copies = ResourcesPrefabManager.Instance.GetItemPrefab(_itemID).IsStackable ? 1 : _quantity;
        for (int i = 0; i < copies; i++)
        {
            Item item = ItemManager.Instance.GenerateItemNetwork(_itemID);
            item.Quantity = item.IsStackable ? _quantity : 1;
            TakeItem(item, _tryEquip);
        }
    }

    public void RemoveItem(int _itemID, int _quantity)
    {
        foreach (Item item in Owned(_itemID).ToList())
        {
            if (_quantity <= 0)
            {
                break;
            }
            int taken = Math.Min(_quantity, item.Quantity);
            _quantity -= taken;
            item.RemoveQuantity(taken);
        }
    }

    internal void Forget(Item _item)
    {
        Pouch.m_items.Remove(_item);
        foreach (var slot in m_equipped.Where(kv => kv.Value == _item).Select(kv => kv.Key).ToList())
        {
            m_equipped.Remove(slot);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipItem(Equipment _itemToEquip, bool _playAnim)
    {
        Equipment current = GetEquipped(_itemToEquip.EquipSlot);
        if (current)
        {
            UnequipItem(current, _playAnim);
        }
        if (_itemToEquip is Weapon weapon && weapon.TwoHanded && GetEquipped(EquipmentSlot.EquipmentSlotIDs.LeftHand))
        {
            UnequipItem(GetEquipped(EquipmentSlot.EquipmentSlotIDs.LeftHand), _playAnim);
        }
        Pouch.m_items.Remove(_itemToEquip);
        _itemToEquip.m_ownerCharacter = m_character;
        _itemToEquip.transform.SetParent(transform);
        m_equipped[_itemToEquip.EquipSlot] = _itemToEquip;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(Equipment _itemToUnequip, bool _playAnim)
    {
        if (GetEquipped(_itemToUnequip.EquipSlot) == _itemToUnequip)
        {
            m_equipped.Remove(_itemToUnequip.EquipSlot);
            Pouch.m_items.Add(_itemToUnequip);
            _itemToUnequip.transform.SetParent(Pouch.transform);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItem(Item _item, Transform _newParent, bool _playAnim)
    {
        Forget(_item);
        _item.m_ownerCharacter = null;
        _item.transform.SetParent(_newParent);
        _item.transform.position = transform.position;
    }

    /// <summary>
    /// A skill bought from a trainer: the character learns a new copy of it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryUnlockSkill(Skill _skill)
    {
        if (!SkillKnowledge.IsItemLearned(_skill.ItemID))
        {
            SkillKnowledge.AddItem(ItemManager.Instance.GenerateItemNetwork(_skill.ItemID));
        }
    }
}

public class CharacterKnowledge : MonoBehaviour
{
    public Character m_character;
    public readonly List<Item> m_learnedItems = new List<Item>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddItem(Item _item)
    {
        if (!m_learnedItems.Contains(_item))
        {
            m_learnedItems.Add(_item);
        }
        _item.m_ownerCharacter = m_character;
        _item.transform.SetParent(transform);
    }

    public bool IsItemLearned(int _itemID)
    {
        return m_learnedItems.Any(i => (object)i != null && i.ItemID == _itemID);
    }

    public Item GetItemFromItemID(int _itemID)
    {
        return m_learnedItems.FirstOrDefault(i => (object)i != null && i.ItemID == _itemID);
    }

    public void RemoveItem(int _itemID)
    {
        Item item = GetItemFromItemID(_itemID);
        if ((object)item != null)
        {
            RemoveItem(item);
        }
    }

    public virtual void RemoveItem(Item _item)
    {
        m_learnedItems.Remove(_item);
    }
}

public class CharacterSkillKnowledge : CharacterKnowledge
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RemoveItem(Item _item)
    {
        base.RemoveItem(_item);
    }
}

public class CharacterQuestKnowledge : CharacterKnowledge { }
