/*
 * Exercises the plugins' time magic, plagues and hidden skill-tree entries through the shared game
 * fixture, each test starting from a new scene. Start builds that scene with a 100-mana player and
 * an AI beside it. Learn and Plague register prefabs on the fly and create live instances, while
 * Infect, AddStatus and Has add and query status effects. Tests then advance simulated time with
 * PlayerLoop.Run or Step and assert on health, mana, cooldowns, positions and statuses, so every
 * expected number depends on the run lengths chosen. Tests that roll dice reseed Unity's Random
 * first so their outcomes repeat.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

/// <summary>
/// Joins the Game collection so the fixture has started the plugins and loaded the packs before any
/// test here runs; the other test class shares the same fixture.
/// </summary>
[Collection("Game")]
public class LorewalkerTests
{
    /// <summary>
    /// The pandemic test filters this array to list the plagues a character carries, so its
    /// expected sequence follows this order.
    /// </summary>
    private static readonly string[] Plagues = { "PlagueATime", "PlagueBWeak", "PlagueCBurnout", "PlagueDStability", "PlagueEStun" };

    /// <summary>A fresh scene with the local player (mana 100) and an AI beside it.</summary>
    private static Character Start(out Character _ai)
    {
        // The player starts at the origin, which is the position the Alter Time tests expect a
        // rewind to bring it back to.
        Character player = GameFixture.StartScene("Berg", Vector3.zero);
        // Both the base maximum and the current mana are set, so mana assertions start from a full
        // 100.
        player.Stats.m_baseMaxMana = 100f;
        player.Stats.CurrentMana = 100f;
        // The AI is spawned as a non-player character (false) two units along x, so every test has
        // a target beside the player.
        _ai = CharacterManager.Instance.SpawnCharacter("Bandit", false, new Vector3(2f, 0f, 0f));
        // One frame lets the new characters run their start-up before the test acts on them.
        PlayerLoop.Step(0.02f);
        return player;
    }

    /// <summary>
    /// Cooldown and mana cost are set on the prefab before the instance is generated, so the
    /// instance the character learns carries them.
    /// </summary>
    private static Skill Learn(Character _character, int _itemID, float _cooldown = 0f, float _manaCost = 0f)
    {
        Skill prefab = ResourcesPrefabManager.Instance.AddItemPrefab<Skill>(_itemID, "Skill " + _itemID);
        prefab.Cooldown = _cooldown;
        prefab.ManaCost = _manaCost;
        var skill = (Skill)ItemManager.Instance.GenerateItemNetwork(_itemID);
        _character.Inventory.SkillKnowledge.AddItem(skill);
        return skill;
    }

    /// <summary>A plague status as the game's data makes it: a time-plague damage tick every refresh.</summary>
    private static StatusEffect Plague(string _identifier, float _lifespan = 30f, float _refreshRate = 1f)
    {
        // With the default values, the status lives 30 s and refreshes once a second.
        StatusEffect prefab = ResourcesPrefabManager.Instance.AddStatusEffectPrefab<StatusEffect>(_identifier);
        prefab.StartLifespan = _lifespan;
        prefab.RefreshRate = _refreshRate;
        // Each refresh deals 5 Decay to AI targets through a PunctualDamage component tagged with
        // the plague's name. PlagueTickDealsHalfAPoint nonetheless expects only 0.5 health lost
        // per tick.
        var damage = prefab.gameObject.AddComponent<PunctualDamage>();
        damage.SourceID = _identifier;
        damage.DamagesAI = new[] { new DamageType(DamageType.Types.Decay, 5f) };
        return prefab;
    }

    /// <summary>The player puts the plague on the AI, then time runs (one tick by default).</summary>
    private static StatusEffect Infect(Character _player, Character _ai, string _plague, float _run = 1.01f)
    {
        // The player is passed as the source, so effects that depend on who applied the plague
        // treat it as the player's. The default run of 1.01 s is just past one 1 s refresh, which
        // gives a single tick.
        StatusEffect status = _ai.StatusEffectMngr.AddStatusEffect(Plague(_plague), _player);
        PlayerLoop.Run(_run);
        return status;
    }

    private static Weapon Sword()
    {
        // Registered as a right-hand item, so EquipItem in the Lexicon test puts it in the right
        // hand.
        ResourcesPrefabManager.Instance.AddItemPrefab<Weapon>(2000010, "Sword").EquipSlot = EquipmentSlot.EquipmentSlotIDs.RightHand;
        return (Weapon)ItemManager.Instance.GenerateItemNetwork(2000010);
    }

    private static void AddStatus(Character _character, string _identifier, int _times = 1)
    {
        // Adds the status _times times, so a stacking status reaches level _times, and 0 adds
        // nothing. Theories use this to switch a timeline level or pandemic on or off from their
        // data.
        for (int i = 0; i < _times; i++)
        {
            _character.StatusEffectMngr.AddStatusEffect(_identifier);
        }
    }

    private static bool Has(Character _character, string _identifier)
    {
        return _character.StatusEffectMngr.HasStatusEffect(_identifier);
    }

    /// <summary>
    /// The default id -2136 is the one the tests expect to be shown as hidden. With -2121, as in
    /// OtherSkillsAndOtherCharactersViews_AreLeftAlone, the name is expected to stay Lore.
    /// </summary>
    private static SkillTreeSlotDisplay Slot(Character _character, int _itemID = -2136)
    {
        ResourcesPrefabManager.Instance.AddItemPrefab<Skill>(_itemID, "Lore");
        return new SkillTreeSlotDisplay { LocalCharacter = _character, FocusedSkillSlot = new SkillSlot { Skill = (Skill)ItemManager.Instance.GenerateItemNetwork(_itemID) } };
    }

    private static string[] Refresh(SkillTreeSlotDisplay _slot)
    {
        // The refresh writes into the skill's localized description. It is split on spaces with
        // empty entries dropped, so repeated spaces do not count as words.
        new SkillUnlockRequirementDisplay().RefreshDisplay(_slot);
        return _slot.FocusedSkillSlot.Skill.m_localizedDescription.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void HiddenSkillShowsRiddleAndRefusesClick()
    {
        Character player = Start(out _);
        SkillTreeSlotDisplay slot = Slot(player);
        string[] words = Refresh(slot);
        // The allowed hint words are read by reflection from a static list on a type found by
        // name, so each riddle word can be checked against it.
        var hints = (List<string>)AccessTools.Field(AccessTools.TypeByName("FensaRa.LoreWalker.SkillTreeManager"), "LoreHints").GetValue(null);
        Assert.Equal("???", slot.FocusedSkillSlot.Skill.Name);
        // The riddle must hold between 2 and 7 words inclusive.
        Assert.InRange(words.Length, 2, 7);
        Assert.All(words, w => Assert.Contains(w, hints));

        var panel = new TrainerPanel { LocalCharacter = player };
        // Clicking the hidden slot must leave nothing selected and post the notification instead.
        panel.OnSkillSlotClicked(slot);
        Assert.Null(panel.m_selectedSlot);
        Assert.Equal("Nothing happens...", player.CharacterUI.InfoNotifications.Last());
    }

    [Fact]
    public void HiddenSkillHint_Spans2To7Words()
    {
        SkillTreeSlotDisplay slot = Slot(Start(out _));
        // With the seed fixed, 200 refreshes are expected to produce every length from 2 to 7
        // (Enumerable.Range(2, 6)) and no other length.
        Random.InitState(16);
        Assert.Equal(Enumerable.Range(2, 6), Enumerable.Range(0, 200).Select(i => Refresh(slot).Length).Distinct().OrderBy(n => n));
    }

    [Fact]
    public void OtherSkillsAndOtherCharactersViews_AreLeftAlone()
    {
        Character player = Start(out Character ai);
        // remote is the AI's view of the hidden id, and other is the player's view of a different
        // skill. Neither should be masked, and clicking other should select it as usual.
        SkillTreeSlotDisplay remote = Slot(ai), other = Slot(player, -2121);
        Refresh(remote);
        Refresh(other);
        var panel = new TrainerPanel { LocalCharacter = player };
        panel.OnSkillSlotClicked(other);
        Assert.Equal("Lore", remote.FocusedSkillSlot.Skill.Name);
        Assert.Equal("Lore", other.FocusedSkillSlot.Skill.Name);
        Assert.Same(other, panel.m_selectedSlot);
    }

    [Fact]
    public void AlterTimeRewindsWhenTrackerRunsOut()
    {
        Character player = Start(out _);
        // The cast skill has a 60 s cooldown. other has a 20 s cooldown that the rewind is
        // expected to clear.
        Skill alter = Learn(player, -2121, 60f);
        Skill other = Learn(player, -2122, 20f);
        foreach (string timed in new[] { "Bleeding", "Blessed" })
        {
            // Both statuses get a 20 s lifespan, so Bleeding's remaining time can be checked after
            // the rewind.
            ResourcesPrefabManager.Instance.AddStatusEffectPrefab<StatusEffect>(timed).StartLifespan = 20f;
        }
        // Bleeding is on before the cast and should survive the rewind. Blessed is added after the
        // cast and should be gone.
        AddStatus(player, "Bleeding");
        PlayerLoop.Step(0.02f);

        // After the cast, position, health, mana, burnt mana and stability are all changed and
        // other is put on cooldown; the rewind is expected to undo every one of these.
        alter.Use(player);
        player.transform.position = new Vector3(30f, 0f, 5f);
        player.Stats.ReceiveDamage(40f);
        player.Stats.m_burntMana = 10f;
        player.Stats.UseMana(null, 50f);
        player.Stability = 30f;
        other.Use(player);
        AddStatus(player, "Blessed");
        // At 4 s nothing has rewound yet. The next second runs the tracker out, and the values
        // from cast time come back.
        PlayerLoop.Run(4f);
        Assert.Equal(new Vector3(30f, 0f, 5f), player.transform.position);

        PlayerLoop.Run(1f);
        Assert.Equal(Vector3.zero, player.transform.position);
        Assert.Equal(new[] { 100f, 100f, 0f, 100f, 0f }, new[] { player.Stats.CurrentHealth, player.Stats.CurrentMana, player.Stats.BurntMana, player.Stability, other.m_remainingCooldownTime });
        // Bleeding returns with 18.5 to 20 s left, not the roughly 15 s it would have after the 5
        // s that passed.
        Assert.InRange(player.StatusEffectMngr.GetStatusEffectOfName("Bleeding").RemainingLifespan, 18.5f, 20f);
        Assert.False(Has(player, "Blessed") || Has(player, "AlterTimeTracker"));
        // The skill's own cooldown reads close to 60 s, so it counts from the rewind rather than
        // from the cast (which would leave about 55 s).
        Assert.InRange(alter.m_remainingCooldownTime, 59f, 60f);
    }

    [Fact]
    public void AlterTime_SecondUseRewindsEarly()
    {
        Character player = Start(out _);
        Skill alter = Learn(player, -2121, 60f);
        alter.Use(player);
        PlayerLoop.Run(1f);
        // One second after the first use the cooldown is already 0, so the skill can be used again
        // while the tracker is running. That second use rewinds within 0.2 s and removes the
        // tracker.
        Assert.Equal(0f, alter.m_remainingCooldownTime);
        player.transform.position = new Vector3(8f, 0f, 0f);

        alter.Use(player);
        PlayerLoop.Run(0.2f);
        Assert.Equal(Vector3.zero, player.transform.position);
        Assert.False(Has(player, "AlterTimeTracker"));
    }

    /// <summary>
    /// A y velocity of -20 counts as lethal and -15 does not. A lethal fall deals no fall damage
    /// (health stays 100) and rewinds to the origin within 0.7 s. The non-lethal fall takes 50
    /// health and leaves the player where it fell.
    /// </summary>
    [Theory]
    [InlineData(-20f, true)]
    [InlineData(-15f, false)]
    public void AlterTime_LethalFallSkipsFallDamageAndRewinds(float _yVelocity, bool _lethal)
    {
        Character player = Start(out _);
        Learn(player, -2121, 60f).Use(player);
        player.transform.position = new Vector3(0f, -30f, 0f);
        player.m_lastSlopeCastYVel = _yVelocity;

        player.TryFallingDamage();
        Assert.Equal(_lethal ? 100f : 50f, player.Stats.CurrentHealth);
        PlayerLoop.Run(0.7f);
        Assert.Equal(_lethal, player.transform.position == Vector3.zero);
    }

    [Fact]
    public void FastForward_TicksManaAndCooldownsUntilMovement()
    {
        Character player = Start(out _);
        Skill forward = Learn(player, -2123, 30f);
        forward.CastType = Character.SpellCastType.Fastforward;
        Skill other = Learn(player, -2126, 60f);
        // other starts on a full 60 s cooldown, so the extra reduction from fast-forward can be
        // measured against plain elapsed time.
        other.m_remainingCooldownTime = 60f;
        float start = Time.time;

        forward.Use(player);
        // 1.6 s into the effect, the status is on and 20 mana has been spent.
        PlayerLoop.Run(1.6f);
        Assert.True(Has(player, "ForwardEffect"));
        Assert.Equal(80f, player.Stats.CurrentMana);

        // Movement input is what ends the effect here.
        player.CharacterControl.m_moveInput = new Vector2(1f, 0f);
        PlayerLoop.Run(1.5f);
        float elapsed = Time.time - start;
        Assert.False(Has(player, "ForwardEffect"));
        Assert.Equal(75f, player.Stats.CurrentMana);
        // other is expected to have lost 25 s beyond the elapsed time, while forward's own
        // cooldown has only run for the elapsed time. elapsed includes the 3.1 s of runs.
        Assert.Equal(60f - 25f - elapsed, other.m_remainingCooldownTime, 0.05f);
        Assert.Equal(30f - elapsed, forward.m_remainingCooldownTime, 0.05f);
        Assert.StartsWith("Cast: ", player.CharacterUI.InfoNotifications.Last());
    }

    /// <summary>
    /// In row one, with 12 mana the effect drains mana to 2 and ends. In row two, ManaBorrowEffect
    /// leaves mana at 12 and takes stamina from 50 down to 10 instead. In row three, with full
    /// resources, CancelActions after 1.6 s ends the effect with 75 mana and stamina untouched.
    /// </summary>
    [Theory]
    [InlineData(false, false, 2f, 50f)]
    [InlineData(true, false, 12f, 10f)]
    [InlineData(false, true, 75f, 100f)]
    public void FastForward_EndsWithoutResourceOrOnCastChange(bool _borrow, bool _cancel, float _mana, float _stamina)
    {
        Character player = Start(out _);
        Skill forward = Learn(player, -2123, 30f);
        forward.CastType = Character.SpellCastType.Fastforward;
        player.Stats.CurrentMana = _cancel ? 100f : 12f;
        player.Stats.CurrentStamina = _cancel ? 100f : 50f;
        if (_borrow)
        {
            AddStatus(player, "ManaBorrowEffect");
        }

        forward.Use(player);
        // The low-resource rows run 3 s, so the resource runs out before CancelActions. The cancel
        // row stops at 1.6 s, so the cancel is what ends the effect.
        PlayerLoop.Run(_cancel ? 1.6f : 3f);
        player.CancelActions();
        PlayerLoop.Run(1.5f);
        Assert.Equal(new[] { _mana, _stamina }, new[] { player.Stats.CurrentMana, player.Stats.CurrentStamina });
        Assert.StartsWith("Cast: ", player.CharacterUI.InfoNotifications.Last());
    }

    /// <summary>
    /// When the player applies the effect, the AI's animator runs at 0.3. When the AI applies it to
    /// itself, or the player holds PandemicEffect, speed stays 1.
    /// </summary>
    [Theory]
    [InlineData(true, false, 0.3f)]
    [InlineData(false, false, 1f)]
    [InlineData(true, true, 1f)]
    public void SlowTime_SlowsAnAIThePlayerAffects(bool _byPlayer, bool _pandemic, float _speed)
    {
        Character player = Start(out Character ai);
        AddStatus(player, "PandemicEffect", _pandemic ? 1 : 0);
        ai.StatusEffectMngr.AddStatusEffect(ResourcesPrefabManager.Instance.GetStatusEffectPrefab("SlowTimeEffect"), _byPlayer ? player : ai);
        // At 3.9 s the slow still holds; 0.2 s later speed is back to 1 in every row.
        PlayerLoop.Run(3.9f);
        Assert.Equal(_speed, ai.Animator.speed, 3);
        PlayerLoop.Run(0.2f);
        Assert.Equal(1f, ai.Animator.speed);
    }

    [Fact]
    public void AvoidedHit_InSurvivalTimeline_KnocksTheDealer()
    {
        Character player = Start(out Character ai);
        AddStatus(player, "timeline3survive");
        Weapon sword = Sword();
        // Seeded so the 40 hits give a repeatable mix. Some must be dodged and some not, and each
        // dodge (health unchanged) must come with a knockdown on the AI that struck.
        Random.InitState(17);
        int avoided = 0;
        for (int i = 0; i < 40; i++)
        {
            float health = player.Stats.CurrentHealth;
            // The hurt type is reset before each hit, so a knockdown from an earlier pass cannot
            // be counted again.
            ai.m_hurtType = Character.HurtType.NONE;
            ai.HasHit(sword, 1f, Vector3.zero, Vector3.zero, 0f, false, player, 0f);
            bool dodged = player.Stats.CurrentHealth == health;
            Assert.Equal(dodged, ai.m_hurtType == Character.HurtType.Knockdown);
            avoided += dodged ? 1 : 0;
        }
        Assert.InRange(avoided, 1, 39);
    }

    [Fact]
    public void ManaSpent_InHasteTimeline_AddsThenExtendsHaste()
    {
        Character player = Start(out _);
        Skill spell = Learn(player, -2126, 0f, 5f);
        // Spending mana without the haste timeline gives no buff.
        spell.Use(player);
        Assert.False(Has(player, "timeHasteBuff"));

        AddStatus(player, "timeline1haste");
        // With timeline1haste, the first spend adds the buff. A second spend 3 s later is expected
        // to leave 9 s remaining.
        spell.Use(player);
        PlayerLoop.Run(3f);
        spell.Use(player);
        Assert.Equal(9f, player.StatusEffectMngr.GetStatusEffectOfName("timeHasteBuff").RemainingLifespan, 0.05f);
    }

    [Fact]
    public void Lexicon_EasesLorewalkerRequirements()
    {
        Character player = Start(out _);
        Skill stasis = Learn(player, -2126, 10f, 20f);
        Skill cutter = Learn(player, -2129, 10f, 20f);
        // Both skills require item 5100060, and cutter also needs a one-handed sword.
        stasis.RequiredItemIDs.Add(5100060);
        cutter.RequiredItemIDs.Add(5100060);
        cutter.RequiredWeaponTypes.Add(Weapon.WeaponType.Sword_1H);
        Assert.False(stasis.HasAllRequirements(true));

        Learn(player, 8205170);
        // One frame lets the newly learned skill take effect before requirements are checked
        // again.
        PlayerLoop.Step(0.02f);
        // Once 8205170 is learned, stasis passes without the item, but cutter still needs its
        // sword.
        Assert.True(stasis.HasAllRequirements(true) && stasis.m_quickSlotHasBaseReq);
        Assert.False(cutter.HasAllRequirements(true));
        player.Inventory.EquipItem(Sword(), false);
        Assert.True(cutter.HasAllRequirements(true));
        // Cooldown still blocks the skill: 5 s left fails.
        stasis.m_remainingCooldownTime = 5f;
        Assert.False(stasis.HasAllRequirements(true));
        // Mana cost still counts: 10 mana is below cutter's cost of 20.
        player.Stats.CurrentMana = 10f;
        Assert.False(cutter.HasAllRequirements(true));
    }

    [Fact]
    public void AI_SkipsReviveInteraction()
    {
        Character player = Start(out Character ai);
        player.Stats.CurrentHealth = 0f;
        ai.Stats.CurrentHealth = 0f;
        // Both characters are at zero health for one frame; only the local player should get the
        // revive interaction.
        PlayerLoop.Step(0.02f);
        Assert.True(player.m_reviveInteractionEnabled);
        Assert.False(ai.m_reviveInteractionEnabled);
    }

    [Fact]
    public void PlagueTickDealsHalfAPoint()
    {
        Character player = Start(out Character ai);
        Infect(player, ai, "PlagueDStability");
        Assert.Equal(99.5f, ai.Stats.CurrentHealth);
    }

    /// <summary>
    /// PlagueATime ticks for 0.5 with no timeline, 1 at level 1 and 0.5 again at level 2.
    /// PlagueCBurnout ticks for 0.5, or 1.5 when the target carries three BurnoutTracker stacks,
    /// and 3 when timeline level 1 is added to those stacks.
    /// </summary>
    [Theory]
    [InlineData("PlagueATime", 0, 0, 0.5f)]
    [InlineData("PlagueATime", 1, 0, 1f)]
    [InlineData("PlagueATime", 2, 0, 0.5f)]
    [InlineData("PlagueCBurnout", 0, 0, 0.5f)]
    [InlineData("PlagueCBurnout", 0, 3, 1.5f)]
    [InlineData("PlagueCBurnout", 1, 3, 3f)]
    public void PlagueTickDamage_FollowsTimelineAndBurnout(string _plague, int _timeline, int _tracker, float _damage)
    {
        Character player = Start(out Character ai);
        AddStatus(player, "ActiveTimeline", _timeline);
        AddStatus(ai, "BurnoutTracker", _tracker);
        Infect(player, ai, _plague);
        Assert.Equal(100f - _damage, ai.Stats.CurrentHealth);
    }

    [Theory]
    [InlineData(0, 0.5f, 1, 85f)]
    [InlineData(1, 1f, 2, 77.5f)]
    public void PlagueEffects_GrowInThePlagueTimeline(int _timeline, float _cooldownCut, int _weakness, float _stability)
    {
        Character player = Start(out Character ai);
        // Two more AIs each carry one other plague from the player, so a single tick can be
        // checked for all three plague effects at once.
        Character ai2 = CharacterManager.Instance.SpawnCharacter("B", false, Vector3.one), ai3 = CharacterManager.Instance.SpawnCharacter("C", false, Vector3.one);
        AddStatus(player, "ActiveTimeline", _timeline);
        Skill skill = Learn(player, -2121, 30f);
        skill.m_remainingCooldownTime = 30f;
        ai2.StatusEffectMngr.AddStatusEffect(Plague("PlagueBWeak"), player);
        ai3.StatusEffectMngr.AddStatusEffect(Plague("PlagueDStability"), player);
        Infect(player, ai, "PlagueATime");

        // The cooldown is expected to drop by about 1.02 s of elapsed time plus a cut from
        // PlagueATime: 0.5 s at level 0, 1 s at level 1.
        Assert.Equal(30f - 1.02f - _cooldownCut, skill.m_remainingCooldownTime, 0.01f);
        Assert.Equal(_weakness, ai2.StatusEffectMngr.GetStatusLevel("WeaknessEffect"));
        // Stability falls by 15 at level 0 and by 22.5 (1.5 times as much) at level 1.
        Assert.Equal(_stability, ai3.Stability);
    }

    [Fact]
    public void WeaknessPlague_TakesItsStacksWhenItEnds()
    {
        Character player = Start(out Character ai);
        // A 3 s plague ticks at 1 and 2 s, giving two weakness stacks by 2.5 s. By 3.1 s the
        // plague has expired and its weakness has gone with it.
        ai.StatusEffectMngr.AddStatusEffect(Plague("PlagueBWeak", 3f), player);
        PlayerLoop.Run(2.5f);
        Assert.Equal(2, ai.StatusEffectMngr.GetStatusLevel("WeaknessEffect"));
        PlayerLoop.Run(0.6f);
        Assert.False(Has(ai, "WeaknessEffect") || Has(ai, "PlagueBWeak"));
    }

    /// <summary>
    /// The knock target is 3 normally, and 6 at timeline level 1 or when the AI is blocking.
    /// </summary>
    [Theory]
    [InlineData(0, false, 3)]
    [InlineData(1, false, 6)]
    [InlineData(0, true, 6)]
    public void StunPlague_KnocksOnALowD20(int _timeline, bool _blocking, int _target)
    {
        Character player = Start(out Character ai);
        AddStatus(player, "ActiveTimeline", _timeline);
        ai.Blocking = _blocking;
        // Refreshing every 0.1 s means each 0.1 s run below makes one roll.
        ai.StatusEffectMngr.AddStatusEffect(Plague("PlagueEStun", 30f, 0.1f), player);
        Random.InitState(18);
        int knocks = 0;
        for (int i = 0; i < 40; i++)
        {
            int seen = GameFixture.Logs.Count;
            ai.m_hurtType = Character.HurtType.NONE;
            PlayerLoop.Run(0.1f);
            // Each step must log exactly one "StunChance: roll/target" line; Single fails on none
            // or two. Substring(12) drops the 12-character prefix.
            string[] roll = GameFixture.Logs.Skip(seen).Single(l => l.StartsWith("StunChance: ")).Substring(12).Split('/');
            Assert.Equal(_target.ToString(), roll[1]);
            // A roll at or below the target must leave the AI in knockback.
            Assert.Equal(int.Parse(roll[0]) <= _target, ai.IsInKnockback);
            knocks += ai.IsInKnockback ? 1 : 0;
        }
        Assert.InRange(knocks, 1, 39);

        int before = GameFixture.Logs.Count;
        // While the AI is knocked down, no roll is logged at all.
        ai.m_hurtType = Character.HurtType.Knockdown;
        PlayerLoop.Run(0.5f);
        Assert.DoesNotContain(GameFixture.Logs.Skip(before), l => l.StartsWith("StunChance: "));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void NewPlague_ClearsTheOthersUnlessPandemic(bool _pandemic)
    {
        Character player = Start(out Character ai);
        // The earlier plagues have no source character.
        ai.StatusEffectMngr.AddStatusEffect(Plague("PlagueATime"), null);
        ai.StatusEffectMngr.AddStatusEffect(Plague("PlagueBWeak"), null);
        AddStatus(ai, "WeaknessEffect");
        AddStatus(player, "PandemicEffect", _pandemic ? 1 : 0);
        // The 0.5 s run ends before the first 1 s tick, so the checks see only what applying the
        // new plague did.
        Infect(player, ai, "PlagueDStability", 0.5f);
        Assert.True(Has(ai, "PlagueDStability"));
        Assert.Equal(new[] { _pandemic, _pandemic, _pandemic }, new[] { Has(ai, "PlagueATime"), Has(ai, "PlagueBWeak"), Has(ai, "WeaknessEffect") });
    }

    [Fact]
    public void Pandemic_SpreadsLearnedPlaguesToEnemiesInRange()
    {
        Character player = Start(out Character near);
        Character far = CharacterManager.Instance.SpawnCharacter("Far", false, new Vector3(9f, 0f, 0f));
        // The near AI is expected to get exactly PlagueATime and PlagueEStun, with the player as
        // their source.
        Learn(player, -2129);
        Learn(player, -2133);
        // A 1 s pandemic with a 10-unit area component. The far character, 9 units away, must
        // still get no plague.
        StatusEffect pandemic = ResourcesPrefabManager.Instance.AddStatusEffectPrefab<StatusEffect>("PandemicEffect");
        pandemic.StartLifespan = 1f;
        pandemic.gameObject.AddComponent<PunctualDamageAoE>().Radius = 10f;

        player.StatusEffectMngr.AddStatusEffect(pandemic, player);
        PlayerLoop.Run(1f);
        Assert.Equal(new[] { "PlagueATime", "PlagueEStun" }, Plagues.Where(p => Has(near, p)));
        Assert.Same(player, near.StatusEffectMngr.GetStatusEffectOfName("PlagueEStun").SourceCharacter);
        Assert.DoesNotContain(Plagues, p => Has(far, p));
    }

    /// <summary>
    /// A 10-damage sword hit is expected to set the burnout's remaining time (about 28 s after the
    /// 2 s run) to between 6 and 7 s and add one BurnoutTracker. A 0.5 hit leaves it near 28 s and
    /// adds none.
    /// </summary>
    [Theory]
    [InlineData(10f, 1)]
    [InlineData(0.5f, 0)]
    public void WeaponHit_RefreshesBurnout(float _damage, int _tracker)
    {
        Character player = Start(out Character ai);
        StatusEffect burnout = Infect(player, ai, "PlagueCBurnout", 2f);

        player.HasHit(Sword(), _damage, Vector3.zero, Vector3.zero, 0f, false, ai, 0f);
        Assert.InRange(burnout.RemainingLifespan, _tracker == 1 ? 6f : 27.9f, _tracker == 1 ? 7f : 28.1f);
        Assert.Equal(_tracker, ai.StatusEffectMngr.GetStatusLevel("BurnoutTracker"));
    }
}
