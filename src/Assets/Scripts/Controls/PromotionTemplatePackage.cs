/*
 * Adds nothing to PromotionTemplateControl; it is a separate type with only inherited behaviour.
 */
using UnityEngine.UI;
using UnityEngine;
using TMPro;
using Bellanor;

namespace Bellanor
{
    public class PromotionTemplatePackage : PromotionTemplateControl
    {

    }
}
