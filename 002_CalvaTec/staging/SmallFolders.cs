// Build staging only (SmallFolders): other parts' classes that the small folders call, until their files come in.
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;


