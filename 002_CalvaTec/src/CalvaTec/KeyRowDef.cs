/*
 * Holds the settings of one key row as plain internal fields with no behaviour of their own, so
 * any code that builds or reads a row sets and reads these fields directly.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CalvaTec
{
    /// One key row in the tool.
    internal sealed class KeyRowDef
    {
        internal string Id;
        internal string Label;
        internal string Guid;
        internal string Section;
        internal string Key;
        internal string Pack;
        internal bool Main;
        internal bool Hold;
        internal bool Restart;
        internal string TextKey;
        internal string FieldType;
        internal string FieldName;
        internal string VisSection;
        internal string VisKey;
        internal int VisMin;
    }
}
