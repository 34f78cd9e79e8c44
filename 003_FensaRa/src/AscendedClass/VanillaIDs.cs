/*
 * Holds the shared ID and tuning constants that the class code looks up by name: integer item IDs,
 * status identifier strings and balance numbers, grouped into one static class per topic. Every
 * field is public static but not readonly or const, so any code in the assembly reads the current
 * value and could also change it at runtime. MagesExtrasManager's Item.Use prefix compares an
 * item's ItemID with VanillaIDs.revealSoulID to decide whether to try the soul trainer summon.
 */
namespace AscendedClass
{
    /// <summary>
    /// Holds positive item IDs, unlike SoulMageIDs and SpellslingerIDs below, whose item IDs are
    /// all negative.
    /// </summary>
    internal static class VanillaIDs
    {
        public static int conjureID = 8100150;
        /// <summary>
        /// Compared with Item.ItemID in MagesExtrasManager's Item.Use prefix; a match, together
        /// with the mana, scene and distance checks there, starts the soul trainer spawn coroutine.
        /// </summary>
        public static int revealSoulID = 8200010;
        public static int sparkID = 8200040;
        public static int ruptureID = 8201011;
        public static int basicPistolID = 5110100;
        public static int baseShotID = 8200600;
        public static int baseBulletID = 4400080;
        public static int featherDodgeID = 8205130;
        public static int acrobaticsID = 8205450;
        /// <summary>
        /// These three run consecutively from 250 to 252, so a new entry in the same group would
        /// take the next free number.
        /// </summary>
        public static int frostBulletID = 250;
        public static int bloodBulletID = 251;
        public static int shatterBulletID = 252;
    }

    /// <summary>
    /// Item IDs here run from -2100 down to -2109 in steps of one; SpellslingerIDs carries on at
    /// -2110, so the two ranges never overlap and a new soul mage item must not reuse a number from
    /// either block.
    /// </summary>
    internal static class SoulMageIDs
    {
        //item_ids
        public static int transfusionID = -2100;
        public static int soulbindID = -2101;
        public static int equilibriumID = -2102;
        public static int soulShatterID = -2103;
        public static int collectorID = -2104;
        public static int drainSoulID = -2105;
        public static int soulShapeID = -2106;
        public static int soulTapID = -2107;
        public static int soulgemID = -2108;
        public static int soulstormID = -2109;

        //statuses
        public static string ascensionStatusID = "TransfusionStatus";
        /// <summary>
        /// Status fields are identifier-name strings rather than numbers, so a match depends on
        /// exact spelling and case.
        /// </summary>
        public static string shatterMarkID = "ShatterMark";
        public static string shatterRecoverID = "ShatterRecover";
        public static string shatterRegenID = "ShatterRegen";
        public static string soulstormStatusID = "SoulstormAura";
        public static string drainingEnemyAuraID = "DrainEnemyAura";
        public static string soulshapeAuraID = "SoulshapeAura";
        public static string soulstormSourceID = "com.jalrivan.soulstormaura";
        //spell passives
        public static string soulstonedID = "Soulstoned";
        public static string soulmendingID = "SoulMending";
        public static string soulforcerID = "SoulForcer";
        public static string unstableSoulID = "UnstableSoulLv";
        public static string soulCaptorID = "SoulCaptor";
        public static string ManaTapID = "ManaTap";
        public static string ManaLimitID = "manaLimit";


    }

    /// <summary>
    /// Item IDs from -2110 to -2119 follow on from SoulMageIDs; lawmenNote has no ID suffix in its
    /// name but sits in the same numbered sequence.
    /// </summary>
    internal static class SpellslingerIDs
    {
        public static int blinkID = -2110;
        public static int lawmenNote = -2111;
        public static int luckyStrikeID = -2112;
        public static int hotStreakID = -2113;
        public static int quickDrawID = -2114;
        public static int clarityID = -2115;
        public static int critAdjustID = -2116;
        public static int leylineBulletsID = -2117;
        public static int spellbindID = -2118;
        public static int boltDrawID = -2119;

        //statuses
        public static string streakBuffID = "HotStreak";
        public static string clearcastBuffID = "Clearcast";
        public static string gunNerferID = "GunNerfer";
        public static string gunReloaderID = "Reloader";
        public static string magiBlastID = "MagiBlast";
        public static string magiStatusID = "MagiStatus";
        public static string teleportID = "BlinkStatus";
        public static string boltFatigueID = "BoltFatigue";
        public static string arcaneBuffID = "ArcaneShotAura";
        public static string spellboundAuraID = "Spellbound";
        public static string boundNormalID = "BoundNormal";
        public static string boundFrostID = "BoundFrost";
        public static string boundBloodID = "BoundBlood";
        public static string boundShatterID = "BoundShatter";
        public static string boundElectricID = "BoundElectric";
        public static string teleportAttackID = "BlinkAttackFX";
    }

    /// <summary>
    /// Tuning numbers for the soul mage, each kept in a single static field, so changing one here
    /// changes it for every reader at once; soulGemLimit1 and soulGemLimit2 are ints while the rest
    /// are floats.
    /// </summary>
    internal static class SoulBalance {
        public static float revealSoulManaRestore = 60f;
        public static float manaShieldMult = 2f;
        public static float smallShieldMult = 2f;
        public static float tapShieldMult = 1.8f;
        public static float shapeDmgMult = 0.2f;
        public static float shatterCost = 50f;
        public static float drainManaCap = 20f;
        public static float tapManaCap = 100f;
        public static float soulstormRestore = 4f;
        public static float soulstormDamage = 2f;
        public static int soulGemLimit1 = 10;
        public static int soulGemLimit2 = 20;
    }

    /// <summary>
    /// Chances marked % are whole-number percentages; the player and AI versions sit in separate
    /// fields so each side can be tuned alone.
    /// </summary>
    internal static class SpellslingerBalance
    {
        public static int luckyStrikeCritChance = 10; //%
        public static int luckyStrikeCritChanceAI = 10; //ai can't handle my ritual
        public static int streakBonusChance = 10; //%
        public static int critAdjustmentBonus = 50; //flat crit chance bonus
        public static int baseCritChance = 10; //flat 10% like mage twin blades for the player
        public static int baseCritChanceAI = 20; //flat 20% crit chance on bullets for AI as ofc they can't do special ability rotations
        public static int quickDrawCost = 14;
        public static int leylineBulletsCost = 8;
        public static int boltRushCost = 6;
        public static int boltDrawCost = 3;
        public static float botCritMult = 1.5f;
        public static float quickDrawMult = 0.4f; //extra damage for causing a magi blast
    }
}
