// Build staging only: other parts' own classes that the drinks and ships folders call, until their files come in.
using System;
using System.Collections.Generic;
using UnityEngine;

