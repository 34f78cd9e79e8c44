/*
 * Holds the string keys the mod looks up elsewhere: SideLoader pack names, an asset bundle name
 * and material names inside it, trainer identifiers grouped by tome, and skill tree identifiers
 * grouped by trainer line. Every value is a public static field rather than a const or readonly,
 * so code anywhere can reassign it at runtime, and later readers see the new value. VFXManager
 * copies the pack, bundle and purple material names into its own static fields once, when that
 * class first initialises, so a change made after that does not reach it.
 */
using SideLoader;
using UnityEngine;

namespace DraveZa
{
    /// <summary>
    /// Pack and bundle names passed to SideLoader lookups such as SL.GetSLPack. Five of these
    /// fields hold the same pack name, so a lookup through any of them reaches one pack, while
    /// testSLPack names a different one.
    /// </summary>
    public static class SLPackIDs
    {
        public static string mainSLPack = "valraria TrainersOfSelrerex";
        public static string madSLPack = "valraria TrainersOfSelrerex";
        public static string apotSLPack = "valraria TrainersOfSelrerex";
        public static string gossipSLPack = "valraria TrainersOfSelrerex";
        public static string ascendSLPack = "valraria TrainersOfSelrerex";
        public static string testSLPack = "valraria LoreTest";
        /// <summary>
        /// madBundle is a key into the pack's AssetBundles dictionary, and the two material names
        /// are asset keys loaded from that bundle.
        /// </summary>
        public static string madBundle = "iggyvfx";
        public static string madAstralMatPurple = "AstralMaterial";
        public static string madAstralMatRed = "AstralMaterial2";
    }

    /// <summary>
    /// Trainer identifiers, grouped by the tome each trainer line belongs to; the grand armorer and
    /// gossip lines have one entry per region.
    /// </summary>
    public static class TrainerIDs
    {
        // grand armorer - first tome
        public static string grandCierzo = "jalrivan.trainer.cierzo.apothecary";
        public static string grandBerg = "jalrivan.trainer.berg.apothecary";
        public static string grandLevant = "jalrivan.trainer.levant.apothecary";
        public static string grandMonsoon = "jalrivan.trainer.monsoon.apothecary";
        public static string grandHarmattan = "jalrivan.trainer.harmattan.apothecary";

        // gossip - second tome
        public static string gossipCierzo = "jalrivan.cierzo.gossip";
        public static string gossipBerg = "jalrivan.berg.gossip";
        public static string gossipLevant = "jalrivan.levant.gossip";
        public static string gossipMonsoon = "jalrivan.monsoon.gossip";
        public static string gossipHarmattan = "jalrivan.harmattan.gossip";

        // whisperer - third tome
        public static string whisperMystery = "jalrivan.madwhisper.mystery";
        public static string whisperMain = "jalrivan.madwhisper.basic";
        public static string whisperUpgrade1 = "jalrivan.madwhisper.upgrader.1";
        public static string whisperUpgrade2 = "jalrivan.madwhisper.upgrader.2";
        public static string whisperUpgrade3 = "jalrivan.madwhisper.upgrader.3";
        public static string whisperUpgrade4 = "jalrivan.madwhisper.upgrader.4";
        public static string whisperUpgrade5 = "jalrivan.madwhisper.upgrader.5";
        public static string whisperSecret1 = "jalrivan.madwhisper.special.1";

        // soul mage - fourth tome
        public static string soulMage = "jalrivan.trainer.soulmage";

        // spellslinger - fourth tome
        public static string spellslingLevant = "jalrivan.trainer.levant.spellslinger";
        public static string spellslingHarmattan = "jalrivan.trainer.harmattan.spellslinger";
        public static string spellslingMontcalm = "jalrivan.trainer.montcalm.gun";

        // lorewalker - fifth tome
        public static string loreWalker = "jalrivan.trainer.lorewalker";
        public static string loreWalkerIntro = "jalrivan.trainer.lorewalker.intro";

    }

    /// <summary>
    /// Skill tree identifiers. Most of them pair with a trainer entry in TrainerIDs by region or
    /// step, while the whisperer line lists two special trees against one special trainer.
    /// </summary>
    public static class TreeIDs
    {
        // soul mage,
        public static string treeSoulMage = "jalrivan.tree.soulmage";

        // spellslinger
        public static string treeLevantSpells = "jalrivan.tree.levant.spellslinger";
        public static string treeHarmattanSpells = "jalrivan.tree.harmattan.spellslinger";
        public static string treeMontcalmGun = "jalrivan.tree.montcalm.spellslinger";

        // grand armorer,
        public static string treeGrandCierzo = "jalrivan.tree.cierzo.apothecary";
        public static string treeGrandBerg = "jalrivan.tree.berg.apothecary";
        public static string treeGrandLevant = "jalrivan.tree.levant.apothecary";
        public static string treeGrandMonsoon = "jalrivan.tree.monsoon.apothecary";
        public static string treeGrandHarmattan = "jalrivan.tree.harmattan.apothecary";

        // gossip,
        public static string treeGossipCierzo = "jalrivan.tree.cierzo.selfdefence";
        public static string treeGossipBerg = "jalrivan.tree.berg.selfdefence";
        public static string treeGossipLevant = "jalrivan.tree.levant.selfdefence";
        public static string treeGossipMonsoon = "jalrivan.tree.monsoon.selfdefence";
        public static string treeGossipHarmattan = "jalrivan.tree.harmattan.selfdefence";

        // whisperer,
        public static string treeWhispMystery = "jalrivan.tree.whisperer.mystery";
        public static string treeWhispMain = "jalrivan.tree.whisperer.main";
        public static string treeWhispUpgrade1 = "jalrivan.tree.whisperer.upgrade1";
        public static string treeWhispUpgrade2 = "jalrivan.tree.whisperer.upgrade2";
        public static string treeWhispUpgrade3 = "jalrivan.tree.whisperer.upgrade3";
        public static string treeWhispUpgrade4 = "jalrivan.tree.whisperer.upgrade4";
        public static string treeWhispUpgrade5 = "jalrivan.tree.whisperer.upgrade5";
        public static string treeWhispSpecial1 = "jalrivan.tree.whisperer.special1";
        public static string treeWhispSpecial2 = "jalrivan.tree.whisperer.special2";

        // lore walker
        public static string treeLoreWalker = "jalrivan.tree.lorewalker";
        public static string treeLoreWalkerIntro = "jalrivan.tree.lorewalker.intro";
    }
}
