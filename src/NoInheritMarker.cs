using UnityEngine;

namespace SummonInheritanceFix
{
    /// <summary>
    /// Opt-out marker for any spawn profile (useful for scripted modded summons).
    ///   var go = Instantiate(someOtherModsSummonPrefab);
    ///   go.AddComponent<SummonInheritanceFix.NoInheritMarker>();
    /// </summary>
    public class NoInheritMarker : MonoBehaviour
    {
    }
}
