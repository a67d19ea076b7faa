/*
 * Shows an item-type icon tinted by the hero's rank: S, A, B and C use colors[0] to colors[3], and
 * any other value leaves the tint unchanged.
 */
using UnityEngine;
using UnityEngine.UI;
using Bellanor;

namespace Bellanor
{
    public class DetailHeroItemTypeControl : Control
    {
        public ImageLoader image;
        public Color[] colors;


        public string proficiency
        {
            set
            {
                switch (value)
                {
                    case "S": image.SetColor(colors[0]); break;
                    case "A": image.SetColor(colors[1]); break;
                    case "B": image.SetColor(colors[2]); break;
                    case "C": image.SetColor(colors[3]); break;
                }
            }
        }
    }
}
