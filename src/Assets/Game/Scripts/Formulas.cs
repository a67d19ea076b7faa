using UnityEngine;

namespace Bellanor
{
    // Scene object that Game.Init looks up (Game.instance.formulas); it holds no formula the code calls.
    public class Formulas : MonoBehaviour
    {
    }
}
