/*
 * Gives names to integer identifiers for effects, items, skills and skill upgrades, and declares
 * the two static classes that other files import with using static.
 */
using BepInEx;
using HarmonyLib;
using SideLoader;
using System;
using UnityEngine;
using static DraveZa.MiscExtensions;
using static DraveZa.CodeHandler;
using static UnityEngine.Random;
using DraveZa;

namespace DraveZa
{
        public enum WEffects
        {
            EnemyHealing = 0,
            Mortality = 1
        }

        public enum WItems
        {
            WhisperSkull = -2049,
            SkullPassive = -2050
        }

        /// <summary>
        /// NONE is the only zero value here; every real skill has a negative identifier.
        /// </summary>
        public enum WSkills
        {
            NONE = 0,
            Pathway = -2001,
            BreakDelay = -2002,
            BreakSpeed = -2003,
            SupressPain = -2004,
            Purify = -2007,
            applyMadness = -2010,
            upgraderQ = -2020,
        }

        /// <summary>
        /// Draws from the same -2001 to -2020 range as WSkills without reusing any of its values,
        /// so a number names at most one of the two.
        /// </summary>
        public enum WUpgrades
        {
            painPlus = -2005,
            painEther = -2006,
            purShield = -2008,
            purCleanse = -2009,
            drainMadness = -2011,
            expellMadness = -2012,
            extremism = -2013,
            absorbStamina = -2014,
            shareMadness = -2017,
            desperation = -2018,
            secretEffect1 = -2015,
            secretEffect2 = -2016
        }

        public static class CodeHandler { }

        public static class MiscExtensions { }

}
