using System;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace CompatShield
{
    // After a slow frame, physics catch-up can run many simulation steps in the next one.
    // Capping Time.maximumDeltaTime from each run start bounds how many physics steps a
    // single frame can run.
    public static class PhysicsCatchUpCap
    {
        internal static float Cap;
        private static bool hooked;
        internal static int Applied;
        private static bool logged;

        public static void Apply(float cap)
        {
            Cap = cap;
            // Cap is stored even when the hook is already in place, so a later Apply with a new
            // value changes what the next run start sets. A value of zero or less never hooks
            // anything.
            if (cap <= 0f || hooked) return;
            // hooked is set before the event lookup, so a lookup that failed is not tried again by
            // a second Apply.
            hooked = true;
            try
            {
                var run = Type.GetType("RoR2.Run, RoR2");
                var ev = run == null ? null : run.GetEvent("onRunStartGlobal",
                    BindingFlags.Public | BindingFlags.Static);
                if (ev == null) throw new MissingMemberException("RoR2.Run.onRunStartGlobal not found");
                // the cap is set again at every run start
                ev.AddEventHandler(null, Delegate.CreateDelegate(ev.EventHandlerType,
                    typeof(PhysicsCatchUpCap).GetMethod(nameof(OnRunStart),
                        BindingFlags.NonPublic | BindingFlags.Static)));
                CompatShieldPatcher.Log.LogInfo(
                    $"Physics catch-up cap: from each run start, a frame runs at most {cap:0.00} s of physics catch-up " +
                    "(Time.maximumDeltaTime), so one slow frame can't stack up to 20 physics steps on the next");
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogWarning("Physics catch-up cap: can't watch run starts, not applied: " + e.Message);
            }
        }

        private static void OnRunStart(object run)
        {
            try { ApplyNow(); }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogWarning("Physics catch-up cap: couldn't set it this run: " + e.Message);
            }
        }

        internal static void ApplyNow()
        {
            // A cap of zero or less leaves Time.maximumDeltaTime at the game's own value.
            if (Cap <= 0f) return;
            var was = GetMax();
            SetMax(Cap);
            Applied++;
            // Only the first application is logged. Applied still counts every run start.
            if (logged) return;
            logged = true;
            var step = FixedStep();
            // With a cap of 0.10 s and a 0.02 s step, this gives 5 steps. The 0.0001 keeps float
            // error such as 4.9999 from flooring to 4. A zero step reports 0.
            var ticks = step > 0f ? (int)Math.Floor(Cap / step + 0.0001f) : 0;
            CompatShieldPatcher.Log.LogInfo(
                $"Physics catch-up: maximumDeltaTime set to {Cap:0.00} s (at most {ticks} physics steps per frame; the game had {was:0.00} s)");
        }

        // a test hook puts the shipped values back, so one test's Apply can't
        // decide whether another test's calls log or hook anything
        internal static void ResetForTest()
        {
            Cap = 0f; hooked = false; logged = false;
            Applied = 0;
        }

        // tests read and change the bound directly and put the step length back
        internal static System.Action<float> SetMax = v => Time.maximumDeltaTime = v;
        internal static System.Func<float> GetMax = () => Time.maximumDeltaTime;
        internal static System.Func<float> FixedStep = () => Time.fixedDeltaTime;
    }
}
