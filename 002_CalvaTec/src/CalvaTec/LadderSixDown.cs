/*
 * Declares an empty Unity component with no fields or behaviour.
 */
using UnityEngine;

namespace CalvaTec
{
    internal sealed class LadderSixDown : MonoBehaviour { }
}
