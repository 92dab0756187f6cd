/*
 * Declares an internal three-member enum used as a place category.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DebugTeleportNames
{
    /// <summary>
    /// Implicit values are Town 0, Region 1, Dungeon 2, so reordering members changes them.
    /// </summary>
    internal enum Kind { Town, Region, Dungeon }
}
