// Stand-in for Unity's player loop: the host calls these to run frames and physics ticks,
// advancing Time and calling Update/FixedUpdate/LateUpdate of live MonoBehaviours and resuming
// their coroutines. Unity has no such public class.
namespace UnityEngine
{
    public static class EngineLoop
    {
        // One physics tick of Time.fixedDeltaTime.
        public static void FixedStep()
        {
            Time.fixedTime += Time.fixedDeltaTime;
            MonoBehaviour.Tick("FixedUpdate");
        }

        // One frame of the given unscaled length, with the physics ticks that fall in it (at
        // most maximumDeltaTime's worth).
        public static void Frame(float seconds)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            Time.deltaTime = System.Math.Min(seconds, Time.maximumDeltaTime) * Time.timeScale;
            Time.time += Time.deltaTime;
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time) FixedStep();
            MonoBehaviour.Tick("Update");
            MonoBehaviour.Tick("LateUpdate");
            MonoBehaviour.Tick(null);
        }
    }
}
