using UnityEngine;

namespace DorveDex
{
    // Size mead: a StatusEffect whose ModifySpeed adds its kind's share (SizeMeads.Speed)
    // of the base speed to the character's speed.
    public class SE_ZalneNexSize : StatusEffect
    {
        public int m_kind;

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            // A Speed of 1 leaves speed unchanged. Speed 1.25 with a base of 4 adds 1. The amount
            // is added to speed as it already is.
            speed += baseSpeed * (SizeMeads.Speed(m_kind) - 1f);
        }
    }
}
