/*
 * Holds the shared numbers and names for the Shinobi skills. These are the item IDs of the
 * ninjutsu skill, three mudras and chakra leech, the status identifier of the active jutsu, and a
 * mudra-to-effect-name map that the mudra manager reads, plus one balance value.
 */
using DraveZa;
using SideLoader;
using System.Collections.Generic;

namespace Shinobi
{
    public static class ShinobiIDs
    {
        // Mudras
        public static int ninjutsuID = -2141;

        public static int MudraTen = -2142;
        public static int MudraChi = -2143;
        public static int MudraJin = -2144;
        public static int chakraLeech = -2145;

        public static string activeJutsu = "ActiveJutsu";

        /// <summary>
        /// The mudra manager looks up effect names by these keys, and its patch checks added
        /// statuses against these values.
        /// </summary>
        public static Dictionary<int, string> Mudras = new Dictionary<int, string>()
        {
            { MudraTen, "MudraTenEffect" },
            { MudraChi, "MudraChiEffect" },
            { MudraJin, "MudraJinEffect" },
        };
    }
    public static class ShinobiBalance
    {
        public static float chakraLeechBonus = 10;
    }
}
