/*
 * Checks Soul Mage and Spellslinger rules against the game's own classes: each test starts a scene
 * through GameFixture and gives the local player the skills, items, statuses and mana it needs. It
 * then uses a skill, deals a hit with HasHit or ReceiveHit, presses a button or steps frames, and
 * asserts on mana, health, stamina, status levels, inventory counts or positions. Timed effects
 * only happen while PlayerLoop.Run or Step advances simulated frames, so run lengths are chosen to
 * outlast the waits involved. Rows that depend on chance seed Random first so they repeat. The
 * Game collection keeps xUnit from running this class in parallel with others in that collection,
 * which matters because the managers' Instance singletons and the frame loop are static state.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Types = DamageType.Types;

/// <summary>
/// Soul Mage and Spellslinger: skills learned, items used and hits dealt as the game does.
/// </summary>
[Collection("Game")]
public class AscendedTests
{
    /// <summary>
    /// Skill and item IDs used across the tests; a 0 where a skill is expected means none, because
    /// Player skips it.
    /// </summary>
    private const int Transfusion = -2100, Soulbind = -2101, Equilibrium = -2102, SoulShatter = -2103, Collector = -2104, DrainSoul = -2105, SoulShape = -2106,
        SoulTap = -2107, Gem = -2108, Blink = -2110, LuckyStrike = -2112, HotStreak = -2113, QuickDraw = -2114, Clarity = -2115,
        Leyline = -2117, BoltDraw = -2119, RevealSoul = 8200010, Spark = 8200040, Shot = 8200600, Bullet = 4400080,
        FeatherDodge = 8205130, Acrobatics = 8205450;

    /// <summary>
    /// A fresh scene with a local player who has learned the skills (ID 0: none) and holds the mana.
    /// </summary>
    private static Character Player(float _mana, params int[] _skills)
    {
        Character player = GameFixture.StartScene("Monsoon", Vector3.zero);
        // A fixed base maximum of 200 makes the asserted maxima predictable; with Soulbind learned
        // it already reads 250.
        player.Stats.m_baseMaxMana = 200f;
        foreach (int id in _skills.Where(id => id != 0))
        {
            Learn(player, id, 0f);
        }
        // Mana is set only after learning, so the value applies with any maximum the learned
        // skills have already changed.
        player.Stats.SetMana(_mana);
        return player;
    }

    private static Skill Learn(Character _character, int _itemID, float _manaCost)
    {
        // The prefab is registered with its cost first because GenerateItemNetwork builds the item
        // from the ID; the learned instance is returned so a test can set Cooldown or StaminaCost
        // on it.
        ResourcesPrefabManager.Instance.AddItemPrefab<Skill>(_itemID, "Skill " + _itemID).ManaCost = _manaCost;
        var skill = (Skill)ItemManager.Instance.GenerateItemNetwork(_itemID);
        _character.Inventory.SkillKnowledge.AddItem(skill);
        return skill;
    }

    private static Item Use(Character _character, int _itemID)
    {
        // Looks the skill up among those learned, so Learn must already have run for this ID.
        Item item = _character.Inventory.SkillKnowledge.GetItemFromItemID(_itemID);
        item.Use(_character);
        return item;
    }

    private static bool Has(Character _character, string _status)
    {
        return _character.StatusEffectMngr.HasStatusEffect(_status);
    }

    private static Character Enemy()
    {
        // The enemy stands four units along +z, straight ahead of the player at the origin.
        return CharacterManager.Instance.SpawnCharacter("Bandit", false, Vector3.forward * 4f);
    }

    /// <summary>
    /// A Spellslinger (Quick Draw and the shot learned) with a sword, a pistol in the left hand and one
    /// bullet, and an enemy in front locked as target.
    /// </summary>
    private static Character Slinger(float _mana, out Character _enemy, params int[] _skills)
    {
        // Quick Draw is always appended; a 0 among the extra skills adds nothing, so theories can
        // pass 0 for no passive.
        Character player = Player(_mana, _skills.Append(QuickDraw).ToArray());
        // The equip slots put the sword in the right hand and the pistol in the left, where
        // LeftHandWeapon and PistolHit find it.
        ResourcesPrefabManager.Instance.AddItemPrefab<Weapon>(2000010, "Sword").EquipSlot = EquipmentSlot.EquipmentSlotIDs.RightHand;
        ResourcesPrefabManager.Instance.AddItemPrefab<ProjectileWeapon>(5110100, "Pistol").EquipSlot = EquipmentSlot.EquipmentSlotIDs.LeftHand;
        player.Inventory.ReceiveItemReward(2000010, 1, true);
        player.Inventory.ReceiveItemReward(5110100, 1, true);
        player.Inventory.ReceiveItemReward(Bullet, 1, false);
        // The shot costs no mana of its own and has a 1 s cooldown, so the 14 mana a shot takes,
        // 100 down to 86, comes from the Quick Draw rules rather than from ManaCost.
        Learn(player, Shot, 0f).Cooldown = 1f;
        _enemy = Enemy();
        player.TargetingSystem.LockedCharacter = _enemy;
        return player;
    }

    /// <summary>
    /// The pistol's projectile hits the target with the damages.
    /// </summary>
    private static DamageList PistolHit(Character _dealer, Character _target, params DamageType[] _damages)
    {
        var damage = new DamageList(_damages);
        // The left hand weapon is passed as the hitting weapon so the hit counts as the pistol's;
        // the same DamageList is returned so a test can see how the hit changed its entries.
        _target.ReceiveHit(_dealer.LeftHandWeapon, damage, Vector3.forward, _target.transform.position, 0f, 0f, _dealer, 0f, false);
        return damage;
    }

    [Fact]
    public void SoulbindTradesHealthAndStaminaForManaPoints()
    {
        Character player = Player(0f, Soulbind);
        Assert.Equal(250f, player.Stats.MaxMana);

        // Ten seconds at the default 0.02 s step is about 500 frames, enough for the trade to
        // finish: maximum mana goes from 250 to 340 while the health and stamina maxima end at 30.
        PlayerLoop.Run(10f);

        Assert.Equal(340f, player.Stats.MaxMana);
        Assert.Equal(30f, player.Stats.MaxHealth);
        Assert.Equal(30f, player.Stats.MaxStamina);
    }

    [Fact]
    public void SoulbindTradeLeavesOutMaximaRaisedByStatusesOnAtItsStart()
    {
        Character player = Player(0f);
        // A status prefab that raises MaxStamina by 50 is already active when Soulbind is learned.
        StatusEffect vigor = ResourcesPrefabManager.Instance.AddStatusEffectPrefab<StatusEffect>("AscendedVigor");
        AffectStat stamina = vigor.gameObject.AddComponent<AffectStat>();
        stamina.AffectedStat = new TagSourceSelector(new Tag("MaxStamina"));
        stamina.Value = 50f;
        player.StatusEffectMngr.AddStatusEffect("AscendedVigor");

        Learn(player, Soulbind, 0f);
        PlayerLoop.Run(12f);

        Assert.Equal(30f, player.Stats.MaxHealth);
        // The traded maximum of 30 plus the status's 50 gives 80, so the trade left the status
        // bonus out.
        Assert.Equal(80f, player.Stats.MaxStamina);
    }

    [Theory]
    [InlineData(Soulbind, 40f, 0f, 20f)]
    [InlineData(0, 40f, 5f, 30f)]
    [InlineData(SoulTap, 40f, 5f, 31f)]
    [InlineData(Soulbind, 3f, 7f, 0f)]
    [InlineData(Soulbind, 15f, 0f, 0f)]
    public void TransfusionPaysHitsWithMana(int _passive, float _mana, float _healthLost, float _manaLeft)
    {
        // Each row is passive, starting mana, health lost and mana left after one 10 point hit:
        // with no passive and 40 mana it costs 5 health and 10 mana, with Soulbind and 40 mana 20
        // mana and no health, and with Soulbind and only 3 mana 7 health and all the mana.
        Character player = Player(_mana, Transfusion, _passive);
        player.Stats.SetHealth(60f);
        // Health is read back after SetHealth so the loss is measured from the value actually set.
        float health = player.Stats.CurrentHealth;

        // The enemy deals 10 damage with no weapon, aimed back toward the player, who is the
        // target.
        Enemy().HasHit(null, 10f, Vector3.back, player.transform.position, 0f, false, player, 0f);

        Assert.Equal(_healthLost, health - player.Stats.CurrentHealth, 3);
        Assert.Equal(_manaLeft, player.Stats.CurrentMana, 3);
    }

    [Theory]
    [InlineData(9, Collector, true, 1, 100f)]
    [InlineData(13, Collector, true, 2, 100f)]
    [InlineData(8, Collector, true, 3, 100f)]
    [InlineData(1, Collector, false, 0, 50f)]
    [InlineData(2, SoulTap, true, 2, 75f)]
    public void SoulShatterWithCollectorGivesGemsAndRefunds(int _seed, int _passive, bool _captured, int _gems, float _mana)
    {
        // Mana starts at 100 and the shatter costs 50; after seven seconds a captured soul brings
        // mana back to 100 with Collector and to 75 with Soul Tap, while an uncaptured one leaves
        // 50 and no gems.
        Character player = Player(100f, Collector, _passive);
        Learn(player, SoulShatter, 50f);
        if (_captured)
        {
            player.StatusEffectMngr.AddStatusEffect("SoulCaptor");
        }
        // Seeding Random before the use makes each row's gem count repeat.
        Random.InitState(_seed);

        Use(player, SoulShatter);
        // The cost is taken at once; any refund arrives only while frames run.
        Assert.Equal(50f, player.Stats.CurrentMana, 3);
        PlayerLoop.Run(7f);

        Assert.Equal(_gems, player.Inventory.ItemCount(Gem));
        Assert.False(Has(player, "SoulCaptor"));
        Assert.Equal(_mana, player.Stats.CurrentMana, 3);
    }

    [Theory]
    [InlineData(10, 0)]
    [InlineData(11, 1)]
    [InlineData(21, 2)]
    public void UnstableSoulFollowsTheGemCount(int _gems, int _level)
    {
        Character player = Player(0f);

        player.Inventory.ReceiveItemReward(Gem, _gems, false);
        // The level is read after 0.6 s of frames, not right after the gems arrive; in these rows
        // ten gems give level 0, eleven level 1 and twenty-one level 2.
        PlayerLoop.Run(0.6f);

        Assert.Equal(_level, player.StatusEffectMngr.GetStatusLevel("UnstableSoulLv"));
    }

    [Theory]
    [InlineData(RevealSoul, "SoulMending")]
    [InlineData(Spark, "SoulForcer")]
    public void SoulstonedTurnsIntoTheNextSpellsBlessing(int _spell, string _status)
    {
        Character player = Player(0f, _spell);
        player.Inventory.ReceiveItemReward(Gem, 1, false);

        // Using the gem applies Soulstoned; the next spell in the row consumes it and leaves the
        // matching blessing in its place.
        player.Inventory.GetOwnedItems(Gem)[0].Use(player);
        Assert.True(Has(player, "Soulstoned"));
        Use(player, _spell);

        Assert.False(Has(player, "Soulstoned"));
        Assert.True(Has(player, _status));
    }

    [Theory]
    [InlineData(Collector, false, 100f)]
    [InlineData(SoulTap, false, 140f)]
    [InlineData(Collector, true, 80f)]
    [InlineData(SoulTap, true, 80f)]
    public void RevealSoulRefundsOutOfCombat(int _passive, bool _inCombat, float _mana)
    {
        // From 100 mana Reveal Soul costs 20; out of combat Collector refunds all of it and Soul
        // Tap ends at 140, while in combat both stay at 80.
        Character player = Player(100f, _passive);
        Learn(player, RevealSoul, 20f);
        player.InCombat = _inCombat;

        Use(player, RevealSoul);
        PlayerLoop.Run(2f);

        Assert.Equal(_mana, player.Stats.CurrentMana, 3);
    }

    [Theory]
    [InlineData(10f, 10f)]
    [InlineData(50f, 20f)]
    public void DrainSoulTurnsDamageToDrainedEnemiesIntoCappedMana(float _damage, float _mana)
    {
        Character player = Player(0f, DrainSoul);
        Character enemy = Enemy();
        enemy.StatusEffectMngr.AddStatusEffect("DrainEnemyAura");

        // Mana starts at 0, so the mana gained follows the damage up to a cap: 10 damage gives 10,
        // 50 gives only 20.
        player.HasHit(null, _damage, Vector3.forward, enemy.transform.position, 0f, false, enemy, 0f);

        Assert.Equal(_mana, player.Stats.CurrentMana, 3);
    }

    [Theory]
    [InlineData(true, 78f)]
    [InlineData(false, 80f)]
    public void SoulShapeAddsManaShareToHitsOnEnemies(bool _aura, float _enemyHealth)
    {
        Character player = Player(50f, SoulShape);
        Character enemy = Enemy();
        if (_aura)
        {
            player.StatusEffectMngr.AddStatusEffect("SoulshapeAura");
        }

        // With the aura and 50 mana the 20 damage hit becomes 20 × (1 + 50 × 0.2 / 100) = 22,
        // leaving the enemy at 78; without the aura it ends at 80.
        player.HasHit(null, 20f, Vector3.forward, enemy.transform.position, 0f, false, enemy, 0f);

        Assert.Equal(_enemyHealth, enemy.Stats.CurrentHealth, 3);
    }

    [Fact]
    public void SoulShapeNeverAddsToHitsTakenWhateverTheMana()
    {
        Character player = Player(0f, SoulShape);
        player.Stats.SetMana(player.Stats.MaxMana);
        player.StatusEffectMngr.AddStatusEffect("SoulshapeAura");
        float health = player.Stats.CurrentHealth;

        Enemy().HasHit(null, 10f, Vector3.back, player.transform.position, 0f, false, player, 0f);

        // Even at full mana with the aura, the damage taken stays within the hit's 10.
        Assert.InRange(health - player.Stats.CurrentHealth, 0f, 10f);
    }

    [Theory]
    [InlineData(0, 4f)]
    [InlineData(SoulTap, 8f)]
    public void SoulstormRestoresManaEachActivation(int _passive, float _mana)
    {
        Character player = Player(0f, _passive);
        StatusEffect aura = ResourcesPrefabManager.Instance.AddStatusEffectPrefab<StatusEffect>("SoulstormAura");
        PunctualDamageAoE storm = aura.gameObject.AddComponent<PunctualDamageAoE>();
        // The aura gets a punctual AoE with this source ID and 2 ethereal damage to AI; a single
        // 0.02 s frame is enough for an activation that restores 4 mana, or 8 with Soul Tap.
        storm.SourceID = "com.jalrivan.soulstormaura";
        storm.DamagesAI = new[] { new DamageType(Types.Ethereal, 2f) };

        player.StatusEffectMngr.AddStatusEffect(aura, player);
        PlayerLoop.Step(0.02f);

        Assert.Equal(_mana, player.Stats.CurrentMana, 3);
    }

    [Theory]
    [InlineData(true, 50f, 50f)]
    [InlineData(false, 100f, 50f)]
    [InlineData(false, 20f, 0f)]
    public void ShatterRecoverRefundsTheShatterOnItsHit(bool _onEnemy, float _damage, float _mana)
    {
        Character player = Player(0f);
        Character enemy = Enemy();
        (_onEnemy ? enemy : player).StatusEffectMngr.AddStatusEffect("ShatterRecover");

        // With ShatterRecover on the enemy a 50 damage hit gives back 50 mana; on the player a 100
        // damage hit gives 50 and a 20 damage hit nothing. The 5.1 s of frames lets the refund
        // run, and ShatterRegen is present in just the rows that gained mana.
        player.HasHit(null, _damage, Vector3.forward, enemy.transform.position, 0f, false, enemy, 0f);
        PlayerLoop.Run(5.1f);

        Assert.Equal(_mana, player.Stats.CurrentMana, 3);
        Assert.Equal(_mana > 0f, Has(player, "ShatterRegen"));
    }

    [Theory]
    [InlineData(true, false, 50f, 40f, 100f)]
    [InlineData(true, true, 50f, 30f, 100f)]
    [InlineData(true, false, 5f, 5f, 85f)]
    [InlineData(false, false, 50f, 50f, 90f)]
    public void EquilibriumChargesStaminaCostsInCombatToMana(bool _inCombat, bool _blocking, float _mana, float _manaLeft, float _staminaLeft)
    {
        Character player = Player(_mana, Equilibrium);
        // A plain action costing 10 stamina: in combat Equilibrium charges it to mana, 10 or 20
        // while blocking; with only 5 mana, mana is untouched and stamina drops by 15; out of
        // combat stamina pays the 10.
        Skill action = Learn(player, 8100072, 0f);
        action.StaminaCost = 10f;
        player.InCombat = _inCombat;
        player.Blocking = _blocking;

        action.Use(player);

        Assert.Equal(_manaLeft, player.Stats.CurrentMana, 3);
        Assert.Equal(_staminaLeft, player.Stats.CurrentStamina, 3);
    }

    [Fact]
    public void QuickDrawShotCostsManaSpendsTheBulletAndReloads()
    {
        Character player = Slinger(100f, out _);

        Item shot = Use(player, Shot);

        Assert.Equal(86f, player.Stats.CurrentMana, 3);
        Assert.Equal(1, player.Inventory.ItemCount(Bullet));
        Assert.True(Has(player, "GunNerfer"));
        Assert.True(Has(player, "Reloader"));
        // The 1 s cooldown set in Slinger is still whole, since no frame has run since the use.
        Assert.Equal(1f, ((Skill)shot).m_remainingCooldownTime);
    }

    [Fact]
    public void SplitScreenPartnersShotHitAndGemsActOnThePartner()
    {
        Character host = Slinger(100f, out Character enemy);
        // A second local character stands beside the host; only it fires, so the host must keep
        // its 100 mana and get no Hot Streak.
        Character partner = CharacterManager.Instance.SpawnCharacter("Partner", true, Vector3.zero);
        partner.Stats.m_baseMaxMana = 200f;
        partner.Stats.SetMana(100f);
        foreach (int id in new[] { QuickDraw, Shot, LuckyStrike, HotStreak, SoulShape })
        {
            Learn(partner, id, 0f);
        }
        partner.StatusEffectMngr.AddStatusEffect("SoulshapeAura");
        // An Ethereal attack of 2 doubles the hit once it has turned Ethereal.
        partner.Stats.m_totalDamageAttack[(int)Types.Ethereal] = 2f;
        partner.Inventory.ReceiveItemReward(5110100, 1, true);
        partner.Inventory.ReceiveItemReward(Bullet, 1, false);
        partner.TargetingSystem.LockedCharacter = enemy;

        Use(partner, Shot);
        PistolHit(partner, enemy, new DamageType(Types.Physical, 10f));
        partner.Inventory.ReceiveItemReward(Gem, 11, false);
        PlayerLoop.Run(0.6f);

        Assert.Equal(86f, partner.Stats.CurrentMana, 3);
        Assert.Equal(100f, host.Stats.CurrentMana, 3);
        Assert.Equal(1, partner.StatusEffectMngr.GetStatusLevel("HotStreak"));
        Assert.False(Has(host, "HotStreak"));
        // The 10 physical damage turns Ethereal, as in the all-physical row of
        // PistolHitsBecomeOneDamageTypeNerfedWithoutCrit, doubles to 20, and Soul Shape at 86 mana
        // multiplies it by 1 + 86 × 0.2 / 100 = 1.172, so the enemy loses about 23.44 of 100; Hot
        // Streak at level 1 shows the shot crit, so no nerf applies.
        Assert.Equal(20f * (1f + 86f * 0.2f / 100f), 100f - enemy.Stats.CurrentHealth, 3);
        // Eleven gems give Unstable Soul level 1, as in UnstableSoulFollowsTheGemCount.
        Assert.Equal(1, partner.StatusEffectMngr.GetStatusLevel("UnstableSoulLv"));
    }

    [Theory]
    [InlineData(Leyline, false, 92f)]
    [InlineData(0, true, 100f)]
    public void QuickDrawShotCostsLessWithLeylineBulletsAndNothingWithClearcast(int _passive, bool _clearcast, float _mana)
    {
        // From 100 mana Leyline makes the shot cost 8 instead of 14 and Clearcast makes it free,
        // yet GunNerfer and Reloader are still applied.
        Character player = Slinger(100f, out _, _passive);
        if (_clearcast)
        {
            player.StatusEffectMngr.AddStatusEffect("Clearcast");
        }

        Use(player, Shot);

        Assert.Equal(_mana, player.Stats.CurrentMana, 3);
        Assert.True(Has(player, "GunNerfer"));
        Assert.True(Has(player, "Reloader"));
    }

    [Theory]
    [InlineData(true, 100f, 1, 1)]
    [InlineData(false, 13f, 1, 2)]
    [InlineData(false, 100f, 0, 1)]
    public void QuickDrawShotIsRefusedWhileReloadingOrWithoutManaOrBullet(bool _reloading, float _mana, int _bullets, int _bulletsAfter)
    {
        Character player = Slinger(_mana, out _);
        // Removes the only bullet when the row asks for none, and nothing when it asks for one.
        player.Inventory.RemoveItem(Bullet, 1 - _bullets);
        // With the pistol needing a reload, each row has one reason to refuse the shot: Reloader
        // present, 13 mana against the 14 needed, or no bullet.
        player.LeftHandWeapon.NeedReload = true;
        if (_reloading)
        {
            player.StatusEffectMngr.AddStatusEffect("Reloader");
        }

        Item shot = Use(player, Shot);
        PlayerLoop.Run(0.1f);

        // A refused use leaves the cooldown at 0, mana unchanged and no GunNerfer; the bullet
        // column is what the inventory holds after 0.1 s of frames.
        Assert.Equal(0f, ((Skill)shot).m_remainingCooldownTime);
        Assert.Equal(_mana, player.Stats.CurrentMana, 3);
        Assert.False(Has(player, "GunNerfer"));
        Assert.Equal(_bulletsAfter, player.Inventory.ItemCount(Bullet));
    }

    [Fact]
    public void LuckyStrikeCritsFeedHotStreakToClearcastAndKeepLeylineBullets()
    {
        Character player = Slinger(100f, out _, LuckyStrike, HotStreak, Clarity, Leyline);

        for (int level = 1; level <= 3; level++)
        {
            Use(player, Shot);
            Assert.Equal(level, player.StatusEffectMngr.GetStatusLevel("HotStreak"));
            // 1.3 s outlasts the 1 s cooldown set in Slinger, so the next Use is not refused for
            // cooldown.
            PlayerLoop.Run(1.3f);
        }
        // The fourth crit turns the three Hot Streak levels into Clearcast, and with Leyline the
        // inventory ends with 5 bullets.
        Use(player, Shot);

        Assert.False(Has(player, "HotStreak"));
        Assert.True(Has(player, "Clearcast"));
        Assert.False(Has(player, "GunNerfer"));
        Assert.Equal(5, player.Inventory.ItemCount(Bullet));
    }

    [Theory]
    [InlineData(95f, true)]
    [InlineData(94f, false)]
    public void LuckyStrikeCritsOnALockedTargetFromNinetyFivePercentHealth(float _targetHealth, bool _crit)
    {
        Character player = Slinger(100f, out Character enemy, LuckyStrike, HotStreak);
        enemy.Stats.SetHealth(_targetHealth);
        // With the seed fixed, only the enemy's health decides: at 95 the shot crits, giving Hot
        // Streak and no GunNerfer, and at 94 it does not.
        Random.InitState(1);

        Use(player, Shot);

        Assert.Equal(_crit, Has(player, "HotStreak"));
        Assert.Equal(!_crit, Has(player, "GunNerfer"));
    }

    [Theory]
    [InlineData(false, 1)]
    [InlineData(true, 0)]
    public void CustomAttributesCritsFeedHotStreakOutsideReloading(bool _reloading, int _level)
    {
        Character player = Player(0f, LuckyStrike, HotStreak);
        Character enemy = Enemy();
        if (_reloading)
        {
            player.StatusEffectMngr.AddStatusEffect("Reloader");
        }
        // Under seed 14 this plain 10 damage hit crits, which feeds Hot Streak only when Reloader
        // is absent.
        Random.InitState(14);

        player.HasHit(null, 10f, Vector3.forward, enemy.transform.position, 0f, false, enemy, 0f);

        Assert.Equal(_level, player.StatusEffectMngr.GetStatusLevel("HotStreak"));
    }

    [Theory]
    [InlineData(0, 0, false, 6f)]
    [InlineData(2, 0, false, 24f)]
    [InlineData(1, FeatherDodge, false, 6f)]
    [InlineData(1, Acrobatics, false, 18f)]
    [InlineData(1, 0, true, 0f)]
    public void BlinkReplacesTheDodgeForManaDoubledByFatigue(int _fatigue, int _passive, bool _clearcast, float _cost)
    {
        Character player = Player(100f, Blink, _passive);
        // Each added BoltFatigue raises its level by one; the cost is 6 mana doubled per level, 6
        // at none and 6 × 2 × 2 = 24 at two, while at one level Feather Dodge keeps it at 6,
        // Acrobatics makes it 18 and Clearcast makes it free.
        for (int i = 0; i < _fatigue; i++)
        {
            player.StatusEffectMngr.AddStatusEffect("BoltFatigue");
        }
        if (_clearcast)
        {
            player.StatusEffectMngr.AddStatusEffect("Clearcast");
        }

        // Dodging forward from the origin moves the player 3 units along +z without spending
        // stamina, and adds one fatigue level unless Clearcast paid.
        player.DodgeInput(Vector3.forward);

        Assert.Equal(100f - _cost, player.Stats.CurrentMana, 3);
        Assert.Equal(100f, player.Stats.CurrentStamina);
        Assert.Equal(new Vector3(0f, 0f, 3f), player.transform.position);
        Assert.True(Has(player, "BlinkStatus"));
        Assert.Equal(_clearcast ? _fatigue : _fatigue + 1, player.StatusEffectMngr.GetStatusLevel("BoltFatigue"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void BoltDrawTeleportsBehindTheLastPistolTargetOnAttack(bool _swordHeld)
    {
        Character player = Slinger(100f, out Character enemy, BoltDraw);
        // Turning the enemy 90° about y points its forward along +x, so one unit behind it at (0,
        // 0, 4) is (−1, 0, 4).
        enemy.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        Use(player, Shot);
        if (!_swordHeld)
        {
            player.Inventory.UnequipItem(player.CurrentWeapon, false);
        }
        // The row without a sword checks that the jump also works with nothing in the right hand.
        PistolHit(player, enemy, new DamageType(Types.Physical, 10f));
        // Attack1 is held for exactly one frame and then released, so only that frame sees the
        // press.
        Rewired.Player input = ControlsInput.m_playerInputManager[player.OwnerPlayerSys.PlayerID];

        input.SetButton("Attack1", true);
        PlayerLoop.Step(0.02f);
        input.SetButton("Attack1", false);

        Assert.Equal(enemy.transform.position - enemy.transform.forward, player.transform.position);
        Assert.True(player.transform.rotation == enemy.transform.rotation);
        Assert.True(Has(player, "BoltFatigue"));
    }

    [Theory]
    [InlineData(Types.Fire, Types.Electric, Types.Electric, true)]
    [InlineData(Types.Fire, Types.Decay, Types.Decay, false)]
    [InlineData(Types.Fire, Types.Frost, Types.Frost, true)]
    [InlineData(Types.Physical, Types.Fire, Types.Fire, false)]
    [InlineData(Types.Physical, Types.Physical, Types.Ethereal, true)]
    public void PistolHitsBecomeOneDamageTypeNerfedWithoutCrit(Types _first, Types _second, Types _type, bool _nerfed)
    {
        // Without Lucky Strike the shot does not crit and the hit is nerfed; with it no nerf
        // applies.
        Character player = Slinger(100f, out Character enemy, _nerfed ? 0 : LuckyStrike);
        // Only the expected type's attack is set to 2, so the 40 of the unnerfed rows shows the
        // whole 10 + 5 + 5 = 20 was dealt as that one type; the nerfed rows lose 16, which is 40%
        // of 40.
        player.Stats.m_totalDamageAttack[(int)_type] = 2f;
        Use(player, Shot);

        DamageList damage = PistolHit(player, enemy, new DamageType(Types.Physical, 10f), new DamageType(_first, 5f), new DamageType(_second, 5f));

        // The returned list was changed in place to a single entry; in these rows it is the second
        // extra type, and all-physical damage becomes Ethereal.
        Assert.Equal(_type, damage.List.Single().Type);
        Assert.Equal(_nerfed ? 16f : 40f, 100f - enemy.Stats.CurrentHealth, 3);
    }

    [Theory]
    [InlineData(0, Types.Physical, "BoundNormal")]
    [InlineData(250, Types.Physical, "BoundFrost")]
    [InlineData(0, Types.Electric, "BoundElectric")]
    public void SpellboundEnemiesTakeTheBulletsBoundStatus(int _imbue, Types _type, string _status)
    {
        Character player = Slinger(100f, out Character enemy);
        if (_imbue > 0)
        {
            // A nonzero preset gives the pistol an imbue; in the BoundFrost row the bound status
            // follows the imbue rather than the hit's physical type.
            player.LeftHandWeapon.FirstImbue = new ImbueStack { ImbuedEffectPrefab = new ImbueEffectPreset { PresetID = _imbue } };
        }
        enemy.StatusEffectMngr.AddStatusEffect("Spellbound");
        Use(player, Shot);

        PistolHit(player, enemy, new DamageType(_type, 20f));

        Assert.True(Has(enemy, _status));
        // Spellbound is consumed by the hit that applies the bound status.
        Assert.False(Has(enemy, "Spellbound"));
    }
}
