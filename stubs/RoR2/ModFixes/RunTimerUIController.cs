// Stand-in for the game's HUD run timer (RoR2.UI.RunTimerUIController, RoR2.UI.TimerText): each
// frame the timer's text shows the run's stopwatch.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.UI
{
    public partial class RunTimerUIController : MonoBehaviour
    {
        public TimerText runStopwatchTimerTextController;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (Run.instance && runStopwatchTimerTextController) runStopwatchTimerTextController.seconds = Run.instance.GetRunStopwatch();
        }
    }

    public partial class TimerText : MonoBehaviour
    {
        public float seconds;
    }
}
