using UnityEngine;

namespace MadDelayedDamage
{
    /// <summary>
    /// Added by the plugin beside the other Whisperer managers; it holds no behaviour of its own.
    /// </summary>
    public class MadDamageManager : MonoBehaviour
    {
    }
}
