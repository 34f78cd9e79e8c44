/*
 * Exercises the Whispering Skull features inside the simulated game. Each test starts a scene with
 * a new player, may learn skills, hands over skulls and runs the player loop, then inspects
 * spawned AI names, alert counts, inventory contents, skill knowledge and quest progress. Start
 * waits out earlier delayed spawns and registers the skull prefab before anything asks for it.
 * Learn registers any ID on the fly as a passive skill, so tests can learn IDs that have no real
 * data behind them. Many checks are counts of alerts, skulls or log entries, so a duplicate fails
 * just as surely as an absence.
 */
using System.Linq;
using DraveZa;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// The Mad Whisperer's hidden trainers and skull alerts, the whispering skull's rules and the Mad
/// Calling quest.
/// </summary>
[Collection("Game")]
public class WhispererTests
{
    /// <summary>
    /// Item ID of the skull, registered as equipment in Start.
    /// </summary>
    private const int Skull = -2049;
    /// <summary>
    /// The skill that gates refused drops, the one-skull rule and the fade in
    /// ChersoneseDungeonsSmall.
    /// </summary>
    private const int Passive = -2050;
    /// <summary>
    /// The skill that unlocks the upgrader trainers and changes the skull's description.
    /// </summary>
    private const int Upgrader = -2020;
    /// <summary>
    /// The quest event whose stack tracks Mad Calling's progress.
    /// </summary>
    private const string QuestEvent = "iggythemad.whisperer.start";
    /// <summary>
    /// The exact text that Alerts counts.
    /// </summary>
    private const string Alert = "The Skull is trying to talk to you";

    /// <summary>
    /// A new local player in the scene. The delayed spawns of earlier loads run first, in their own
    /// world. The skills are learned before the skulls are given, so a quest started by the pickup
    /// sees no learning.
    /// </summary>
    private static Character Start(string scene, Vector3 position, int skulls, params int[] skills)
    {
        // 1.1 seconds lets the one-second spawns queued by the previous test fire before the new
        // scene starts.
        PlayerLoop.Run(1.1f);
        ResourcesPrefabManager.Instance.AddItemPrefab<Equipment>(Skull, "Whispering Skull");
        Character player = GameFixture.StartScene(scene, position);
        foreach (int id in skills)
        {
            Learn(player, id);
        }
        // The skulls arrive after the skills. A count of zero still passes through
        // ReceiveItemReward.
        player.Inventory.ReceiveItemReward(Skull, skulls, false);
        return player;
    }

    private static void Learn(Character player, int id)
    {
        // Every learned skill is made passive, the upgrader included.
        ResourcesPrefabManager.Instance.AddItemPrefab<Skill>(id, "Skill " + id).IsPassive = true;
        player.Inventory.SkillKnowledge.AddItem(ItemManager.Instance.GenerateItemNetwork(id));
    }

    private static string[] SpawnedTrainers()
    {
        // Only AI characters are counted, which leaves out the player. Names are compared, and so
        // is their order.
        return CharacterManager.Instance.Characters.Where(c => c && c.IsAI).Select(c => c.Name).ToArray();
    }

    private static string TrainerName(string id)
    {
        // Expected names are read from the pack templates rather than written into the tests.
        return SL.GetSLPack(SLPackIDs.madSLPack).CharacterTemplates[id].Name;
    }

    private static int Alerts(Character player)
    {
        // Counts exact matches, so a repeated alert shows up as a count above 1.
        return player.CharacterUI.InfoNotifications.Count(s => s == Alert);
    }

    [Fact]
    public void SkullInDungeon3SpawnsMainTrainerAndAlerts()
    {
        Character player = Start("Chersonese_Dungeon3", Vector3.zero, 1);

        PlayerLoop.Run(1.1f);

        // Exactly the main trainer spawns, with nothing else.
        Assert.Equal(new[] { TrainerName(TrainerIDs.whisperMain) }, SpawnedTrainers());
        Assert.True(player.StatusEffectMngr.HasStatusEffect("SkullNotif"));
        Assert.Equal(1, Alerts(player));
        // The alert must also reach the notification panel, not just the info list.
        Assert.Contains(Alert, player.CharacterUI.NotificationPanel.Shown);
    }

    /// <summary>
    /// Parameters are scene, player x and z, skull count, whether the upgrader is learned, expected
    /// alerts, and expected trainer IDs in spawn order. Emercar_Dungeon4 spawns upgrader.1 only
    /// with the upgrader learned. In HallowedDungeonsSmall the trainer spawns at the origin too,
    /// but the alert fires only at (1810, 30), so the alert depends on position and the spawn does
    /// not. ChersoneseDungeonsSmall spawns mystery even with no skull, and special.1 is added with
    /// a skull and the upgrader at (1199, -1).
    /// </summary>
    [Theory]
    [InlineData("Emercar_Dungeon4", 0f, 0f, 1, true, 1, "jalrivan.madwhisper.upgrader.1")]
    [InlineData("Emercar_Dungeon4", 0f, 0f, 1, false, 0)]
    [InlineData("Chersonese_Dungeon3", 0f, 0f, 0, true, 0)]
    [InlineData("HallowedDungeonsSmall", 1810f, 30f, 1, true, 1, "jalrivan.madwhisper.upgrader.4")]
    [InlineData("HallowedDungeonsSmall", 0f, 0f, 1, true, 0, "jalrivan.madwhisper.upgrader.4")]
    [InlineData("AntiqueFieldDungeonsSmall", 2100f, 13f, 1, true, 1, "jalrivan.madwhisper.upgrader.5")]
    [InlineData("AntiqueFieldDungeonsSmall", 0f, 0f, 1, true, 0, "jalrivan.madwhisper.upgrader.5")]
    [InlineData("ChersoneseDungeonsSmall", 0f, 0f, 0, false, 0, "jalrivan.madwhisper.mystery")]
    [InlineData("ChersoneseDungeonsSmall", 1199f, -1f, 1, true, 1, "jalrivan.madwhisper.mystery", "jalrivan.madwhisper.special.1")]
    public void HiddenTrainersFollowSceneUpgraderAndPosition(string _scene, float _x, float _z, int _skulls, bool _upgrader, int _alerts, params string[] _trainers)
    {
        Character player = Start(_scene, new Vector3(_x, 0f, _z), _skulls, _upgrader ? new[] { Upgrader } : new int[0]);

        PlayerLoop.Run(1.1f);

        // The comparison is ordered, so the trainers must spawn in the listed order.
        Assert.Equal(_trainers.Select(TrainerName), SpawnedTrainers());
        Assert.Equal(_alerts, Alerts(player));
    }

    /// <summary>
    /// The only test that lets the 5-second check meet a skull owner near a marker: the alert fires
    /// once per scene load.
    /// </summary>
    [Fact]
    public void NearbyAlertFiresOnceNearAMarker()
    {
        Character player = Start("ChersoneseNewTerrain", Vector3.zero, 1);
        PlayerLoop.Run(5.1f);
        // At the origin no marker is near, so the first 5-second check raises nothing.
        Assert.Equal(0, Alerts(player));

        // Moves the player next to a marker before the next check.
        player.transform.position = new Vector3(1294f, 25f, 1100f);
        PlayerLoop.Run(5.1f);
        Assert.Equal(1, Alerts(player));
        Assert.True(player.StatusEffectMngr.HasStatusEffect("SkullNotif"));

        // A third check at the same spot raises no new alert.
        PlayerLoop.Run(5.1f);
        Assert.Equal(1, Alerts(player));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DropRefusedOnlyWithPassive(bool _passive)
    {
        Character player = Start("Berg", Vector3.zero, 1, _passive ? new[] { Passive } : new int[0]);

        Item skull = player.Inventory.GetOwnedItems(Skull)[0];
        // Tries to drop the first skull the player owns.
        player.Inventory.DropItem(skull, null, false);

        // With the passive learned the drop is refused and the skull is still owned. Without it,
        // the skull is gone.
        Assert.Equal(_passive, player.Inventory.OwnsItem(Skull));
        // The value is discarded. This line fails only if reading the description throws after the
        // drop attempt.
        _ = skull.Description;
    }

    [Fact]
    public void SellingSkullRemovesPassive()
    {
        Character player = Start("Berg", Vector3.zero, 1, Passive);
        // The sale is set up by putting the skull in the merchant's sell cart for this player.
        var shop = new ShopMenu { LocalCharacter = player };
        shop.m_merchant.SellCart.ItemsInCart.Add(new ItemQuantity(player.Inventory.GetOwnedItems(Skull)[0], 1));

        shop.OnConfirmTransaction();
        // Opening a menu is when the one-skull rule runs. With the passive now gone, it must not
        // hand a skull back.
        player.CharacterUI.ShowMenu(CharacterUI.MenuScreens.Inventory);

        Assert.False(player.Inventory.SkillKnowledge.IsItemLearned(Passive));
        Assert.False(player.Inventory.OwnsItem(Skull));
        Assert.Contains("The burden of the Whispering Skull has been passed...", player.CharacterUI.InfoNotifications);
    }

    /// <summary>
    /// Equipping the skull or opening a menu keeps exactly one skull while the passive is learned.
    /// </summary>
    [Theory]
    [InlineData(3, true, false, 1)]
    [InlineData(0, true, false, 1)]
    [InlineData(1, true, true, 1)]
    [InlineData(3, false, false, 3)]
    public void OneSkullKeptWithPassive(int _skulls, bool _passive, bool _equipSkull, int _expected)
    {
        Character player = Start("Berg", Vector3.zero, _skulls, _passive ? new[] { Passive } : new int[0]);
        if (_equipSkull)
        {
            var skull = (Equipment)player.Inventory.GetOwnedItems(Skull)[0];
            // The menu is opened while the skull is equipped. Because equipped slots are counted
            // below, an extra copy given at that moment would make 2.
            player.Inventory.EquipItem(skull, false);
            player.CharacterUI.ShowMenu(CharacterUI.MenuScreens.Inventory);
            player.Inventory.UnequipItem(skull, false);
        }

        player.CharacterUI.ShowMenu(CharacterUI.MenuScreens.Inventory);

        // The bare `e` test skips empty equipment slots.
        int equipped = player.Inventory.m_equipped.Values.Count(e => e && e.ItemID == Skull);
        Assert.Equal(_expected, player.Inventory.ItemCount(Skull) + equipped);
    }

    [Fact]
    public void LearningPassiveInChersoneseDungeonsSmallFadesAndClearsAI()
    {
        // The player stands at x 100. The near character is 4 units away and the far one 10, so
        // the clearing radius lies between them.
        Character player = Start("ChersoneseDungeonsSmall", new Vector3(100f, 0f, 0f), 1);
        Character near = CharacterManager.Instance.SpawnCharacter("Near", false, new Vector3(104f, 0f, 0f));
        Character far = CharacterManager.Instance.SpawnCharacter("Far", false, new Vector3(110f, 0f, 0f));

        // Learning the passive in this scene starts the fade sequence.
        Learn(player, Passive);
        PlayerLoop.Run(0.6f);
        Assert.True(BlackFade.Instance.Faded);

        // At 3.1 seconds the near character is deactivated, the far one is untouched and the
        // player is in knockback.
        PlayerLoop.Run(2.5f);
        Assert.False(near.gameObject.activeSelf);
        Assert.True(far.gameObject.activeSelf);
        Assert.True(player.IsInKnockback);

        // By 3.6 seconds the fade has been lifted.
        PlayerLoop.Run(0.5f);
        Assert.False(BlackFade.Instance.Faded);
    }

    /// <summary>
    /// The description handler sets the text that the next read returns.
    /// </summary>
    [Theory]
    [InlineData("Chersonese_Dungeon3", "The skull invades your mind")]
    [InlineData("Chersonese_Dungeon3", "The skull seems silent", Upgrader)]
    [InlineData("Emercar_Dungeon4", "The whispers overwhelm your body", Upgrader)]
    [InlineData("Emercar_Dungeon4", "The skull seems silent", Upgrader, -2006)]
    [InlineData("Berg", "The skull seems silent", Upgrader, -2005, -2014, -2008, -2013)]
    [InlineData("Berg", "The whispers seem to be planning", Upgrader, -2005, -2014, -2008, -2013, -2017)]
    public void SkullDescriptionFollowsSceneAndUpgrades(string _scene, string _start, params int[] _skills)
    {
        Character player = Start(_scene, Vector3.zero, 1, _skills);
        Item skull = player.Inventory.GetOwnedItems(Skull)[0];

        _ = skull.Description;

        Assert.StartsWith(_start, skull.Description);
    }

    [Fact]
    public void MadCallingWalksFromPickupToCompletion()
    {
        // Clears the event so the stack starts at zero whatever earlier tests left behind.
        QuestEventManager.Instance.RemoveEvent(QuestEvent);
        Character player = Start("Berg", Vector3.zero, 0);
        NotificationPanel panel = player.CharacterUI.NotificationPanel;
        Quest quest = null;
        // Step re-reads the quest and checks the event stack, the full ordered list of log
        // signatures, and, unless the message is null, that the latest panel message contains it.
        void Step(int _stack, string _message, params string[] _logs)
        {
            quest = (Quest)player.Inventory.QuestKnowledge.GetItemFromItemID(-2061);
            Assert.Equal(_stack, QuestEventManager.Instance.GetEventCurrentStack(QuestEvent));
            Assert.Equal(_logs.Select(l => "whisperer.objective." + l), quest.m_questProgress.m_logEntries.Select(e => e.Signature.UID));
            Assert.True(_message == null || panel.Shown.Last().Contains(_message));
        }

        // Picking up the first skull starts the quest: stack 1, objective a.
        player.Inventory.TakeItem(ItemManager.Instance.GenerateItemNetwork(Skull), false);
        Step(1, "Bring the skull home", "a");
        Assert.Equal(QuestProgress.ProgressState.ONGOING, quest.m_questProgress.m_progressState);
        int shown = panel.Shown.Count;
        // A second skull must add no notification and no second quest.
        player.Inventory.TakeItem(ItemManager.Instance.GenerateItemNetwork(Skull), false);
        Step(1, null, "a");
        Assert.Equal(shown, panel.Shown.Count);
        Assert.Single(player.Inventory.QuestKnowledge.m_learnedItems);

        // Loading Dungeon3 with the quest active raises the stack to 2 and adds objective b.
        SceneManager.LoadScene("Chersonese_Dungeon3");
        Step(2, "The Mad Ones are here", "a", "b");

        var trigger = new GameObject("Trainer").AddComponent<InteractionTriggerBase>();
        var activator = trigger.gameObject.AddComponent<InteractionActivator>();
        activator.BasicInteraction = trigger.gameObject.AddComponent<InteractionTrainerDialogue>();
        trigger.CurrentTriggerManager = activator;
        // From this spot the trainer interaction does not advance the quest. The spot 1.4 units
        // further along z does.
        player.transform.position = new Vector3(-6.7f, 0.03f, -77f);
        trigger.TryActivateBasicAction(player, 0);
        Step(2, "The Mad Ones are here", "a", "b");
        player.transform.position = new Vector3(-6.7f, 0.03f, -75.6f);
        trigger.TryActivateBasicAction(player, 0);
        Step(3, "Surrender to madness", "a", "b", "c");

        // Learning the upgrader jumps the stack from 3 to 8 and logs d1 to d5 at once.
        Learn(player, Upgrader);
        Step(8, "whispering riddles", "a", "b", "c", "d1", "d2", "d3", "d4", "d5");

        foreach (int pairSkill in new[] { -2006, -2018, -2009, -2011 })
        {
            Learn(player, pairSkill);
        }
        // The four skills learned above leave the stage unchanged. Only -2012 finishes it, giving
        // stack 9 and objective e.
        Step(8, "whispering riddles", "a", "b", "c", "d1", "d2", "d3", "d4", "d5");
        Learn(player, -2012);
        Step(9, "Your duties are over", "a", "b", "c", "d1", "d2", "d3", "d4", "d5", "e");
        Assert.Equal(QuestProgress.ProgressState.COMPLETED, quest.m_questProgress.m_progressState);
    }
}
