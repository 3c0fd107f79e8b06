// Stand-in for MonoMod.Utils' IL editing (MonoMod.Cil): a context over a Cecil method body and a
// cursor that finds and inserts instructions in it.
using System;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;

namespace MonoMod.Cil
{
    public enum MoveType { Before = 0, AfterLabel = 1, After = 2 }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        public MethodDefinition Method { get; }

        public ILContext(MethodDefinition method) => Method = method;

        public Mono.Cecil.Cil.MethodBody Body => Method.Body;

        public ModuleDefinition Module => Method.Module;

        public ILProcessor IL => Method.Body.GetILProcessor();

        public Collection<Instruction> Instrs => Method.Body.Instructions;

        public void Invoke(Manipulator manip) => manip(this);
    }

    public class ILCursor
    {
        public ILContext Context { get; }

        // The place between Instrs[Index - 1] and Instrs[Index].
        public int Index { get; set; }

        public ILCursor(ILContext context) => Context = context;

        public Instruction Next { get => Index < Context.Instrs.Count ? Context.Instrs[Index] : null; }

        public Instruction Prev { get => Index > 0 ? Context.Instrs[Index - 1] : null; }

        // Looks from the instruction after the cursor for a run that matches the predicates in
        // order, and moves before it (or after its last instruction).
        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            var instrs = Context.Instrs;
            int start = moveType == MoveType.After ? Index : Index + 1;
            if (Index == 0 && moveType != MoveType.After) start = 0;
            for (int i = start; i + predicates.Length <= instrs.Count; i++)
            {
                bool all = true;
                for (int p = 0; p < predicates.Length && all; p++) all = predicates[p](instrs[i + p]);
                if (!all) continue;
                Index = moveType == MoveType.After ? i + predicates.Length : i;
                afterLabel = moveType == MoveType.AfterLabel;
                return true;
            }
            return false;
        }

        public ILCursor GotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            if (!TryGotoNext(moveType, predicates)) throw new InvalidOperationException("No matching instruction found");
            return this;
        }

        // Set by a move with MoveType.AfterLabel: the branches to Next go to what is emitted there.
        private bool afterLabel;

        private ILCursor Insert(Instruction instruction)
        {
            // Only branches whose single operand is Next are redirected here; switch tables
            // (Instruction[] operands) still point at Next, whereas MonoMod's labels move switch
            // targets too.
            if (afterLabel && Next != null)
                foreach (var i in Context.Instrs)
                    if (i.Operand == Next) i.Operand = instruction;
            Context.Instrs.Insert(Index++, instruction);
            return this;
        }

        public ILCursor Emit(OpCode opcode) => Insert(Instruction.Create(opcode));

        public ILCursor Emit(OpCode opcode, int value) => Insert(Instruction.Create(opcode, value));

        public ILCursor Emit(OpCode opcode, string value) => Insert(Instruction.Create(opcode, value));

        public ILCursor Emit(OpCode opcode, MethodBase method) => Insert(Instruction.Create(opcode, Context.Module.ImportReference(method)));

        public ILCursor Emit(OpCode opcode, FieldInfo field) => Insert(Instruction.Create(opcode, Context.Module.ImportReference(field)));

        public ILCursor Emit(OpCode opcode, Type type) => Insert(Instruction.Create(opcode, Context.Module.ImportReference(type)));

        public ILCursor Emit(OpCode opcode, MethodReference method) => Insert(Instruction.Create(opcode, method));

        public ILCursor Emit(OpCode opcode, FieldReference field) => Insert(Instruction.Create(opcode, field));

        public ILCursor Emit(OpCode opcode, VariableDefinition variable) => Insert(Instruction.Create(opcode, variable));
    }
}
