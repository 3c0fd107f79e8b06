/*
 * Harmony transpiler that rewrites a method's IL so each statement gets its own exception block
 * whose handler calls Report. Split walks the instructions with StackEffect tracking stack depth
 * and returns the cut points. It returns null for an unknown, branching or throwing instruction or
 * an unbalanced stack. The Transpiler wraps each segment except pure nop/ret runs and labels each
 * catch through LabelOf. Report has to stay public because the transpiler finds it with GetMethod
 * by name, which searches only public members.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace CompatShield
{
    // Wraps each statement of a method in its own try/catch: when one of them
    // throws, that statement is skipped and logged, and the rest still run.
    // A statement is a run of instructions that begins and ends with an empty
    // stack. IL that can't be cut that way is logged and left alone.
    public static class SafeStatements
    {
        /// <summary>
        /// Harmony fills __originalMethod with the method being patched; its type and method names
        /// go into each catch label.
        /// </summary>
        public static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var list = instructions.ToList();
            var segments = Split(list);
            // On null the instructions go back unaltered, so a method that can't be split is never
            // partly wrapped.
            if (segments == null)
            {
                CompatShieldPatcher.Log.LogWarning(__originalMethod.Name
                    + ": unexpected IL, left unchanged");
                return list;
            }

            var report = typeof(SafeStatements).GetMethod("Report");
            var output = new List<CodeInstruction>();
            foreach (var (first, last) in segments)
            {
                var seg = list.GetRange(first, last - first + 1);
                // Segments of only nop and ret stay outside any try, since IL does not allow ret
                // inside a protected block.
                if (seg.All(i => i.opcode == OpCodes.Nop || i.opcode == OpCodes.Ret))
                {
                    output.AddRange(seg);
                    continue;
                }

                // The try opens on the segment's first instruction; Harmony's block markers make
                // the label and the call the catch body.
                seg[0].blocks.Add(new ExceptionBlock(ExceptionBlockType.BeginExceptionBlock));
                output.AddRange(seg);
                // On entering the catch the exception is on the stack, ldstr adds the label, and
                // the call takes both as ex and what. Example: a segment ending in stsfld Foo
                // inside Loader.Init is labelled "Loader.Init: Foo".
                var label = new CodeInstruction(OpCodes.Ldstr,
                    __originalMethod.DeclaringType?.Name + "." + __originalMethod.Name + ": " + LabelOf(seg));
                label.blocks.Add(new ExceptionBlock(ExceptionBlockType.BeginCatchBlock, typeof(System.Exception)));
                var callReport = new CodeInstruction(OpCodes.Call, report);
                // EndExceptionBlock closes the handler after the call, so execution goes on with
                // the next statement.
                callReport.blocks.Add(new ExceptionBlock(ExceptionBlockType.EndExceptionBlock));
                output.Add(label);
                output.Add(callReport);
            }

            return output;
        }

        public static void Report(System.Exception ex, string what)
        {
            CompatShieldPatcher.Log.LogWarning(what + " failed and was skipped ("
                + ex.GetType().Name + ": " + ex.Message + ")");
        }

        private static string LabelOf(List<CodeInstruction> seg)
        {
            // A statement that ends by storing a static field is named after that field; otherwise
            // after its first string literal, or just "step".
            var store = seg.LastOrDefault(i => i.opcode != OpCodes.Nop);
            if (store != null && store.opcode == OpCodes.Stsfld
                && store.operand is FieldInfo field)
                return field.Name;
            var text = seg.FirstOrDefault(i => i.opcode == OpCodes.Ldstr);
            return text == null ? "step" : "step using \"" + text.operand + "\"";
        }

        // Cuts the sequence at the points where the stack empties; a sequence
        // that doesn't end with an empty stack has no safe cut.
        private static List<(int, int)> Split(List<CodeInstruction> list)
        {
            var segments = new List<(int, int)>();
            int depth = 0, segmentStart = 0;
            for (int i = 0; i < list.Count; i++)
            {
                // Example: ldstr then a static call to a void method taking one string gives depth
                // 1 and then 0, so the pair is one segment; a lone nop is a segment by itself.
                if (!StackEffect(list[i], out int pops, out int pushes)) return null;
                depth -= pops;
                // Popping more than was pushed means the count can't be trusted, so nothing is
                // cut.
                if (depth < 0) return null;
                depth += pushes;
                if (depth != 0) continue;
                segments.Add((segmentStart, i));
                segmentStart = i + 1;
            }
            // A nonzero depth at the end leaves trailing instructions with no closing cut, and
            // null keeps the method unchanged.
            return segmentStart == list.Count ? segments : null;
        }

        // How many stack words one instruction pops and then pushes. Branches
        // and throws make a statement unsafe to cut, so they refuse.
        private static bool StackEffect(CodeInstruction ins, out int pop, out int push)
        {
            pop = push = 0;
            var op = ins.opcode;
            // leave counts as a branch and switch as a conditional branch, so methods with ifs,
            // loops or existing try blocks are refused here.
            if (op.FlowControl == FlowControl.Branch || op.FlowControl == FlowControl.Cond_Branch
                || op.FlowControl == FlowControl.Throw) return false;
            if (op == OpCodes.Nop) return true;
            if (op == OpCodes.Ret) return true;
            // Constants, static fields, locals and arguments each push one value.
            if (op == OpCodes.Ldstr || op == OpCodes.Ldsfld || op == OpCodes.Ldsflda
                || op == OpCodes.Ldnull || op == OpCodes.Ldc_I4 || op == OpCodes.Ldc_I4_S
                || op == OpCodes.Ldc_R4 || op == OpCodes.Ldc_R8 || op == OpCodes.Ldc_I4_M1
                || op == OpCodes.Ldc_I4_0 || op == OpCodes.Ldc_I4_1 || op == OpCodes.Ldc_I4_2
                || op == OpCodes.Ldc_I4_3 || op == OpCodes.Ldc_I4_4 || op == OpCodes.Ldc_I4_5
                || op == OpCodes.Ldc_I4_6 || op == OpCodes.Ldc_I4_7 || op == OpCodes.Ldc_I4_8
                || op.Name.StartsWith("ldloc") || op.Name.StartsWith("ldarg")) { push = 1; return true; }
            if (op == OpCodes.Stsfld || op == OpCodes.Pop || op.Name.StartsWith("stloc")
                || op.Name.StartsWith("starg")) { pop = 1; return true; }
            if (op == OpCodes.Ldfld || op == OpCodes.Ldflda || op == OpCodes.Castclass
                || op == OpCodes.Isinst || op == OpCodes.Box || op == OpCodes.Unbox_Any
                || op.Name.StartsWith("conv.")) { pop = 1; push = 1; return true; }
            if (op == OpCodes.Stfld) { pop = 2; return true; }
            if (op == OpCodes.Dup) { pop = 1; push = 2; return true; }
            if (op == OpCodes.Initobj) { pop = 1; return true; }
            // A constructor call pops its arguments and pushes the new object.
            if (op == OpCodes.Newobj && ins.operand is ConstructorInfo ctor)
            { pop = ctor.GetParameters().Length; push = 1; return true; }
            // Instance methods also pop the receiver. A non-void MethodInfo pushes its result, and
            // a constructor reached by call pushes nothing.
            if ((op == OpCodes.Call || op == OpCodes.Callvirt) && ins.operand is MethodBase m)
            { pop = m.GetParameters().Length + (m.IsStatic ? 0 : 1);
                push = m is MethodInfo mi && mi.ReturnType != typeof(void) ? 1 : 0; return true; }
            // Any opcode not listed, such as ldc.i8, counts as unknown, so the whole method stays
            // as it was.
            return false;
        }
    }
}
