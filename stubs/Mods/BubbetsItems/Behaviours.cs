// Stand-in for Bubbets Items' extra health-bar segments (BubbetsItems.Behaviours
// .ExtraHealthBarSegments.BarData) and Eternal Slug's segment (EternalSlug.SlugData), whose style
// reading was written for the game before 1.5.0.
using RoR2;

namespace BubbetsItems.Behaviours
{
    public class ExtraHealthBarSegments
    {
        public abstract class BarData
        {
            public HealthBar Bar;

            // The style the segment is drawn with, set by UpdateInfo.
            public HealthBarStyle.BarStyle style;

            public abstract HealthBarStyle.BarStyle GetStyle();

            public void UpdateInfo() => style = GetStyle();
        }
    }
}

namespace BubbetsItems.Items.BarrierItems
{
    public class EternalSlug
    {
        public class SlugData : Behaviours.ExtraHealthBarSegments.BarData
        {
            // Reads the field HealthBar.style, which game 1.5.0 made a property, so this throws
            // there.
            public override HealthBarStyle.BarStyle GetStyle()
            {
                var vanilla = (HealthBarStyle)typeof(HealthBar).GetField("style").GetValue(Bar);
                var style = vanilla.barrierBarStyle;
                style.sizeDelta = vanilla.lowHealthOverStyle.sizeDelta;
                return style;
            }
        }
    }
}
