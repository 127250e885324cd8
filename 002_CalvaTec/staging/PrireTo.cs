// Build staging only: other parts' own classes that PrireTo (ModSplit, ArchTabTest, ModLabelsTest) reads,
// until their files come in. Each entry goes when the file that declares it comes into the build.
using System.Collections.Generic;
using UnityEngine;

