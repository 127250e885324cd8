/*
 * Holds the tunable values of the ship load rules as plain mutable fields, with no defaults set or
 * validation done here, so whatever fills them must supply every value.
 */
using System;
using System.Collections.Generic;

namespace FentaRix
{
    /// <summary>Every tunable of the ship load rules.</summary>
    internal sealed class Cfg
    {
        internal bool Enabled;
        internal bool DeckItems;
        internal float EmptyBonus;
        internal float MaxFactor;
        internal float Floor;
        internal float ArmorShare;
        internal float ShieldsShare;
        internal float TentShare;
        internal float CargoShare;
        internal float AnchorShare;
        internal float OarsRowSpeed;
        internal float OarsRowSteer;
        internal float OarsCrewSteer;
        internal float OarsCrewCap;
        internal float RopesSailSpeed;
        internal float RopesSailSteer;
        internal float CrewRowSpeed;
        internal float CrewSailSpeed;
        internal float CrewSteer;
        internal float SpeedPower;
        internal float SteerPower;
        internal float DamageAtMax;
        internal float DamageOverload;
        internal float DamageCap;
        internal float StabAtMax;
        internal float StabOverload;
        internal float StabMaxCut;
        internal float HeelAtMax;
        internal float HeelOverload;
        internal float HeelMaxRise;
        /// <summary>
        /// Per-name number arrays, looked up regardless of letter case, so differently cased keys
        /// collide.
        /// </summary>
        internal readonly Dictionary<string, float[]> Limits = new Dictionary<string, float[]>(StringComparer.OrdinalIgnoreCase);
    }
}
