// Stand-in for the game's run, stage and application objects (RoR2.Run, RoR2.Stage,
// RoR2.RoR2Application): the events every job hangs off.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class Run : MonoBehaviour
    {
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;

        public static Run instance { get; private set; }

        public int stageClearCount;
        private float startTime;

        /// <summary>
        /// This stub counts plain Time.time since Start, while the game's run stopwatch can be
        /// paused.
        /// </summary>
        public float GetRunStopwatch() => Time.time - startTime;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake() => instance = this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            startTime = Time.time;
            onRunStartGlobal?.Invoke(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy()
        {
            onRunDestroyGlobal?.Invoke(this);
            if (instance == this) instance = null;
        }
    }

    public partial class Stage : MonoBehaviour
    {
        public static event Action<Stage> onStageStartGlobal;

        public static Stage instance { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            instance = this;
            onStageStartGlobal?.Invoke(this);
        }
    }

    public partial class RoR2Application : MonoBehaviour
    {
        public static event Action onUpdate;
        public static event Action onFixedUpdate;
        public static event Action onLateUpdate;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update() => onUpdate?.Invoke();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate() => onFixedUpdate?.Invoke();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate() => onLateUpdate?.Invoke();
    }
}
