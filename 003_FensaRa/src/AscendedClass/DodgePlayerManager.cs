using UnityEngine;

namespace AscendedClass
{
    /// <summary>
    /// Added by the plugin beside the other managers; the dodge itself is handled by the patches in
    /// MagesDamageManager.
    /// </summary>
    public class DodgePlayerManager : MonoBehaviour
    {
    }
}
