using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CompatShield
{
    /// <summary>
    /// Feeds the lag tracer its ticks: every Update with the unscaled frame
    /// time, every FixedUpdate, and the end of every frame.
    /// </summary>
    public class LagTracerTicker : MonoBehaviour
    {
        void Update() => LagTracer.Frame(Time.unscaledDeltaTime);
        void FixedUpdate() => LagTracer.FixedStep();
        void Start() => StartCoroutine(EndOfFrames());

        IEnumerator EndOfFrames()
        {
            // Created once and reused on every pass, so waiting for frame ends allocates nothing
            // per frame.
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            while (true)
            {
                yield return wait;
                // Resumes after the frame has rendered, so this marks where each frame actually
                // ends.
                LagTracer.EndOfFrame();
            }
        }
    }
}
