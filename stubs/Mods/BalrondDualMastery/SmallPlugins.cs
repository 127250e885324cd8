// Stand-in for the Balrond DualMastery mod: its paired-weapon swing clips, each with its hit event.
using BepInEx;
using UnityEngine;

namespace BalrondDualMastery
{
    [BepInPlugin("balrond.astafaraios.BalrondDualMastery", "BalrondDualMastery", "1.0.0")]
    public partial class Launch : BaseUnityPlugin
    {
        private void Awake()
        {
            Clip("bdm_pair_combo_a", 1.0f, 0.45f);
            Clip("bdm_pair_combo_b", 1.1f, 0.5f);
            Clip("bdm_pair_combo_c", 1.2f, 0.5f);
            Clip("bdm_pair_power", 1.6f, 0.8f);
        }

        private static void Clip(string name, float length, float hit)
        {
            new AnimationClip { name = name, length = length, events = new[] { new AnimationEvent { functionName = "Hit", time = hit } } };
        }
    }
}
