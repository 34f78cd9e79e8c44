// Stand-in for the game's character stats and damage (Assembly-CSharp): health, stamina and mana with
// their burnt parts, mana points, damage lists and mitigation.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Tag
{
    public string TagName;

    public Tag(string tagName)
    {
        TagName = tagName;
    }
}

public class TagSourceSelector
{
    public Tag Tag;

    public TagSourceSelector(Tag tag)
    {
        Tag = tag;
    }
}

public class CharacterStats : MonoBehaviour
{
    /// <summary>
    /// What one mana point trades: maximum health and stamina lost, maximum mana gained.
    /// </summary>
    public const float ManaPointHealthCost = 5f;
    public const float ManaPointStaminaCost = 5f;
    public const float ManaPointMana = 10f;

    public Character m_character;
    public float m_baseMaxHealth = 100f;
    public float m_baseMaxStamina = 100f;
    public float m_baseMaxMana = 0f;
    public int m_manaPoint;
    public float m_health = 100f;
    public float m_stamina = 100f;
    public float m_mana = 0f;
    public float m_burntHealth;
    public float m_burntStamina;
    public float m_burntMana;
    public float SprintStaminaCost = 4f;
    public float m_manaUseModifier = 1f;
    public float m_attackSpeedModifier = 1f;
    /// <summary>
    /// Damage multipliers of the character's attacks, one per damage type.
    /// </summary>
    public float[] m_totalDamageAttack = Enumerable.Repeat(1f, (int)DamageType.Types.Count).ToArray();
    /// <summary>
    /// Resistances in percent, one per damage type.
    /// </summary>
    public float[] m_damageResistance = new float[(int)DamageType.Types.Count];

    public float MaxHealth { get { return m_baseMaxHealth - m_manaPoint * ManaPointHealthCost + StatusBonus("MaxHealth"); } }
    public float MaxStamina { get { return m_baseMaxStamina - m_manaPoint * ManaPointStaminaCost + StatusBonus("MaxStamina"); } }
    public float MaxMana { get { return m_baseMaxMana + m_manaPoint * ManaPointMana; } }

    public float CurrentHealth { get { return m_health; } set { m_health = Mathf.Clamp(value, 0f, MaxHealth - m_burntHealth); } }
    public float CurrentStamina { get { return m_stamina; } set { m_stamina = Mathf.Clamp(value, 0f, MaxStamina - m_burntStamina); } }
    public float CurrentMana { get { return m_mana; } set { m_mana = Mathf.Clamp(value, 0f, MaxMana - m_burntMana); } }
    public float BurntHealth { get { return m_burntHealth; } }
    public float BurntStamina { get { return m_burntStamina; } }
    public float BurntMana { get { return m_burntMana; } }

    /// <summary>
    /// Sum of the AffectStat effects of the current statuses on the stat of that tag.
    /// </summary>
    private float StatusBonus(string tagName)
    {
        if (!m_character || !m_character.StatusEffectMngr)
        {
            return 0f;
        }
        return m_character.StatusEffectMngr.Statuses.Where(s => s)
            .SelectMany(s => s.m_effectList).OfType<AffectStat>()
            .Where(a => a.AffectedStat.Tag.TagName == tagName).Sum(a => a.Value);
    }

    private void Update()
    {
        UpdateVitalStats();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVitalStats()
    {
        if (m_character.Sprinting)
        {
            AffectStamina(-SprintStaminaCost * Time.deltaTime);
        }
        CurrentHealth = m_health;
        CurrentStamina = m_stamina;
        CurrentMana = m_mana;
    }

    public void SetHealth(float _health)
    {
        CurrentHealth = _health;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AffectHealth(float _quantity)
    {
        CurrentHealth += _quantity;
    }

    public void AffectStamina(float _quantity)
    {
        CurrentStamina += _quantity;
    }

    /// <summary>
    /// Health lost to a hit; it does not go through AffectHealth.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveDamage(float _damage)
    {
        m_health = Mathf.Max(0f, m_health - _damage);
    }

    public float GetFinalManaConsumption(Tag[] _tags, float _manaConsumption)
    {
        return _manaConsumption * m_manaUseModifier;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseMana(Tag[] _tags, float _amount)
    {
        CurrentMana -= GetFinalManaConsumption(_tags, _amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseStamina(float _staminaConsumed, float _burnRatioModifier)
    {
        CurrentStamina -= _staminaConsumed;
    }

    public void SetMana(float _mana)
    {
        CurrentMana = _mana;
    }

    public void RestaureMana(Tag[] _tags, float _amount)
    {
        CurrentMana += _amount;
    }

    public void SetManaPoint(int _points)
    {
        m_manaPoint = _points;
        CurrentHealth = m_health;
        CurrentStamina = m_stamina;
        CurrentMana = m_mana;
    }

    public void GiveManaPoint(int _points)
    {
        SetManaPoint(m_manaPoint + _points);
    }

    public float GetAmplifiedAttackSpeed(Tag[] _tags, float _baseSpeed)
    {
        return _baseSpeed * m_attackSpeedModifier;
    }

    public void GetMitigatedDamage(Tag[] _tags, ref DamageList _damages, bool _ignoreBarrier)
    {
        foreach (DamageType damage in _damages.List)
        {
            damage.Damage *= 1f - m_damageResistance[(int)damage.Type] / 100f;
        }
    }
}

public class DamageType
{
    public enum Types { Physical, Ethereal, Decay, Electric, Frost, Fire, DarkOLD, LightOLD, Raw, Count }

    public Types Type;
    public float Damage;

    public DamageType(Types _type, float _damage)
    {
        Type = _type;
        Damage = _damage;
    }
}

public class DamageList
{
    public readonly List<DamageType> List = new List<DamageType>();

    public DamageList() { }

    public DamageList(DamageType.Types _type, float _damage)
    {
        Add(new DamageType(_type, _damage));
    }

    public DamageList(IEnumerable<DamageType> _damages)
    {
        foreach (DamageType d in _damages.Where(d => d != null))
        {
            Add(new DamageType(d.Type, d.Damage));
        }
    }

    public float TotalDamage { get { return List.Sum(d => d.Damage); } }
    public int Count { get { return List.Count; } }
    public DamageType this[int index] { get { return List[index]; } }
    public DamageType this[DamageType.Types type] { get { return List.FirstOrDefault(d => d.Type == type); } }

    public bool Contains(DamageType.Types _type)
    {
        return List.Any(d => d.Type == _type);
    }

    public void Add(DamageType _damage)
    {
        List.Add(_damage);
    }

    public void Clear()
    {
        List.Clear();
    }

    public DamageList Clone()
    {
        return new DamageList(List);
    }
}
