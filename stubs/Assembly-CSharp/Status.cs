// Stand-in for the game's status effects (Assembly-CSharp): the manager on each character, statuses
// with lifespans and levels, and the effects they carry (stat changes, damage ticks, area damage).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StatusEffectManager : MonoBehaviour
{
    public Character m_character;
    public readonly List<StatusEffect> m_statuses = new List<StatusEffect>();

    public List<StatusEffect> Statuses
    {
        get
        {
            m_statuses.RemoveAll(s => !s);
            return m_statuses;
        }
    }

    public bool HasStatusEffect(string _statusIdentifier)
    {
        return GetStatusEffectOfName(_statusIdentifier);
    }

    public StatusEffect GetStatusEffectOfName(string _statusIdentifier)
    {
        return Statuses.FirstOrDefault(s => s.IdentifierName == _statusIdentifier);
    }

    /// <summary>
    /// The level of a levelled status, 1 for another status, 0 when absent.
    /// </summary>
    public int GetStatusLevel(string _statusIdentifier)
    {
        StatusEffect status = GetStatusEffectOfName(_statusIdentifier);
        return !status ? 0 : status is LevelStatusEffect level ? level.m_currentLevel : 1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(string _statusIdentifier)
    {
        return AddStatusEffect(ResourcesPrefabManager.Instance.GetStatusEffectPrefab(_statusIdentifier), null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect _statusEffect, Character _dealer)
    {
        return AddStatusEffect(_statusEffect, _dealer, null);
    }

    /// <summary>
    /// A status already present is refreshed (a levelled one gains a level); otherwise a copy of the
    /// prefab starts on the character.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect _statusEffect, Character _dealer, string[] _loadData)
    {
        StatusEffect existing = GetStatusEffectOfName(_statusEffect.IdentifierName);
        if (existing)
        {
            existing.m_sourceCharacter = _dealer ? _dealer : existing.m_sourceCharacter;
            existing.Refresh();
            return existing;
        }
        StatusEffect status = Object.Instantiate(_statusEffect);
        status.gameObject.SetActive(true);
        status.transform.SetParent(transform);
        status.m_affectedCharacter = m_character;
        status.m_sourceCharacter = _dealer;
        status.m_remainingTime = status.StartLifespan;
        m_statuses.Add(status);
        return status;
    }

    public void RemoveStatusWithIdentifierName(string _identifierName)
    {
        StatusEffect status = GetStatusEffectOfName(_identifierName);
        if (status)
        {
            m_statuses.Remove(status);
            Destroy(status.gameObject);
        }
    }
}

public class EffectSynchronizer : MonoBehaviour
{
    public Character m_sourceCharacter;

    public Character SourceCharacter { get { return m_sourceCharacter; } }
}

public class StatusEffect : EffectSynchronizer
{
    public string IdentifierName;
    /// <summary>
    /// Seconds the status lasts; 0 or less lasts until removed.
    /// </summary>
    public float StartLifespan;
    /// <summary>
    /// Seconds between two activations of the effects; 0 activates them once, as the status starts.
    /// </summary>
    public float RefreshRate;
    public bool Permanent;
    public bool IsHidden;
    public bool DisplayInHud = true;
    public float m_remainingTime;
    public Character m_affectedCharacter;
    public List<Effect> m_effectList = new List<Effect>();
    private float m_sinceTick;
    private bool m_started;

    public float RemainingLifespan { get { return m_remainingTime; } }
    public Character AffectedCharacter { get { return m_affectedCharacter; } }

    private void Awake()
    {
        m_effectList = new List<Effect>(GetComponentsInChildren<Effect>(true));
        foreach (Effect effect in m_effectList)
        {
            effect.m_parentStatusEffect = this;
        }
    }

    public void IncreaseAge(float _ageAdded)
    {
        m_remainingTime -= _ageAdded;
    }

    public virtual void Refresh()
    {
        m_remainingTime = StartLifespan;
    }

    private void Update()
    {
        if (!m_affectedCharacter)
        {
            return;
        }
        bool timed = StartLifespan > 0f && !Permanent;
        if (timed)
        {
            m_remainingTime -= Time.deltaTime;
            if (m_remainingTime < 1e-4f)
            {
                m_remainingTime = 0f;
            }
        }
        m_sinceTick += Time.deltaTime;
        bool activate = false;
        if (!m_started)
        {
            // The tick clock starts with the lifespan, so a last tick falls on the frame the status runs out.
            m_started = true;
            activate = RefreshRate <= 0f;
        }
        else if (RefreshRate > 0f && m_sinceTick >= RefreshRate - 1e-4f)
        {
            m_sinceTick -= RefreshRate;
            activate = true;
        }
        if (activate)
        {
            foreach (Effect effect in m_effectList.ToList())
            {
                effect.ActivateLocally(m_affectedCharacter, null);
            }
        }
        if (timed && m_remainingTime <= 0f && m_affectedCharacter)
        {
            m_affectedCharacter.StatusEffectMngr.RemoveStatusWithIdentifierName(IdentifierName);
        }
    }
}

public class LevelStatusEffect : StatusEffect
{
    public int m_currentLevel = 1;
    public int m_maxLevel = 1;

    public override void Refresh()
    {
        base.Refresh();
        if (m_currentLevel < m_maxLevel)
        {
            m_currentLevel++;
            NotifiyParentManagerOfLevelChange();
            OnLevelHasChanged();
        }
    }

    public void NotifiyParentManagerOfLevelChange() { }

    public void OnLevelHasChanged()
    {
        m_remainingTime = StartLifespan;
    }
}

public class Effect : MonoBehaviour
{
    public StatusEffect m_parentStatusEffect;
    public string SourceID = "";

    public Character SourceCharacter { get { return m_parentStatusEffect ? m_parentStatusEffect.SourceCharacter : null; } }
    public Character OwnerCharacter { get { return m_parentStatusEffect ? m_parentStatusEffect.AffectedCharacter : null; } }
    public EffectSynchronizer ParentSynchronizer { get { return m_parentStatusEffect; } }

    public virtual void ActivateLocally(Character _targetCharacter, object[] _infos) { }
}

public class AffectStat : Effect
{
    public TagSourceSelector AffectedStat;
    public float Value;
}

public class PunctualDamage : Effect
{
    public DamageType[] Damages = new DamageType[0];
    public DamageType[] DamagesAI = new DamageType[0];
    public float Knockback;

    private void Awake()
    {
        // Each copy gets damages of its own, as the game's serialized data does.
        Damages = Damages.Select(d => d == null ? null : new DamageType(d.Type, d.Damage)).ToArray();
        DamagesAI = DamagesAI.Select(d => d == null ? null : new DamageType(d.Type, d.Damage)).ToArray();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ActivateLocally(Character _targetCharacter, object[] _infos)
    {
        Hit(_targetCharacter);
    }

    protected void Hit(Character target)
    {
        var damages = new DamageList(target.IsAI ? DamagesAI : Damages);
        target.ReceiveHit(this, damages, Vector3.zero, target.CenterPosition, 0f, 0f, SourceCharacter, Knockback, false);
    }
}

public class PunctualDamageAoE : PunctualDamage
{
    public float Radius = 5f;

    /// <summary>
    /// Hits every character in the radius that is no ally of the source.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ActivateLocally(Character _targetCharacter, object[] _infos)
    {
        var inRange = new List<Character>();
        CharacterManager.Instance.FindCharactersInRange(_targetCharacter.CenterPosition, Radius, ref inRange);
        foreach (Character c in inRange.Where(c => !c.IsAlly(SourceCharacter)))
        {
            Hit(c);
        }
    }
}
