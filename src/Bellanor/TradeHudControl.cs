/*
 * Forwards Start and OnDestroy to the base Control and adds nothing else.
 */
using UnityEngine;

namespace Bellanor
{
    public class TradeHudControl : Control
    {
        protected override void Start()
        {
            base.Start();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }
    }
}
