// Stand-in for BepInEx's keyboard shortcut setting: a main key and its modifiers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial struct KeyboardShortcut
    {




    }
}
