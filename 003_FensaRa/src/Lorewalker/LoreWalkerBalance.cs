namespace Lorewalker
{
    internal static class LoreWalkerBalance
    {
        // Chance % to avoid being hit/damaged in Survival timeline
        public static int survTAvoidChance = 15;

        // Time cost of Fast Forward casts
        public static int fastForwardCost = 5;

        // CD reduction on Rewind hit
        public static int rewindCDredux = 15;

        // CD gain per tick on Time Plague
        public static float plagueCDrestore = 0.5f;

        // Multiplier for plague effects in Timeline
        public static int timelinePlagueMult = 2;

        // Stability Drain multiplier in Timeline
        public static float stabPlagueMult = 1.5f;

        // Stability Drain amt on Stab plague
        public static float plagueStabilityDrain = 15f;

        // Burnout lifetime reset - uses Remaining duration
        public static int burnoutDuration = 6;

        // Stun chance
        public static int plagueStunChance = 3;

        // Slow debuff duration and amt
        public static int slowTimeDuration = 4;
        public static float slowTimeAmount = 0.7f;

        // Paralyse Field duration
        public static int ParalyseDuration = 6;
    }
}
