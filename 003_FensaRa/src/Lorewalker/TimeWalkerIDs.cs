/*
 * Shared identifiers link skills to status effects: the integers are skill item IDs and the
 * strings are status effect identifier names. PlagueManager compares names by equality in
 * PlagueEffects and by substring elsewhere, so editing a string changes which effects match.
 * LorePlagues pairs each plague cast skill with the effect it applies, and both the pandemic
 * spread and plague clearing walk it.
 */
using System.Collections.Generic;

namespace Lorewalker
{
    internal static class TimeWalkerIDs
    {
        // Lexicon
        public static int intLexicon = 8205170;

        // SKILLS
        // Lore
        public static int alterTimeID = -2121;
        public static int timestealID = -2122;
        public static int fastForwardID = -2123;
        public static int timelineID = -2124;
        public static int plaguesPlus = -2125;
        public static int stasisID = -2126;
        public static int rewindID = -2127;
        public static int pandemicID = -2128;

        // Other
        public static int hideID = -2136;

        // PLAGUES
        public static int castPlagueTimeID = -2129;
        /// <summary>
        /// Each plague name is compared with == in PlagueEffects, so it must match the effect's
        /// identifier exactly, including case.
        /// </summary>
        public static string TimePlagueAcooldown = "PlagueATime";
        public static int castPlagueWeakID = -2130;
        public static string TimePlagueBweakness = "PlagueBWeak";
        public static string weaknessEffect = "WeaknessEffect";
        public static int castPlagueBurnoutID = -2131;
        public static string TimePlagueCburnout = "PlagueCBurnout";
        /// <summary>
        /// The level of this effect sets burnout damage per tick.
        /// </summary>
        public static string plagueBurnoutTracker = "BurnoutTracker";
        public static int castPlagueStabilityID = -2132;
        public static string TimePlagueDstability = "PlagueDStability";
        public static int castPlagueStunID = -2133;
        public static string TimePlagueEstun = "PlagueEStun";

        // Effects
        public static string slowTimeEffect = "SlowTimeEffect";
        /// <summary>
        /// Matched as a substring of a damage source ID, so any source ID containing it is handled
        /// as a plague.
        /// </summary>
        public static string TimePlagueFamily = "Plague";
        public static string paralyseTimeEffect = "ParalyseTime";
        public static string pandemicEffect = "PandemicEffect";

        // Timelines
        public static string activeTimelineEffect = "ActiveTimeline";
        public static string timeline1Haste = "timeline1haste";
        public static string timeHasteBuff = "timeHasteBuff";
        public static string timeline2Plague = "timeline2plague";
        public static string timeline3Survival = "timeline3survive";
        public static string surviveSlow = "SurviveSlow";

        // Rewind
        public static string alterTimeTracker = "AlterTimeTracker";
        public static string rewindEffect = "RewindEffect";
        public static string forwardEffect = "ForwardEffect";






        /// <summary>
        /// The keys are checked against the player's learned skills during pandemic spread, and the
        /// values are the effect names that are applied or cleared; all five plagues appear here.
        /// </summary>
        public static Dictionary<int, string> LorePlagues = new Dictionary<int, string>()
        {
            { castPlagueTimeID, TimePlagueAcooldown },
            { castPlagueWeakID, TimePlagueBweakness },
            { castPlagueBurnoutID, TimePlagueCburnout },
            { castPlagueStabilityID, TimePlagueDstability },
            { castPlagueStunID, TimePlagueEstun }
        };

        /// <summary>
        /// Holds eleven skill IDs: the six lore skills other than timesteal and plaguesPlus, plus
        /// the five plague casts. hideID is not included.
        /// </summary>
        public static List<int> LorewSkills = new List<int>
        {
            alterTimeID,
            fastForwardID,
            timelineID,
            stasisID,
            rewindID,
            pandemicID,
            castPlagueTimeID,
            castPlagueWeakID,
            castPlagueBurnoutID,
            castPlagueStabilityID,
            castPlagueStunID
        };
    }
}
