/*
 * Declares three internal enums of choices, one in the TelveTra namespace and two in CalvaTec,
 * with no other logic.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace TelveTra
{
    internal enum DrinkLook
    {
        /// <summary>
        /// As the first member, None has value zero, so it is the default for an uninitialized
        /// DrinkLook.
        /// </summary>
        None,
        Ale,
        Spritz,
        Wraith,
        Grog,
        Moonshine,
    }
}

namespace CalvaTec
{
    internal enum PathGround
    {
        Untamed,
        Dirt,
        Paved,
        Cultivated,
        Floor,
    }

    internal enum WeaponKeyAct
    {
        None,
        Vanilla,
        Pick,
        Tap,
        Hold,
    }
}
