using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace CompatShield
{
    /// <summary>
    /// Wraps a slice of an IL stream in try/catch. Shared by every guard.
    /// Labels are read through reflection on CodeInstruction's labels field, and jump targets are recognised by their
    /// operand's type name.
    /// </summary>
    internal static class CatchWrap
    {
        /// <summary>
        /// Branch targets are attached through this labels list on each instruction, and LabelsOf
        /// expects it to be an IList.
        /// </summary>
        private static readonly FieldInfo labelsField = typeof(CodeInstruction).GetField("labels");
        private static IList LabelsOf(CodeInstruction ci) => (IList)labelsField.GetValue(ci);

        /// <summary>The label(s) an instruction can jump to, whatever shape the operand takes (one label, or a switch table).</summary>
        private static IEnumerable<object> Targets(CodeInstruction ci)
        {
            var t = ci.operand?.GetType();
            if (t == null) yield break;
            if (t.FullName == "System.Reflection.Emit.Label") { yield return ci.operand; yield break; }
            if (t.IsArray && t.GetElementType()?.FullName == "System.Reflection.Emit.Label")
                foreach (var l in (Array)ci.operand) yield return l;
        }

        /// <summary>
        /// Turns code[start..] (up to the end of the method) into a try block whose catch for <paramref name="catchType"/>
        /// calls <paramref name="handler"/> with the exception and <paramref name="key"/>, then returns. Every Ret in the
        /// slice becomes a Leave to that final return. Only void methods are handled, and a jump between the slice and the
        /// code before it is refused. Returns null on success, otherwise the reason it was refused.
        /// </summary>
        public static string Wrap(List<CodeInstruction> code, int start, ILGenerator generator,
                                  MethodBase method, Type catchType, string key, MethodInfo handler)
        {
            // The catch path returns with no value, so only void methods fit. Constructors are not
            // a MethodInfo and pass this check.
            if (method is MethodInfo mi && mi.ReturnType != typeof(void)) return "a non-void method";
            // A slice of only Nop and Ret has nothing that could throw.
            if (start < 0 || start >= code.Count || code.Skip(start).All(ci =>
                    ci.opcode == OpCodes.Nop || ci.opcode == OpCodes.Ret)) return "no code to guard";

            // Labels on the instructions before start.
            var labelsBefore = new HashSet<object>(code.Take(start).SelectMany(ci => LabelsOf(ci).Cast<object>()));
            // Labels on the instructions from start on.
            var labelsInSlice = new HashSet<object>(code.Skip(start).SelectMany(ci => LabelsOf(ci).Cast<object>()));
            // IL allows entering a try block only at its start and leaving it only through leave.
            // So any branch across start is refused, switch tables included.
            for (int i = 0; i < code.Count; i++)
                foreach (var t in Targets(code[i]))
                {
                    if (i >= start && labelsBefore.Contains(t)) return "a jump back out of the guarded code";
                    if (i < start && labelsInSlice.Contains(t)) return "a jump into the guarded code";
                }

            var after = generator.DefineLabel();
            // Ret is not allowed inside a try, so each one becomes a Leave to the final Ret.
            for (int i = start; i < code.Count; i++)
                if (code[i].opcode == OpCodes.Ret) { code[i].opcode = OpCodes.Leave; code[i].operand = after; }

            var endOp = code[code.Count - 1].opcode;          // a slice can end on an unconditional exit; a second Leave would do no harm, but isn't needed
            if (endOp != OpCodes.Leave && endOp != OpCodes.Throw && endOp != OpCodes.Br && endOp != OpCodes.Br_S)
                code.Add(new CodeInstruction(OpCodes.Leave, after));

            // The Nop that opens the try goes before code[start], so a label on code[start] ends
            // up inside the try. Only jumps from within the slice can reach it.
            var openTry = new CodeInstruction(OpCodes.Nop);
            openTry.blocks.Add(new ExceptionBlock(ExceptionBlockType.BeginExceptionBlock));
            code.Insert(start, openTry);

            // The catch starts with the exception on the stack. Pushing key makes the call
            // handler(exception, key), so handler must be static and take (Exception, string).
            var beginCatch = new CodeInstruction(OpCodes.Ldstr, key);
            beginCatch.blocks.Add(new ExceptionBlock(ExceptionBlockType.BeginCatchBlock, catchType));
            var callIt = new CodeInstruction(OpCodes.Call, handler);
            callIt.blocks.Add(new ExceptionBlock(ExceptionBlockType.EndExceptionBlock));
            // The Leaves from the try and the end of the catch both reach this Ret through after.
            var landingPad = new CodeInstruction(OpCodes.Ret);
            LabelsOf(landingPad).Add(after);
            code.Add(beginCatch); code.Add(callIt); code.Add(landingPad);
            return null;
        }

        /// <summary>
        /// Wraps the straight-line slice code[start..end] in a try block. Its catch for <paramref name="catchType"/> runs
        /// the instructions from <paramref name="load"/> and calls <paramref name="handler"/>; execution then goes on with
        /// the instruction after the slice. A slice with labels, exception handling, jumps or returns is refused.
        /// Returns null on success, otherwise the reason it was refused.
        /// </summary>
        public static string WrapRange(List<CodeInstruction> code, int start, int end, ILGenerator generator,
                                       Type catchType, IEnumerable<CodeInstruction> load, MethodInfo handler)
        {
            // end + 1 must exist because the after label is placed on it.
            if (start < 0 || end < start || end + 1 >= code.Count) return "no code to guard";
            for (int i = start; i <= end; i++)
            {
                // Any label inside the slice is refused, including one on the first instruction.
                if (LabelsOf(code[i]).Count > 0) return "a jump into the guarded code";
                if (code[i].blocks.Count > 0) return "exception handling inside the guarded code";
                if (Targets(code[i]).Any() || code[i].opcode == OpCodes.Ret) return "a jump out of the guarded code";
            }

            // the instruction after the slice is where the try block leaves to; the catch block ends right before it
            var after = generator.DefineLabel();
            LabelsOf(code[end + 1]).Add(after);
            // In the catch, the exception comes first and then whatever load pushes, and together
            // they are the arguments to handler in that order. An empty load gives
            // handler(exception).
            var rest = load.ToList();
            rest.Add(new CodeInstruction(OpCodes.Call, handler));
            rest[0].blocks.Add(new ExceptionBlock(ExceptionBlockType.BeginCatchBlock, catchType));
            rest[rest.Count - 1].blocks.Add(new ExceptionBlock(ExceptionBlockType.EndExceptionBlock));
            // This Leave closes the try before the catch, so a normal run skips the catch and
            // lands on code[end + 1].
            rest.Insert(0, new CodeInstruction(OpCodes.Leave, after));
            // For a slice s..e the result is: Nop(try), s..e, Leave after, load..., Call handler,
            // then code[end + 1] labelled after.
            code.InsertRange(end + 1, rest);

            var openTry = new CodeInstruction(OpCodes.Nop);
            openTry.blocks.Add(new ExceptionBlock(ExceptionBlockType.BeginExceptionBlock));
            code.Insert(start, openTry);
            return null;
        }
    }
}
