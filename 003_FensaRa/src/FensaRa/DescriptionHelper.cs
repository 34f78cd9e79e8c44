using HarmonyLib;

namespace FensaRa
{
    internal static class DescriptionHelper
    {
        // this method is invoked after the item description is modified (known as Description in the Item code)
        public delegate void DescriptionModifier(Item item, ref string description);
        /// <summary>
        /// Starts as an empty lambda so the postfix can always invoke it without a null check.
        /// Handlers are added with +=.
        /// </summary>
        public static DescriptionModifier OnDescriptionModified = (Item item, ref string description) => { };

        [HarmonyPatch(typeof(Item), "Description", MethodType.Getter)]
        public class Item_Description
        {
            /// <summary>
            /// Runs after the Description getter, so handlers edit the finished text through
            /// __result.
            /// </summary>
            [HarmonyPostfix]
            public static void Prefix(Item __instance, ref string __result)
            {
                OnDescriptionModified(__instance, ref __result);
            }
        }

    }

}
