/*
 * Drives trainer spawning inside the simulated game. Each test loads scenes, advances the player
 * loop by set numbers of seconds, and then checks which trainer characters exist, where they stand
 * and how their dialogue graph is built. Settle runs before every spawn or scene start, so delayed
 * spawns queued by earlier tests fire in a scene without trainers rather than in the scene under
 * test. Timing tests stop just short of a delay and then just past it (0.9 then 0.2 seconds around
 * one second, 1.9 then 0.2 around two), which pins the delay from both sides. AssertDialogue
 * inspects templates spawned directly, while AssertTrainerAt checks the single trainer produced by
 * a scene load or a summon.
 */
using System.Linq;
using DraveZa;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using NodeCanvas.Tasks.Actions;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[Collection("Game")]
public class TrainerTests
{
    /// <summary>
    /// The scene where Reveal Soul can summon the Soul Mage, used together with SoulMagePos.
    /// </summary>
    private const string Conflux = "Chersonese_Dungeon4_CommonPath";
    /// <summary>
    /// The quest event ID whose presence decides whether the Lore Walker spawns in Chersonese.
    /// </summary>
    private const string LoreQuestEvent = "lDHL_XMS7kKEs0uOqrLQjw";
    /// <summary>
    /// The Soul Mage's expected spawn point. Casting 49 units from it summons her and 51 units does
    /// not, so the allowed distance lies between those two values.
    /// </summary>
    private static readonly Vector3 SoulMagePos = new Vector3(-436.5f, -8.6f, -95.8f);

    /// <summary>
    /// A fresh world in a scene without trainers, once the spawns still pending from earlier loads
    /// (the plugin's delayed spawns read the scene when they run) have run out there.
    /// </summary>
    private static Character Settle()
    {
        Character player = GameFixture.StartScene("Berg", Vector3.zero);
        // 2.1 seconds outlasts both the one-second scene spawns and the two-second summon, so
        // nothing from an earlier test is still pending when the caller starts its own scene.
        PlayerLoop.Run(2.1f);
        return player;
    }

    /// <summary>
    /// Spawns a trainer template as the plugin's own spawns do.
    /// </summary>
    private static Character Spawn(string _templateID, string _packID)
    {
        Settle();
        // Spawns at the origin with a fresh UID straight from the template, bypassing the scene
        // and timing rules, so only the template's own spawn setup is exercised.
        return SL.GetSLPack(_packID).CharacterTemplates[_templateID].Spawn(Vector3.zero, Vector3.zero, UID.Generate());
    }

    private static Character[] Trainers()
    {
        // The bare `c` test uses Unity's overloaded bool to skip destroyed characters still in the
        // list. Requiring a Trainer component leaves out the player and other characters.
        return CharacterManager.Instance.Characters.Where(c => c && c.GetComponent<Trainer>()).ToArray();
    }

    private static void AssertTrainerAt(string _name, Vector3 _position, string _introStart)
    {
        // Assert.Single fails on zero trainers and on duplicates, so a second spawn from a
        // repeated summon is caught here.
        Character trainer = Assert.Single(Trainers());
        Assert.Equal(_name, trainer.Name);
        // Allows 0.01 units of floating-point drift from the expected position.
        Assert.True(Vector3.Distance(_position, trainer.transform.position) < 0.01f);
        // The prime node is cast to StatementNodeExt, so any other node type fails with an
        // InvalidCastException. Only the start of its text is compared.
        Assert.StartsWith(_introStart, ((StatementNodeExt)trainer.GetComponent<DialogueTreeController>().graph.primeNode).statement.text);
    }

    /// <summary>
    /// Checks the rebuilt dialogue: components gone, names, tree UID, the intro as prime node leading to
    /// the choices, each question to its reply and back to the intro, training to the bound action.
    /// </summary>
    private static void AssertDialogue(Character _trainer, string _name, string _treeUID, string _intro, string[] _choices, string[] _replyStarts)
    {
        // The spawned trainer must have lost its stats and starting-equipment components and must
        // still be active.
        Assert.Null(_trainer.GetComponent<CharacterStats>());
        Assert.Null(_trainer.GetComponent<StartingEquipment>());
        Assert.True(_trainer.gameObject.activeSelf);
        var trainer = _trainer.GetComponent<Trainer>();
        // m_skillTreeUID is cast to string so it can be compared with the expected tree ID.
        Assert.Equal(_treeUID, (string)trainer.m_skillTreeUID);
        var actor = _trainer.GetComponent<DialogueActor>();
        Assert.Equal(_name, actor.name);
        var graph = (DialogueTree)_trainer.GetComponent<DialogueTreeController>().graph;
        // The tree's first actor parameter must hold this very DialogueActor instance, and its
        // name must match the name the statement nodes use.
        Assert.Same(actor, graph._actorParameters[0].actor);
        Assert.Equal(_name, graph._actorParameters[0].name);

        var intro = (StatementNodeExt)graph.primeNode;
        Assert.Equal(_intro, intro.statement.text);
        Assert.Equal(_name, intro._actorName);
        // The intro has exactly one outgoing connection, and it must lead to the choice menu.
        var menu = (MultipleChoiceNodeExt)Assert.Single(intro.outConnections).targetNode;
        Assert.Equal(_choices, menu.availableChoices.Select(c => c.statement.text));
        // Choice i is followed through outConnections[i], so the number of choice texts and the
        // number of connections must agree.
        Assert.Equal(_choices.Length, menu.outConnections.Count);
        for (int i = 0; i < _choices.Length; i++)
        {
            Node target = menu.outConnections[i].targetNode;
            // Each target must be registered in the graph's node list, not just linked from the
            // menu.
            Assert.Contains(target, graph.allNodes);
            // A null expected reply marks the training choice. Its target must be an ActionNode
            // whose TrainDialogueAction is bound to this trainer's component.
            if (_replyStarts[i] == null)
            {
                Assert.Same(trainer, ((TrainDialogueAction)((ActionNode)target).action).Trainer.value);
                continue;
            }
            var reply = (StatementNodeExt)target;
            Assert.StartsWith(_replyStarts[i], reply.statement.text);
            Assert.Equal(_name, reply._actorName);
            // Each reply has a single connection back to the intro, so the player can choose
            // again.
            Assert.Same(intro, Assert.Single(reply.outConnections).targetNode);
        }
        // The graph holds the intro, the menu and one node per choice. For example, four choices
        // give 6 nodes, so any stray node fails the count.
        Assert.Equal(_choices.Length + 2, graph.allNodes.Count);
        Assert.Contains(intro, graph.allNodes);
        Assert.Contains(menu, graph.allNodes);
    }

    [Fact]
    public void CierzoApothecaryOffersTrainingFirstThenQuestions()
    {
        Character trainer = Spawn(TrainerIDs.grandCierzo, SLPackIDs.apotSLPack);

        // The null in the first slot puts training as the first choice.
        AssertDialogue(trainer, "Grand Apothecary Emo", "jalrivan.tree.cierzo.apothecary", "Are you my new assistant?",
            new[] { "What can you teach me?", "You need an assistant?", "Is this all you can teach me?", "What's the difference with normal alchemy?" },
            new[] { null, "I... I guess?", "Sadly, yes.", "We apothecaries focus" });
    }

    [Fact]
    public void SoulMageOffersQuestionsThenTrainingLast()
    {
        Character trainer = Spawn(TrainerIDs.soulMage, SLPackIDs.ascendSLPack);

        // Here training is the last of three choices.
        AssertDialogue(trainer, "Mel the Soul Mage", "jalrivan.tree.soulmage",
            "You... you summoned me. How? Could it be you have a strong mana connection? I am Mel, former watcher of the leylines.",
            new[] { "What happened to you? How did you end up a ghost?", "What is this Soul Magic? How is it connected to the leylines and your death?",
                "I know it's dangers. But I'm ready to tap into soul magic." },
            new[] { "I went too far.", "All living creatures", null });
    }

    [Fact]
    public void WhispererMainTrainerGetsAstralMaterialOneSecondLater()
    {
        Character trainer = Spawn(TrainerIDs.whisperMain, SLPackIDs.madSLPack);
        // Builds a child renderer under the visual holder, starting with a material named Skin.
        Renderer Part(string _name)
        {
            var go = new GameObject(_name);
            go.transform.SetParent(trainer.VisualHolderTrans);
            Renderer renderer = go.AddComponent<Renderer>();
            renderer.material = new Material("Skin");
            return renderer;
        }
        // Only the body should be recoloured. The bald hair part and the part carrying a particle
        // system keep their material.
        Renderer body = Part("Body"), hair = Part("Hair0_Bald"), sparks = Part("Sparks");
        sparks.gameObject.AddComponent<ParticleSystem>();

        // At 0.9 seconds nothing has changed yet. After another 0.2 seconds the one-second delay
        // has passed.
        PlayerLoop.Run(0.9f);
        Assert.Equal("Skin", body.material.name);
        PlayerLoop.Run(0.2f);

        Assert.Equal("AstralMaterial", body.material.name);
        Assert.Equal("Skin", hair.material.name);
        Assert.Equal("Skin", sparks.material.name);
        // allNodes[1] is the choice menu, and its first choice text is replaced for this trainer.
        Assert.Equal("Teach me. I am ready to serve.", ((MultipleChoiceNodeExt)trainer.GetComponent<DialogueTreeController>().graph.allNodes[1]).availableChoices[0].statement.text);
    }

    [Fact]
    public void CierzoSpawnsIntroTrainerOneSecondAfterLoad()
    {
        Settle();
        // The player starts close to the point where the Young Fisher is expected.
        GameFixture.StartScene("CierzoNewTerrain", new Vector3(1420f, 5f, 1800f));
        PlayerLoop.Run(0.9f);
        // Before the one-second delay no trainer exists, so the spawn is delayed rather than
        // immediate.
        Assert.Empty(Trainers());

        PlayerLoop.Run(0.2f);

        AssertTrainerAt("Young Fisher", new Vector3(1425.63f, 5.3f, 1802.29f), "Out of Time... Destiny...");
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ChersoneseSpawnsLoreWalkerOnlyWithQuestEvent(bool _hasEvent)
    {
        if (_hasEvent)
        {
            // The event must exist when the delayed spawn runs, which is after the 1.1 seconds
            // below.
            QuestEventManager.Instance.AddEvent(QuestEventDictionary.GetQuestEvent(LoreQuestEvent), 1);
        }
        try
        {
            Settle();
            GameFixture.StartScene("ChersoneseNewTerrain", new Vector3(170f, 39f, 1470f));
            PlayerLoop.Run(1.1f);
        }
        finally
        {
            // The finally block removes the event even if the scene start throws, so the shared
            // quest state does not carry it into other tests.
            QuestEventManager.Instance.RemoveEvent(LoreQuestEvent);
        }

        if (_hasEvent)
        {
            AssertTrainerAt("Lore Walker", new Vector3(177.3f, 39.3f, 1472.1f), "It seems my purpose in this time is complete.");
        }
        else
        {
            Assert.Empty(Trainers());
        }
    }

    [Theory]
    [InlineData("Berg", false)]
    [InlineData("CierzoNewTerrain", true)]
    public void OtherSceneOrRemoteHostSpawnsNothing(string _scene, bool _remoteHost)
    {
        // Settle returns the local player, who is turned into the host's character in the remote
        // case.
        Character host = Settle();
        if (_remoteHost)
        {
            // This client joined the host's world: the host's character is not ours, ours is another.
            host.IsLocalPlayer = false;
            CharacterManager.Instance.SpawnCharacter("Player", true, Vector3.zero);
        }

        SceneManager.LoadScene(_scene);
        // 1.5 seconds passes the one-second spawn delay, so any trainer that was going to spawn
        // would have done so. Berg never has one, and Cierzo would have one for a local host.
        PlayerLoop.Run(1.5f);

        Assert.Empty(Trainers());
    }

    /// <summary>
    /// The caster learns Reveal Soul, as the game's skill, and uses it.
    /// </summary>
    private static void UseRevealSoul(Character _caster)
    {
        // Registers the prefab under this ID so that GenerateItemNetwork can build the skill.
        ResourcesPrefabManager.Instance.AddItemPrefab<Skill>(8200010, "Reveal Soul");
        Item revealSoul = ItemManager.Instance.GenerateItemNetwork(8200010);
        // The skill is learned before it is used, as it would be for a real caster.
        _caster.Inventory.SkillKnowledge.AddItem(revealSoul);
        revealSoul.Use(_caster);
    }

    [Fact]
    public void RevealSoulNearConfluxSummonsSoulMageTwoSecondsLater()
    {
        Settle();
        Character player = GameFixture.StartScene(Conflux, SoulMagePos + new Vector3(49f, 0f, 0f));
        // The caster needs at least one mana point. The zero-point case in the next test summons
        // nothing.
        player.Stats.GiveManaPoint(1);

        UseRevealSoul(player);
        PlayerLoop.Run(1.9f);
        Assert.Empty(Trainers());
        PlayerLoop.Run(0.2f);
        AssertTrainerAt("Mel the Soul Mage", SoulMagePos, "You... you summoned me.");
        // A second cast while the mage exists must not add another trainer. AssertTrainerAt's
        // single-trainer check would catch a duplicate.
        UseRevealSoul(player);
        PlayerLoop.Run(2.1f);

        AssertTrainerAt("Mel the Soul Mage", SoulMagePos, "You... you summoned me.");
    }

    /// <summary>
    /// Each case breaks one condition: 51 units away, the wrong scene, zero mana points, or a
    /// caster that is not the player.
    /// </summary>
    [Theory]
    [InlineData(Conflux, 51f, 1, false)]
    [InlineData("Berg", 0f, 1, false)]
    [InlineData(Conflux, 0f, 0, false)]
    [InlineData(Conflux, 0f, 1, true)]
    public void RevealSoulFarOtherSceneNoManaOrAISummonsNothing(string _scene, float _distance, int _manaPoints, bool _ai)
    {
        Settle();
        Character caster = GameFixture.StartScene(_scene, SoulMagePos + new Vector3(0f, 0f, _distance));
        if (_ai)
        {
            // Replaces the caster with a non-player character at the same spot. The player still
            // exists but does not cast.
            caster = CharacterManager.Instance.SpawnCharacter("Ghost", false, caster.transform.position);
        }
        caster.Stats.GiveManaPoint(_manaPoints);

        UseRevealSoul(caster);
        // 2.5 seconds is well past the two-second summon delay.
        PlayerLoop.Run(2.5f);

        Assert.Empty(Trainers());
    }
}
