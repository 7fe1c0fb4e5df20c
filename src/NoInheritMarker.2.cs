using UnityEngine;

namespace SummonInheritanceFix
{
    // Attached to a master that an inheriting minion summoned. Presence of this component
    // blocks inheritance for that master, which breaks summon -> inheritance -> summon loops.
    public class NoInheritMarker : MonoBehaviour
    {
    }
}
