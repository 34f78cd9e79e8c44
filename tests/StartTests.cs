/*
 * Checks that plugin startup, already run once by the shared "Game" fixture, left all of its
 * effects in place: the log lines, the manager components, the applied Harmony patches, the filled
 * custom-attribute tables, the pack templates and the shape of specific prefabs. None of the tests
 * set anything up, so each one reads state that the fixture's single load created. The two smaller
 * tests check each class's singleton and the log line it writes when it wakes.
 */
using System;
using System.Linq;
using CustomAttributes;
using DraveZa;
using FensaRa;
using HarmonyLib;
using SideLoader;
using TrainersOfSelrerex;
using Xunit;

[Collection("Game")]
public class StartTests
{
    /// <summary>
    /// Reads the backing field of a field-like event by reflection, because code outside the class
    /// cannot read the event itself. The result is null when nothing is subscribed.
    /// </summary>
    private static Delegate EventHandlers(object owner, string eventName)
    {
        return (Delegate)AccessTools.Field(owner.GetType(), eventName).GetValue(owner);
    }

    [Fact]
    public void PluginStartsManagersPatchesAttributesAndPacks()
    {
        Assert.Contains("Trainers of Selrerex awake", GameFixture.Logs);
        Assert.Contains("Trainers of Selrerex - Loaded", GameFixture.Logs);

        Type[] managers = { typeof(LocalsManager), typeof(DrinkManager), typeof(FlowManager), typeof(PastSelf.PastManager), typeof(CraftManager),
            typeof(HeavyManager), typeof(AscendedClass.DodgePlayerManager), typeof(MadDelayedDamage.MadDamageManager), typeof(WhispererClass.MadExtrasManager),
            typeof(WhispererClass.MadQuestManager), typeof(AscendedClass.MagesDamageManager), typeof(AscendedClass.MagesExtrasManager) };
        foreach (Type manager in managers)
        {
            // GetComponent(Type) returns null when the component is absent, so each manager must
            // sit on the plugin's own GameObject.
            Assert.NotNull(Plugin.Instance.GetComponent(manager));
        }

        // Patch classes are found only by a HarmonyPatch attribute on the class itself (inherit
        // false).
        var patchClasses = typeof(Plugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Any());
        // Collects the declaring types of every prefix, postfix and finalizer registered under the
        // plugin's Harmony ID. Transpilers are not gathered, so a class holding only a transpiler
        // would be reported as not applied.
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers))
            .Where(patch => patch.owner == "com.jalrivan.trainersofaurai").Select(patch => patch.PatchMethod.DeclaringType);
        // Set difference: any patch class with no applied patch under that ID is left over and is
        // named in the failure.
        Assert.Empty(patchClasses.Except(applied));

        Assert.Equal(15f, CustomAttributeHelper.StatusAvoidance["timeline3survive"]);
        Assert.Equal(10f, CustomAttributeHelper.PassiveCritRate[-2112]);
        Assert.Equal(10f, CustomAttributeHelper.PassiveSelfCrit[-2112]);
        Assert.Equal(10f, CustomAttributeHelper.StatusCritRate["HotStreak"]);
        Assert.True(CustomAttributeHelper.StatusCritCanceler.ContainsKey("Reloader"));
        Assert.Equal(50f, CustomAttributeHelper.PassiveCritScaling[-2116]);
        // The handler is matched by its method name, so renaming avoidRewind breaks this check.
        Assert.Contains(EventHandlers(CustomAttributesBase.Instance, "OnCharacterAvoidEvent").GetInvocationList(), d => d.Method.Name == "avoidRewind");

        SLPack pack = SL.GetSLPack(SLPackIDs.mainSLPack);
        Assert.Equal(20, pack.CharacterTemplates.Count);
        // Each of the 20 templates must have at least one OnSpawn subscriber, which is what makes
        // the delegate non-null.
        Assert.All(pack.CharacterTemplates.Values, template => Assert.NotNull(EventHandlers(template, "OnSpawn")));

        var ninjutsu = (LevelAttackSkill)ResourcesPrefabManager.Instance.GetItemPrefab(-2141);
        Assert.Equal(7, ninjutsu.m_skillStages.Length);
        // Enumerable.Range(1, 7) gives NinjutsuIcon1 to NinjutsuIcon7, compared in stage order.
        Assert.Equal(Enumerable.Range(1, 7).Select(i => "NinjutsuIcon" + i), ninjutsu.m_skillStages.Select(s => s.StageIcon.name));
        Assert.Equal(new[] { Character.SpellCastType.Sorcery, Character.SpellCastType.NinjaIce, Character.SpellCastType.Corrupt, Character.SpellCastType.Rain,
            Character.SpellCastType.FireAimed, Character.SpellCastType.AncientIce, Character.SpellCastType.FireSelf }, ninjutsu.m_skillStages.Select(s => s.StageAnim));

        var quest = (Quest)ResourcesPrefabManager.Instance.GetItemPrefab(-2061);
        Assert.Equal("Mad Calling", quest.Name);
        // The nine signatures match the objectives that WhispererTests walks through: a, b, c, d1
        // to d5, and e.
        Assert.Equal(9, quest.m_questProgress.m_logSignatures.Length);
    }

    [Fact]
    public void WhispererClassAwakes()
    {
        Assert.NotNull(WhispererClass.WhispererBaseClass.Instance);
        Assert.Contains("Whisperer Class=> killing old versions", GameFixture.Logs);
    }

    [Fact]
    public void AscendedClassAwakes()
    {
        Assert.NotNull(AscendedClass.AscendedBaseClass.Instance);
        Assert.Contains("Ascended Classkilling old versions", GameFixture.Logs);
    }
}
