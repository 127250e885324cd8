// Build staging only (part CalvaTec C): own classes of other parts' folders that this part's files call.
// Each entry goes when the file that declares it comes into the build.
using System.Collections.Generic;
using UnityEngine;

