/*
 * Bundles three control values, thrust, turn and rise, into one small value type.
 */
using UnityEngine;
using Garrito.Universe;

namespace Garrito.Ocean
{
    public struct OceanAxes
    {
        public float Thrust, Turn, Rise;
        public OceanAxes(float thrust, float turn, float rise) { Thrust = thrust; Turn = turn; Rise = rise; }
    }
}
