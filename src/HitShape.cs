using System.Collections.Generic;
using HarmonyLib;
using System.Linq;
using System.Reflection;

namespace CompatShield
{
    // What each instruction is, as far as finding a hit in a method body goes.
    internal static class HitShape
    {
        internal static string StepOf(CodeInstruction ci)
        {
            var called = ci.operand as MethodInfo;
            return StepOf(ci.opcode.Name, ci.opcode.FlowControl.ToString(),
                called != null ? called.Name : null, called != null && called.ReturnType == typeof(void));
        }

        /// <summary>
        /// This is the same as OverlapHitGuard.StepOf, with two more classes: arg0 for ldarg.0 and
        /// store for stfld, which DotTickGuard.FindRange looks for.
        /// </summary>
        internal static string StepOf(string opcode, string flow, string called, bool returnsVoid)
        {
            if (flow == "Branch" || flow == "Cond_Branch" || flow == "Return" || flow == "Throw") return "jump";
            if (opcode == "nop") return "nop";
            if (opcode == "ldarg.0") return "arg0";
            if (opcode == "stfld") return "store";
            // ldloca and ldloca.s don't start with "ldloc.", so an address load stays other.
            if (opcode == "ldloc" || opcode.StartsWith("ldloc.")) return "local";
            if (opcode == "call" || opcode == "callvirt")
                if (called != null) return (returnsVoid ? "void:" : "value:") + called;
            return "other";
        }

        // The index of the one step with this name, or -1 when there is none or more than one.
        internal static int Only(IList<string> steps, string name)
        {
            int i = steps.IndexOf(name);
            return i >= 0 && steps.Count(s => s == name) == 1 ? i : -1;
        }

        // The last step at or before index that isn't a nop, or -1.
        internal static int Previous(IList<string> steps, int index)
        {
            while (index >= 0 && steps[index] == "nop") index--;
            return index;
        }
    }
}
