using UnityEngine.UI;
using UnityEngine;
using TMPro;
using Bellanor;
using DG.Tweening;

namespace Bellanor
{
    public class PromotionTemplateWebLink : PromotionTemplateControl
    {
        
    }
}
