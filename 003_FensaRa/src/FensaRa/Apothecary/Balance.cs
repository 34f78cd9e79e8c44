/*
 * Holds tunable values for the apothecary code: a string key for the borrow effect and a cost
 * multiplier.
 */
using UnityEngine;
using HarmonyLib;
using BepInEx;
using static DraveZa.CodeHandler;
using static DraveZa.MiscExtensions;
using SideLoader;
using DraveZa;

namespace FensaRa.Apothecary
{
    internal static class ApothecaryIDs
    {
        public static string borrowEffectID = "ManaBorrowEffect";
    }

    internal static class ApothecaryBalance
    {
        public static float borrowCostMult = 4;
    }
}
