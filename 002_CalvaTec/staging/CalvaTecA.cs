// Build staging only (part CalvaTecA): other parts' own classes that its files call, until their files come in.
using System;
using UnityEngine;

namespace SelvaVo
{
    // AutoTest.cs
    internal static partial class AutoTest
    {
        internal static bool KeepInventory;
    }
}
