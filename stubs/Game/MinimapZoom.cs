// Stand-in for the game's minimap zoom property that the minizoom self-test sets (clamped as the large map's is).
using UnityEngine;

public partial class Minimap
{
    public float SmallZoom { get { return m_smallZoom; } set { m_smallZoom = Mathf.Clamp(value, m_minZoom, m_maxZoom); } }
}
