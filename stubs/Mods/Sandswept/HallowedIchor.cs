// Stand-in for Sandswept's Hallowed Ichor (Sandswept.Items.Lunars.HallowedIchor, its text effect
// Sandswept.Items.Lunars.FreakyText, and the plug-in Sandswept.Main that hooks the run timer):
// while anyone held the item this run, its hook shakes the timer's text through the effect
// instead of running the game's timer update, and so fails where the HUD has no such effect.
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace Sandswept
{
    public class Main : BaseUnityPlugin
    {
        private void Awake() => Items.Lunars.HallowedIchor.Init();
    }
}

namespace Sandswept.Items.Lunars
{
    public class HallowedIchor
    {
        public delegate void orig_Update(RunTimerUIController self);

        public static bool anyoneHadHallowedIchorThisRun;

        internal static void Init()
        {
            new Hook(typeof(RunTimerUIController).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic),
                typeof(HallowedIchor).GetMethod(nameof(PerformJitterUI), BindingFlags.Static | BindingFlags.NonPublic));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void PerformJitterUI(orig_Update orig, RunTimerUIController self)
        {
            if (!anyoneHadHallowedIchorThisRun)
            {
                orig(self);
                return;
            }
            self.runStopwatchTimerTextController.GetComponent<FreakyText>().Shake(Run.instance.GetRunStopwatch());
        }
    }

    public class FreakyText : MonoBehaviour
    {
        private static readonly System.Random random = new System.Random();
        public float shownSeconds;

        public void Shake(float seconds) => shownSeconds = seconds + (float)(random.NextDouble() * 2 - 1);
    }
}
