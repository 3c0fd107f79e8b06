using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Utils;

namespace CompatShield
{
    // Rebuilds a method from its IL on disk, with the single store of one field turned into
    // a call of a property setter. The stored value and the instance are already on the
    // evaluation stack, which is what the setter takes.
    //
    // Fields, methods and types are imported into the new method; locals, parameters,
    // branch targets and exception handler regions are mapped onto the copy.
    public static class FieldToPropertyReEmit
    {
        // Returns null when the method cannot be rebuilt (its DLL is not there, the method
        // is not found or has no body, or it does not write the field exactly once): the
        // caller then leaves it as it is.
        public static MethodInfo Build(MethodInfo original, string assemblyPath, string typeFullName, string fieldName, MethodInfo setter, out string why)
        {
            why = null;

            try
            {
                if (string.IsNullOrEmpty(assemblyPath) || !File.Exists(assemblyPath))
                {
                    why = "the mod's DLL file was not found";
                    return null;
                }

                using (var module = ModuleDefinition.ReadModule(assemblyPath))
                {
                    // Reflection separates nested types with '+', while Cecil uses '/'.
                    var type = module.GetType(original.DeclaringType.FullName.Replace('+', '/'));
                    // The metadata token picks the same overload that is loaded. If the file on
                    // disk is a different build, the method is not found and nothing is rebuilt.
                    var method = type == null ? null : type.Methods
                        .FirstOrDefault(m => m.Name == original.Name && m.Parameters.Count == original.GetParameters().Length
                            && m.MetadataToken.ToInt32() == original.MetadataToken);

                    if (method == null || !method.HasBody)
                    {
                        why = original.Name + " not found in the DLL on disk";
                        return null;
                    }

                    var writes = method.Body.Instructions.Count(i => IsStore(i, typeFullName, fieldName));
                    // Zero writes leave nothing to change, and several would all be swapped
                    // blindly, so only exactly one is accepted.
                    if (writes != 1)
                    {
                        why = original.Name + " stores " + typeFullName + "." + fieldName + " " + writes + " times, not once (maybe a newer version)";
                        return null;
                    }

                    // The copy is static, so an instance method's instance comes first.
                    var parameters = original.GetParameters().Select(p => p.ParameterType);
                    using (var dmd = new DynamicMethodDefinition(
                        original.DeclaringType.Name + "_" + original.Name + "_reemit",
                        original.ReturnType,
                        (original.IsStatic ? parameters : new[] { original.DeclaringType }.Concat(parameters)).ToArray()))
                    {
                        CopyBody(method, dmd, typeFullName, fieldName, setter);

                        return dmd.Generate();
                    }
                }
            }
            catch (Exception e)
            {
                why = "re-emitting " + original.Name + " failed: " + e.GetType().Name + ": " + e.Message;
                return null;
            }
        }

        private static bool IsStore(Instruction i, string typeFullName, string fieldName)
        {
            // Only instance stores (stfld) count. Reads and static stores are left untouched.
            if (i.OpCode != OpCodes.Stfld)
            {
                return false;
            }

            var field = i.Operand as FieldReference;
            return field != null && field.Name == fieldName && field.DeclaringType.FullName == typeFullName;
        }

        private static void CopyBody(MethodDefinition src, DynamicMethodDefinition dmd, string typeFullName, string fieldName, MethodInfo setter)
        {
            var body = dmd.Definition.Body;
            var module = dmd.Module;

            body.InitLocals = src.Body.InitLocals;
            body.MaxStackSize = src.Body.MaxStackSize;
            foreach (var v in src.Body.Variables)
            {
                // Locals are added in the source order, so the lookup by index further down finds
                // the matching copy.
                body.Variables.Add(new VariableDefinition(module.ImportReference(v.VariableType)));
            }

            var map = new Dictionary<Instruction, Instruction>();
            var pending = new List<Instruction>();

            foreach (var instruction in src.Body.Instructions)
            {
                // The opcode and operand are assigned directly because Instruction.Create rejects
                // some opcode and operand pairs that are still being mapped.
                var copy = Instruction.Create(OpCodes.Nop);
                copy.OpCode = instruction.OpCode;
                copy.Offset = instruction.Offset;

                switch (instruction.Operand)
                {
                    case null:
                        break;

                    case FieldReference field:
                        if (IsStore(instruction, typeFullName, fieldName))
                        {
                            // stfld pops the instance and then the value, which is the same stack
                            // a one-argument instance setter takes. The setter returns void, so
                            // the stack stays balanced.
                            copy.OpCode = OpCodes.Callvirt;
                            copy.Operand = module.ImportReference(setter);
                        }
                        else
                        {
                            copy.Operand = module.ImportReference(field);
                        }
                        break;

                    case MethodReference method:
                        copy.Operand = module.ImportReference(method);
                        break;

                    case TypeReference type:
                        copy.Operand = module.ImportReference(type);
                        break;

                    case VariableDefinition local:
                        // Local indexes line up because the variables were added in the same order
                        // above.
                        copy.Operand = body.Variables[local.Index];
                        break;

                    case ParameterDefinition param:
                        // The instance (index -1) and the parameters after it move one place up
                        // when the copy takes the instance first.
                        copy.Operand = dmd.Definition.Parameters[param.Index + (src.HasThis ? 1 : 0)];
                        break;

                    case Instruction target:
                        copy.Operand = target; // a branch of THIS method: re-pointed below
                        pending.Add(copy);
                        break;

                    // Switch tables hold source instructions until the pass below replaces each
                    // entry.
                    case Instruction[] table:
                        copy.Operand = table;
                        pending.Add(copy);
                        break;

                    default:
                        // indirect call sites are refused; any other operand (a string or
                        // a number) is copied as it is
                        switch (instruction.Operand)
                        {
                            case CallSite _:
                                throw new NotSupportedException("indirect call sites are not supported");
                            default:
                                copy.Operand = instruction.Operand;
                                break;
                        }
                        break;
                }

                map[instruction] = copy;
                body.Instructions.Add(copy);
            }

            // Forward branches point at instructions copied after them, so targets are only
            // re-pointed once every copy exists.
            foreach (var copy in pending)
            {
                if (copy.Operand is Instruction target)
                {
                    copy.Operand = map[target];
                }
                else
                {
                    copy.Operand = ((Instruction[])copy.Operand).Select(t => map[t]).ToArray();
                }
            }

            // Handler boundaries go through the same map, so a region starts and ends on the
            // copied instructions.
            foreach (var h in src.Body.ExceptionHandlers)
            {
                body.ExceptionHandlers.Add(new ExceptionHandler(h.HandlerType)
                {
                    TryStart = Map(map, h.TryStart),
                    TryEnd = Map(map, h.TryEnd),
                    HandlerStart = Map(map, h.HandlerStart),
                    HandlerEnd = Map(map, h.HandlerEnd),
                    FilterStart = Map(map, h.FilterStart),
                    CatchType = h.CatchType == null ? null : module.ImportReference(h.CatchType),
                });
            }
        }

        private static Instruction Map(Dictionary<Instruction, Instruction> map, Instruction i)
        {
            // A null boundary stays null, as with a handler that has no filter.
            return i == null ? null : map[i];
        }
    }
}
