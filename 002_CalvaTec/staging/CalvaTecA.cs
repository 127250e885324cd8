// Build staging only (part CalvaTecA): other parts' own classes that its files call, until their files come in.
using System;
using UnityEngine;

