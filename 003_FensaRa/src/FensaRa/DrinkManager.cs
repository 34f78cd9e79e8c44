using UnityEngine;

namespace FensaRa
{
    /// <summary>
    /// Item, skill and status IDs of the apothecary brews, read by CraftManager from the same
    /// GameObject. Recipes use -2501 to -2509, their results -2511 to -2519.
    /// </summary>
    public class DrinkManager : MonoBehaviour
    {
        public static DrinkManager Instance;

        internal void Awake()
        {
            Instance = this;
        }

        // recipes
        public int craftBorrowed = -2501;
        public int craftLeechID = -2502;
        public int craftCooldownID = -2503;
        public int craftImbueID = -2504;
        public int craftaPotID = -2505;
        public int craftPierceID = -2506;
        public int craftmaxhealthID = -2507;
        public int craftImpactID = -2508;
        public int craftBurstID = -2509;

        // results, in the same order as their recipes
        public int tonicBorrowed = -2511;
        public int flaskLeechID = -2512;
        public int flaskCooldownID = -2513;
        public int oilImbueID = -2514;
        public int instaPotID = -2515;
        public int oilPierceID = -2516;
        public int maxHealthPotID = -2517;
        public int flaskImpactID = -2518;
        public int oilBurstID = -2519;

        /// <summary>
        /// Passive skill that gives the 1 in 5 chance of a bonus copy.
        /// </summary>
        public int bonusCraftID = -2520;
        public int emptyVialID = -2521;

        /// <summary>
        /// Status that blocks the instant potion while it is on.
        /// </summary>
        public string instaPotCDID = "InstaPotCooldown";
    }
}
