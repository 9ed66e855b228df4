using BubbleGauge.Logic;
using UnityEngine;

namespace BubbleGauge
{
    // Settings snapshot the view reads on each update.
    internal sealed class GaugeSettings
    {
        public BarSize BarSize;
        public float OffsetX;
        public float OffsetY;
        public Color BubbleColor;
        public Color MercuryColor;
        public bool ShowHpNumber = true;
        public bool ShowTimeNumber = true;
        /// <summary>
        /// Used as the HP tick step only when BarSize is Grow; Fixed picks from the view's
        /// ladder.
        /// </summary>
        public float HpPerTick;
        public float HeightPer100Hp;
        public float Scale = 1f;
        public bool LiquidAnimation;
    }
}
