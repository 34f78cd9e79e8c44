/*
 * Covers brewing and bonus crafting, the instant-potion cooldown, the Flow status, charged heavy
 * attacks, past-self skills, timeline and Whisperer unlearning, and ninjutsu costs, each on a
 * fresh player from GameFixture.StartScene. Helpers register prefabs under the ids the plugins
 * react to, then give, learn or equip the items. Attack input is pressed through Rewired so
 * charging runs as in play. Time moves only through PlayerLoop.Run and Step, so expected stamina,
 * health and cooldown numbers follow from each test's run lengths.
 */
using System.Linq;
using FensaRa;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// Brewing, Flow, heavy attacks, past self, unlearning and ninjutsu.
/// </summary>
[Collection("Game")]
public class SkillTests
{
    /// <summary>
    /// Recipe is the item Brew uses, Tonic is what it should make, and Vial is the container it
    /// consumes.
    /// </summary>
    private const int Vial = -2521, Recipe = -2501, Tonic = -2511, BonusCraft = -2520, InstaPot = -2515;
    /// <summary>
    /// Sword is also the base for the other weapon ids: Sword + 1, + 2 and + 3 give separate
    /// prefabs for the dagger, axe and mace.
    /// </summary>
    private const int Reagent1 = 4000030, Reagent2 = 4000360, Sword = 2000151, Silver = 9000010;
    /// <summary>
    /// A seed whose first Random.Range(1, 6) is 1; seed 0 gives 4.
    /// </summary>
    private const int BonusSeed = 14;

    /// <summary>
    /// Berg is the scene in which the past-skill tests expect no special rule to apply.
    /// </summary>
    private static Character NewPlayer(string _scene = "Berg")
    {
        return GameFixture.StartScene(_scene, Vector3.zero);
    }

    /// <summary>
    /// The character learns a new copy of the skill.
    /// </summary>
    private static Item Learn(Character _character, int _skillID)
    {
        ResourcesPrefabManager.Instance.AddItemPrefab<Skill>(_skillID, "Skill " + _skillID).IsPassive = true;
        Item skill = ItemManager.Instance.GenerateItemNetwork(_skillID);
        _character.Inventory.SkillKnowledge.AddItem(skill);
        return skill;
    }

    /// <summary>
    /// The character equips a new weapon of the type in the slot.
    /// </summary>
    private static Weapon Equip(Character _character, int _itemID, Weapon.WeaponType _type, EquipmentSlot.EquipmentSlotIDs _slot = EquipmentSlot.EquipmentSlotIDs.RightHand)
    {
        // The type and slot are set on the prefab before the instance is generated, so the
        // equipped weapon has them.
        Weapon prefab = ResourcesPrefabManager.Instance.AddItemPrefab<Weapon>(_itemID, _type.ToString());
        prefab.Type = _type;
        prefab.EquipSlot = _slot;
        var weapon = (Weapon)ItemManager.Instance.GenerateItemNetwork(_itemID);
        _character.Inventory.EquipItem(weapon, false);
        return weapon;
    }

    /// <summary>
    /// Gives the items and uses the recipe, then lets the brew run.
    /// </summary>
    private static void Brew(Character _character, int _reagent1, int _reagent2, int _vials)
    {
        // Only positive counts are given, so a count of 0 leaves that item absent. The recipe is
        // always given once.
        foreach (var (id, n) in new[] { (Reagent1, _reagent1), (Reagent2, _reagent2), (Vial, _vials), (Recipe, 1) })
        {
            if (n > 0)
            {
                _character.Inventory.ReceiveItemReward(id, n, false);
            }
        }
        // The first owned recipe is used, and 1.1 s lets the brew finish.
        _character.Inventory.GetOwnedItems(Recipe)[0].Use(_character);
        PlayerLoop.Run(1.1f);
    }

    [Fact]
    public void RecipeBrewsFromFirstReagentOption()
    {
        Character player = NewPlayer();
        // The first option takes all three of reagent 1, leaves reagent 2 alone, uses one of the
        // two vials and makes one tonic.
        Brew(player, 3, 2, 2);

        Assert.Equal(0, player.Inventory.ItemCount(Reagent1));
        Assert.Equal(2, player.Inventory.ItemCount(Reagent2));
        Assert.Equal(1, player.Inventory.ItemCount(Vial));
        Assert.Equal(1, player.Inventory.ItemCount(Tonic));
    }

    /// <summary>
    /// Row one has only two of reagent 1, so the brew falls back to spending both of reagent 2. Row
    /// two has no vial, so nothing is spent. In row three neither option is met (2 of reagent 1, 1
    /// of reagent 2), so nothing is spent.
    /// </summary>
    [Theory]
    [InlineData(2, 2, 1, 2, 0, 0, 1, null)]
    [InlineData(3, 0, 0, 3, 0, 0, 0, "Missing an Empty Vial")]
    [InlineData(2, 1, 1, 2, 1, 1, 0, "Not enough reagents.")]
    public void BrewFallsBackOrRefuses(int _reagent1, int _reagent2, int _vials, int _left1, int _left2, int _vialsLeft, int _tonics, string _message)
    {
        Character player = NewPlayer();
        Brew(player, _reagent1, _reagent2, _vials);

        // ItemCount is applied to each id in turn, in the same order as the expected values.
        Assert.Equal(new[] { _left1, _left2, _vialsLeft, _tonics }, new[] { Reagent1, Reagent2, Vial, Tonic }.Select(player.Inventory.ItemCount));
        if (_message != null)
        {
            Assert.Contains(_message, player.CharacterUI.InfoNotifications);
        }
    }

    [Theory]
    [InlineData(BonusSeed, 2)]
    [InlineData(0, 1)]
    public void BonusCraftGivesSeededExtraCopy(int _seed, int _tonics)
    {
        Character player = NewPlayer();
        Learn(player, BonusCraft);
        // The seed is set just before Brew, so the brew's roll is the seeded one: 2 tonics and a
        // bonus notification with BonusSeed, 1 tonic and no notification with seed 0.
        Random.InitState(_seed);
        Brew(player, 3, 0, 1);

        Assert.Equal(_tonics, player.Inventory.ItemCount(Tonic));
        Assert.Equal(_tonics == 2, player.CharacterUI.InfoNotifications.Contains("Your crafting yielded bonus results..."));
    }

    [Fact]
    public void InstantPotionRefusedUnderItsCooldown()
    {
        Character player = NewPlayer();
        ResourcesPrefabManager.Instance.AddItemPrefab<Item>(InstaPot, "Instant potion").IsDrink = true;
        player.Inventory.ReceiveItemReward(InstaPot, 2, false);
        Item potion = player.Inventory.GetOwnedItems(InstaPot)[0];

        // While the cooldown status is on, using the potion consumes nothing; once it is removed,
        // one potion is used.
        player.StatusEffectMngr.AddStatusEffect(DrinkManager.Instance.instaPotCDID);
        potion.Use(player);
        Assert.Equal(2, player.Inventory.ItemCount(InstaPot));

        player.StatusEffectMngr.RemoveStatusWithIdentifierName(DrinkManager.Instance.instaPotCDID);
        potion.Use(player);
        Assert.Equal(1, player.Inventory.ItemCount(InstaPot));
    }

    /// <summary>
    /// With the same seed, a drink result from the crafting menu comes out twice and a non-drink
    /// once, so the bonus roll applies only to drinks.
    /// </summary>
    [Theory]
    [InlineData(true, 2)]
    [InlineData(false, 1)]
    public void CraftingMenuDrinkRollsBonus(bool _isDrink, int _copies)
    {
        Character player = NewPlayer();
        Learn(player, BonusCraft);
        Item result = ResourcesPrefabManager.Instance.AddItemPrefab<Item>(4300010, "Result");
        result.IsDrink = _isDrink;

        Random.InitState(BonusSeed);
        new CraftingMenu { LocalCharacter = player }.GenerateResult(new ItemReferenceQuantity(result, 1), 1);

        Assert.Equal(_copies, player.Inventory.ItemCount(4300010));
    }

    [Fact]
    public void FlowOnWithOneHandedWeaponAndEmptyLeftHand()
    {
        Character player = NewPlayer();
        Equip(player, Sword, Weapon.WeaponType.Sword_1H);
        // The time is run before learning, so Flow is absent right after learning and present only
        // 1.1 s later.
        PlayerLoop.Run(1.1f);
        Learn(player, FlowManager.Instance.offHandSpeedID);
        Assert.False(player.StatusEffectMngr.HasStatusEffect("FlowStat"));

        PlayerLoop.Run(1.1f);
        Assert.True(player.StatusEffectMngr.HasStatusEffect("FlowStat"));
    }

    [Fact]
    public void FlowFollowsLeftHandAndTwoHandedWeapons()
    {
        Character player = NewPlayer();
        Learn(player, FlowManager.Instance.offHandSpeedID);
        Equip(player, Sword, Weapon.WeaponType.Sword_1H);
        Weapon dagger = Equip(player, Sword + 1, Weapon.WeaponType.Dagger_OH, EquipmentSlot.EquipmentSlotIDs.LeftHand);
        // An off-hand dagger keeps Flow off; unequipping it brings Flow back. A two-handed axe
        // keeps it off again, and removing the axe restores it.
        PlayerLoop.Run(1.1f);
        Assert.False(player.StatusEffectMngr.HasStatusEffect("FlowStat"));

        player.Inventory.UnequipItem(dagger, false);
        PlayerLoop.Run(1.1f);
        Assert.True(player.StatusEffectMngr.HasStatusEffect("FlowStat"));

        Weapon axe = Equip(player, Sword + 2, Weapon.WeaponType.Axe_2H);
        PlayerLoop.Run(1.1f);
        Assert.False(player.StatusEffectMngr.HasStatusEffect("FlowStat"));

        player.Inventory.UnequipItem(axe, false);
        PlayerLoop.Run(1.1f);
        Assert.True(player.StatusEffectMngr.HasStatusEffect("FlowStat"));
    }

    /// <summary>
    /// A local player with heavy attacks and a sword, and an AI beside it.
    /// </summary>
    private static (Character player, Weapon sword, Character ai) HeavySetup(Weapon.WeaponType _type = Weapon.WeaponType.Sword_1H)
    {
        Character player = NewPlayer();
        // Lets a charge left from an earlier test run out.
        PlayerLoop.Run(1.5f);
        Learn(player, HeavyManager.Instance.heavyHitsID);
        Weapon sword = Equip(player, Sword, _type);
        // The AI stands one unit in front of the player, in reach of the hits the heavy-attack
        // tests deal.
        Character ai = CharacterManager.Instance.SpawnCharacter("Bandit", false, Vector3.forward);
        return (player, sword, ai);
    }

    /// <summary>
    /// Presses the attack button, holds it for the given time, does what is given while still
    /// holding it, then lets it go.
    /// </summary>
    private static void HoldAttack(Character _player, float _seconds, System.Action _whileHeld = null)
    {
        // Input goes through the Rewired player for this character's PlayerID, so the game's own
        // input handling drives the charge. The finally block releases Attack1 even if the
        // callback throws, so the button is not left held into the next test.
        Rewired.Player input = ControlsInput.m_playerInputManager[_player.OwnerPlayerSys.PlayerID];
        input.SetButton("Attack1", true);
        try
        {
            PlayerLoop.Run(_seconds);
            _whileHeld?.Invoke();
        }
        finally
        {
            input.SetButton("Attack1", false);
        }
    }

    [Fact]
    public void FullChargeHitsAIHarderInFastWindow()
    {
        var (player, sword, ai) = HeavySetup();
        // A 1.5 s hold reaches full charge for about 12 stamina (100 to 88).
        HoldAttack(player, 1.5f);

        Assert.True(player.StatusEffectMngr.HasStatusEffect(HeavyManager.Instance.chargedFX));
        Assert.Equal(88f, player.Stats.CurrentStamina, 0.3f);
        // The charged 50-damage hit takes 70 health (100 to 30) and 20 stability for an impact of
        // 10.
        player.HasHit(sword, 50f, Vector3.forward, ai.CenterPosition, 0f, false, ai, 10f);
        Assert.Equal(30f, ai.Stats.CurrentHealth, 0.01f);
        Assert.Equal(80f, ai.Stability, 0.01f);

        // One second later a 10-damage hit takes only 10 health and 10 stability, the plain
        // amounts.
        PlayerLoop.Run(1f);
        player.HasHit(sword, 10f, Vector3.forward, ai.CenterPosition, 0f, false, ai, 10f);
        Assert.Equal(20f, ai.Stats.CurrentHealth, 0.01f);
        Assert.Equal(70f, ai.Stability, 0.01f);
    }

    [Fact]
    public void HitWhileChargingKnocksHarderAndStopsCharge()
    {
        var (player, sword, ai) = HeavySetup();
        Weapon club = Equip(ai, Sword + 3, Weapon.WeaponType.Mace_1H);
        HoldAttack(player, 0.4f, () =>
        {
            // Being hit for 5 with impact 10 at 0.4 s into the charge costs the player 40
            // stability (100 to 60) and ends the charge.
            ai.HasHit(club, 5f, Vector3.back, player.CenterPosition, 0f, false, player, 10f);
            PlayerLoop.Run(0.6f);
        });

        Assert.Equal(60f, player.Stability, 0.01f);
        Assert.False(player.StatusEffectMngr.HasStatusEffect(HeavyManager.Instance.chargedFX));
        Assert.Equal(1f, player.Animator.speed);
        // The first chargeCO entry is cleared, the animator is back to speed 1, and stamina reads
        // 100.
        Assert.Null(HeavyManager.Instance.chargeCO[0]);
        Assert.Equal(100f, player.Stats.CurrentStamina);
    }

    /// <summary>
    /// A bow, or a sword with only 0.5 stamina, never charges and leaves stamina unchanged.
    /// </summary>
    [Theory]
    [InlineData(Weapon.WeaponType.Bow, 100f)]
    [InlineData(Weapon.WeaponType.Sword_1H, 0.5f)]
    public void BowOrNoStaminaNeverCharges(Weapon.WeaponType _type, float _stamina)
    {
        var (player, sword, ai) = HeavySetup(_type);
        player.Stats.CurrentStamina = _stamina;
        HoldAttack(player, 1.5f);

        Assert.False(player.StatusEffectMngr.HasStatusEffect(HeavyManager.Instance.chargedFX));
        Assert.Equal(_stamina, player.Stats.CurrentStamina);
    }

    [Fact]
    public void UnarmedComboFollowUpNeverChargesAndLeavesTheSlotFree()
    {
        var (player, sword, ai) = HeavySetup();
        player.Inventory.UnequipItem(sword, false);
        HoldAttack(player, 0.02f, () =>
        {
            // NextAttack(0, 0) starts an unarmed combo follow-up during the hold. No charge
            // follows, and a later sword hold still charges, so no charge state is left behind.
            player.NextAttack(0, 0);
            PlayerLoop.Run(1.5f);
        });
        Assert.False(player.StatusEffectMngr.HasStatusEffect(HeavyManager.Instance.chargedFX));
        Assert.Equal(100f, player.Stats.CurrentStamina);

        player.Inventory.EquipItem(sword, false);
        HoldAttack(player, 1.5f);
        Assert.True(player.StatusEffectMngr.HasStatusEffect(HeavyManager.Instance.chargedFX));
    }

    [Theory]
    [InlineData(0.2f, 0f)]
    [InlineData(0.4f, 3f)]
    public void ShortHoldsCostLittleAndGiveNoBonus(float _seconds, float _staminaCost)
    {
        var (player, sword, ai) = HeavySetup();
        HoldAttack(player, _seconds);
        PlayerLoop.Step(0.02f);

        Assert.Equal(100f - _staminaCost, player.Stats.CurrentStamina, 0.3f);
        Assert.False(player.StatusEffectMngr.HasStatusEffect(HeavyManager.Instance.chargedFX));
        player.HasHit(sword, 50f, Vector3.forward, ai.CenterPosition, 0f, false, ai, 10f);
        Assert.Equal(50f, ai.Stats.CurrentHealth, 0.01f);
        PlayerLoop.Run(1f);
    }

    [Theory]
    [InlineData("CierzoTutorial", false)]
    [InlineData("Berg", true)]
    public void TutorialUnlockRemovesOtherPastSkills(string _scene, bool _kept)
    {
        // In CierzoTutorial, unlocking -2073 removes -2071 and -2072 from knowledge, and the first
        // item can no longer be found by UID. In Berg both are kept.
        Character player = NewPlayer(_scene);
        Item first = Learn(player, -2071);
        Learn(player, -2072);
        var skill = ResourcesPrefabManager.Instance.AddItemPrefab<Skill>(-2073, "Past skill");
        player.Inventory.TryUnlockSkill(skill);

        Assert.True(player.Inventory.SkillKnowledge.IsItemLearned(-2073));
        Assert.Equal(_kept, player.Inventory.SkillKnowledge.IsItemLearned(-2071));
        Assert.Equal(_kept, player.Inventory.SkillKnowledge.IsItemLearned(-2072));
        Assert.Equal(_kept, ItemManager.Instance.GetItem(first.UID) != null);
    }

    [Theory]
    [InlineData("CierzoNewTerrain", 300)]
    [InlineData("Berg", 0)]
    public void CierzoSwapsPastSkillForSilver(string _scene, int _silver)
    {
        Character player = NewPlayer(_scene);
        Learn(player, -2076);
        // The scene is loaded again after learning, so it is the load that swaps -2076 for 300
        // silver in CierzoNewTerrain; in Berg nothing changes.
        SceneManager.LoadScene(_scene);

        Assert.Equal(_silver, player.Inventory.ItemCount(Silver));
        Assert.Equal(_silver == 0, player.Inventory.SkillKnowledge.IsItemLearned(-2076));
    }

    [Fact]
    public void TimelineLearnedAndUnlearned()
    {
        Character player = NewPlayer();
        foreach (string status in new[] { "ActiveTimeline", "timeline2plague", "timeline3survive" })
        {
            player.StatusEffectMngr.AddStatusEffect(status);
        }
        // Learning -2124 leaves exactly ActiveTimeline and timeline1haste, clearing the other
        // timeline status added first. Unlearning it removes every status.
        Item timeline = Learn(player, -2124);
        Assert.Equal(new[] { "ActiveTimeline", "timeline1haste" }, player.StatusEffectMngr.Statuses.Select(s => s.IdentifierName).OrderBy(n => n));

        player.Inventory.SkillKnowledge.RemoveItem(timeline);
        Assert.Empty(player.StatusEffectMngr.Statuses);
    }

    [Theory]
    [InlineData(-2001)]
    [InlineData(-2002)]
    [InlineData(-2003)]
    public void UnlearningWhispererPathRemovesInsanity(int _skillID)
    {
        Character player = NewPlayer();
        // Unlearning any of the three ids must take Insanity away.
        Item skill = Learn(player, _skillID);
        player.StatusEffectMngr.AddStatusEffect("Insanity");

        player.Inventory.SkillKnowledge.RemoveItem(skill);
        Assert.False(player.StatusEffectMngr.HasStatusEffect("Insanity"));
    }

    [Fact]
    public void NinjutsuCostsAQuarterOfItsStamina()
    {
        Character player = NewPlayer();
        // Generated directly as a LevelAttackSkill, without registering a prefab the way Learn
        // does.
        var ninjutsu = (LevelAttackSkill)ItemManager.Instance.GenerateItemNetwork(-2141);
        ninjutsu.StaminaCost = 20f;
        player.Inventory.SkillKnowledge.AddItem(ninjutsu);

        ninjutsu.Use(player);
        // A 20 stamina cost charges a quarter: 100 falls to 95.
        Assert.Equal(95f, player.Stats.CurrentStamina, 0.01f);
    }

    /// <summary>
    /// Single signs give levels 1 to 3, ordered pairs give 4 to 6, and Ten, Jin, Chi in that order
    /// give 7. The signs arrive through the params array from InlineData.
    /// </summary>
    [Theory]
    [InlineData(1, "Ten")]
    [InlineData(2, "Chi")]
    [InlineData(3, "Jin")]
    [InlineData(4, "Ten", "Chi")]
    [InlineData(5, "Chi", "Jin")]
    [InlineData(6, "Jin", "Ten")]
    [InlineData(7, "Ten", "Jin", "Chi")]
    public void HandSignsSetJutsuLevel(int _level, params string[] _signs)
    {
        Character player = NewPlayer();
        foreach (string sign in _signs)
        {
            player.StatusEffectMngr.AddStatusEffect("Mudra" + sign + "Effect");
        }
        Assert.Equal(_level, player.StatusEffectMngr.GetStatusLevel("ActiveJutsu"));
    }
}
