// Stand-in for the game's own classes (Assembly-CSharp): characters and the managers around them.
// Plain state and methods that do what their names say; the methods the plugins patch call each other
// in the game's order, and are kept out of line so that Harmony's patches always run.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum SpellCastType { NONE = -1, Sorcery, NinjaIce, Corrupt, Rain, FireAimed, AncientIce, FireSelf, Fastforward, PistolShot }

    public enum HurtType { NONE, Hurt, Knockback, Knockdown }

    public bool IsLocalPlayer;
    public bool IsAI;
    public bool IsWorldHost;
    public string Faction = "Player";
    public UID UID = UID.Generate();

    public CharacterInventory Inventory;
    public CharacterStats Stats;
    public StatusEffectManager StatusEffectMngr;
    public CharacterUI CharacterUI;
    public CharacterCamera CharacterCamera;
    public Animator m_animator;
    public Transform VisualHolderTrans;
    public PlayerSystem OwnerPlayerSys;
    public TargetingSystem TargetingSystem = new TargetingSystem();
    public CharacterControl CharacterControl = new CharacterControl();
    private PhotonView m_photonView;

    public float Stability = 100f;
    public bool Blocking;
    public bool InCombat;
    public bool Sprinting;
    public bool InstantSheathe;
    public bool IsHandlingBag;
    public bool IsHandlingWeapon;
    public bool InLocomotion = true;
    public bool NextIsLocomotion = true;
    public bool m_locomotionAllowed = true;
    public bool m_ragdollActive;
    public bool m_reviveInteractionEnabled;
    public SpellCastType m_currentSpellCastType = SpellCastType.NONE;

    public HurtType m_hurtType;
    public float m_timeOfLastStabilityHit = -100f;
    public bool m_dodging;
    public int m_dodgeAllowedInAction;
    public bool m_falling;
    public float m_fallingTriggerTime;
    public bool m_sliding;
    public float m_slidingStrength;
    public float m_lastSlopeCastYVel;
    public int m_attackCount;

    public string Name { get { return name; } }
    public Animator Animator { get { return m_animator; } }
    public PhotonView photonView { get { return m_photonView ??= new PhotonView(this); } }
    public Vector3 CenterPosition { get { return transform.position; } }
    public SpellCastType CurrentSpellCast { get { return m_currentSpellCastType; } }
    public bool Dodging { get { return m_dodging; } }
    public bool IsPhotonPlayerLocal { get { return IsLocalPlayer; } }
    public bool IsInKnockback { get { return m_hurtType == HurtType.Knockback || m_hurtType == HurtType.Knockdown; } }
    public bool IsDead { get { return Stats && Stats.CurrentHealth <= 0f; } }
    public Weapon CurrentWeapon { get { return Inventory.GetEquipped(EquipmentSlot.EquipmentSlotIDs.RightHand) as Weapon; } }
    public Weapon LeftHandWeapon { get { return Inventory.GetEquipped(EquipmentSlot.EquipmentSlotIDs.LeftHand) as Weapon; } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_animator = gameObject.AddComponent<Animator>();
        Stats = gameObject.AddComponent<CharacterStats>();
        Stats.m_character = this;
        StatusEffectMngr = gameObject.AddComponent<StatusEffectManager>();
        StatusEffectMngr.m_character = this;
        Inventory = gameObject.AddComponent<CharacterInventory>();
        Inventory.Init(this);
        CharacterUI = gameObject.AddComponent<CharacterUI>();
        CharacterUI.TargetCharacter = this;
        CharacterCamera = gameObject.AddComponent<CharacterCamera>();
        VisualHolderTrans = new GameObject("Visuals").transform;
        VisualHolderTrans.SetParent(transform);
        CharacterManager.Instance.Characters.Add(this);
    }

    private void Update()
    {
        if (IsLocalPlayer && OwnerPlayerSys && ControlsInput.Attack1(OwnerPlayerSys.PlayerID))
        {
            StartAttack(0, 0);
        }
        foreach (Skill skill in Inventory.SkillKnowledge.m_learnedItems.OfType<Skill>().ToList())
        {
            skill.UpdateProcessing();
        }
        UpdateReviveInteraction();
    }

    public bool IsAlly(Character _other)
    {
        return _other && _other.Faction == Faction;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartAttack(int _type, int _id)
    {
        m_attackCount++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NextAttack(int _type, int _id)
    {
        m_attackCount++;
    }

    /// <summary>
    /// The dealer's side of a weapon hit: the weapon has struck the target.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HasHit(Weapon _weapon, float _damage, Vector3 _hitDir, Vector3 _hitPoint, float _angle, bool _blocked, Character _target, float _knockback, int _attackID = -999)
    {
        _target.ReceiveHit(_weapon, new DamageList(DamageType.Types.Physical, _damage), _hitDir, _hitPoint, _angle, 0f, this, _knockback, false);
    }

    /// <summary>
    /// A hit taken: weapon hits first go through OnReceiveHit, then the damage through VitalityHit and
    /// the knockback through the stability.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveHit(Object _damageSource, DamageList _damage, Vector3 _hitDir, Vector3 _hitPoint, float _angle, float _angleDir, Character _dealerChar, float _knockBack, bool _hitInventory)
    {
        DamageList mitigated = _damage.Clone();
        Stats.GetMitigatedDamage(null, ref mitigated, true);
        float total = mitigated.TotalDamage;
        if (_damageSource is Weapon weapon)
        {
            OnReceiveHit(weapon, total, _damage, _hitDir, _hitPoint, _angle, _angleDir, _dealerChar, _knockBack);
        }
        VitalityHit(_dealerChar, total, _hitDir);
        StabilityHit(_knockBack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnReceiveHit(Weapon _weapon, float _damage, DamageList _damageList, Vector3 _hitDir, Vector3 _hitPoint, float _angle, float _angleDir, Character _dealerChar, float _knockBack)
    {
        InCombat = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void VitalityHit(Character _dealerChar, float _damage, Vector3 _hitVector)
    {
        Stats.ReceiveDamage(_damage);
    }

    public void StabilityHit(float _knockValue)
    {
        if (_knockValue <= 0f)
        {
            return;
        }
        Stability -= _knockValue;
        m_timeOfLastStabilityHit = Time.time;
        m_hurtType = HurtType.Hurt;
        if (Stability <= 0f)
        {
            Knock(true);
        }
    }

    public void Knock(bool _down)
    {
        m_hurtType = _down ? HurtType.Knockdown : HurtType.Knockback;
        m_timeOfLastStabilityHit = Time.time;
    }

    public void AutoKnock(bool _down, Vector3 _dir, Character _source)
    {
        Knock(_down);
        transform.position += _dir;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryFallingDamage()
    {
        float fallVelocity = -m_lastSlopeCastYVel;
        if (fallVelocity > 10f)
        {
            VitalityHit(null, (fallVelocity - 10f) * 10f, Vector3.down);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateReviveInteraction()
    {
        m_reviveInteractionEnabled = IsDead;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DodgeInput(Vector3 _direction)
    {
        if (!m_dodging && m_hurtType == HurtType.NONE)
        {
            Stats.UseStamina(6f, 1f);
            SendDodgeTriggerTrivial(_direction);
        }
    }

    public void SendDodgeTriggerTrivial(Vector3 _direction)
    {
        m_dodging = true;
        transform.position += _direction.normalized * 3f;
    }

    public void ResetDodgeTrigger() { }

    public void Teleport(Vector3 _pos, Quaternion _rot)
    {
        transform.position = _pos;
        transform.rotation = _rot;
    }

    public void CancelActions()
    {
        m_currentSpellCastType = SpellCastType.NONE;
    }

    public void ForceCancel(bool _cancelMovement, bool _animTrigger)
    {
        m_currentSpellCastType = SpellCastType.NONE;
    }

    public void ResetCastType()
    {
        m_currentSpellCastType = SpellCastType.NONE;
    }

    public void SetZoomMode(bool _zoom)
    {
        CharacterCamera.InZoomMode = _zoom;
    }

    public void SetRagdollActive(bool _active)
    {
        m_ragdollActive = _active;
    }

    public void Resurrect()
    {
        Stats.SetHealth(Stats.MaxHealth);
        m_hurtType = HurtType.NONE;
    }
}

public class CharacterControl
{
    public Vector2 m_moveInput;
}

public class CharacterCamera : MonoBehaviour
{
    public bool InZoomMode;
}

public class TargetingSystem
{
    public Character LockedCharacter;
    public bool Locked { get { return LockedCharacter; } }
}

/// <summary>
/// In PUN a PhotonView is a MonoBehaviour component on a networked GameObject; in this stub it is a
/// plain object that Character.photonView creates on first use, bound to that one character.
/// </summary>
public class PhotonView
{
    private readonly Character m_owner;

    public PhotonView(Character owner)
    {
        m_owner = owner;
    }

    /// <summary>
    /// Every client runs the call; here the only client is this one.
    /// </summary>
    public void RPC(string methodName, PhotonTargets target, params object[] parameters)
    {
        // PUN's RPC sends the call to the chosen targets over the network and, for All, runs it at
        // once on this client on the [PunRPC] methods of the view's GameObject. This stub ignores
        // the target, so Others and MasterClient also run the call here, at once. It looks up only
        // a public method of Character by that name, so an unknown name makes Invoke throw on the
        // null method.
        typeof(Character).GetMethod(methodName).Invoke(m_owner, parameters);
    }
}

public enum PhotonTargets { All, Others, MasterClient }

public static class PhotonNetwork
{
    /// <summary>
    /// In PUN this is a read-only property that is true while the client is in a room and is not
    /// its master client; here it is a plain field that stays false unless the host sets it.
    /// </summary>
    public static bool isNonMasterClientInRoom;
}

public class CharacterManager
{
    public static CharacterManager Instance { get; } = new CharacterManager();

    public readonly List<Character> Characters = new List<Character>();

    private IEnumerable<Character> Alive { get { return Characters.Where(c => c); } }

    /// <summary>
    /// Puts a character in the world. A local player also joins the lobby; the first one hosts the
    /// world.
    /// </summary>
    public Character SpawnCharacter(string name, bool localPlayer, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        Character character = go.AddComponent<Character>();
        character.IsLocalPlayer = localPlayer;
        character.IsAI = !localPlayer;
        if (localPlayer)
        {
            character.IsWorldHost = !Alive.Any(c => c.IsWorldHost);
            Global.Lobby.AddPlayer(character);
        }
        else
        {
            character.Faction = "NPC";
        }
        return character;
    }

    public Character GetFirstLocalCharacter()
    {
        return Alive.FirstOrDefault(c => c.IsLocalPlayer);
    }

    public Character GetWorldHostCharacter()
    {
        return Alive.FirstOrDefault(c => c.IsWorldHost);
    }

    public void FindCharactersInRange(Vector3 _position, float _range, ref List<Character> _list)
    {
        foreach (Character c in Alive.Where(c => c.gameObject.activeInHierarchy))
        {
            if (Vector3.Distance(c.CenterPosition, _position) <= _range && !_list.Contains(c))
            {
                _list.Add(c);
            }
        }
    }
}

public class PlayerSystem : MonoBehaviour
{
    public Character ControlledCharacter;
    public int PlayerID;

    public bool IsLocalPlayer { get { return ControlledCharacter && ControlledCharacter.IsLocalPlayer; } }
}

public class Lobby
{
    public readonly List<PlayerSystem> PlayersInLobby = new List<PlayerSystem>();

    public PlayerSystem AddPlayer(Character character)
    {
        PlayersInLobby.RemoveAll(p => !p || !p.ControlledCharacter);
        PlayerSystem system = character.gameObject.AddComponent<PlayerSystem>();
        system.ControlledCharacter = character;
        system.PlayerID = PlayersInLobby.Count;
        character.OwnerPlayerSys = system;
        PlayersInLobby.Add(system);
        return system;
    }
}

public static class Global
{
    public static Lobby Lobby { get; } = new Lobby();
}

public class SplitScreenManager
{
    public static SplitScreenManager Instance { get; } = new SplitScreenManager();
    public bool IsSplitActive;
}

public static class SceneManagerHelper
{
    public static string ActiveSceneName { get { return UnityEngine.SceneManagement.SceneManager.GetActiveScene().name; } }
}

public class ControlsInput
{
    public enum GameplayActions { Attack1, Attack2, SpecialAction, Dodge, Block }

    public static Rewired.Player[] m_playerInputManager = { new Rewired.Player(), new Rewired.Player() };

    public static string GetGameplayActionName(GameplayActions _action)
    {
        return _action.ToString();
    }

    /// <summary>
    /// True on the frame the attack button goes down.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Attack1(int _playerID)
    {
        return m_playerInputManager[_playerID].GetButtonDown(GetGameplayActionName(GameplayActions.Attack1));
    }

    public static bool Attack1Press(int _playerID)
    {
        return m_playerInputManager[_playerID].GetButton(GetGameplayActionName(GameplayActions.Attack1));
    }
}

namespace Rewired
{
    /// <summary>
    /// One player's input device: the host holds and releases buttons by action name.
    /// </summary>
    public class Player
    {
        /// <summary>
        /// Rewired reads button state from the player's controllers through its input maps. Here
        /// the state comes only from SetButton: each held action name maps to the frame from which
        /// its press counts.
        /// </summary>
        private readonly Dictionary<string, int> m_heldSince = new Dictionary<string, int>();

        public void SetButton(string actionName, bool held)
        {
            if (!held)
            {
                m_heldSince.Remove(actionName);
            }
            else if (!m_heldSince.ContainsKey(actionName))
            {
                // The press is stamped for the next frame, so GetButtonDown fires one frame later
                // than Rewired's does for a real press. For example, SetButton(name, true) during
                // frame 10 stores 11: GetButton is true at once, and GetButtonDown is false in
                // frame 10, true in 11 and false again from 12. A second call while the button is
                // held keeps the first stamp.
                m_heldSince[actionName] = Time.frameCount + 1;
            }
        }

        public bool GetButton(string actionName)
        {
            return m_heldSince.ContainsKey(actionName);
        }

        public bool GetButtonDown(string actionName)
        {
            return m_heldSince.TryGetValue(actionName, out int frame) && frame == Time.frameCount;
        }
    }
}
