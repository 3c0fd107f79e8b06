// Stand-in for MonoMod.Utils' DynamicMethodDefinition: a Cecil method definition to fill (or a
// method's own body to edit), and
// Generate() to turn it into a runnable method: each Cecil instruction is emitted again through an
// ILGenerator, with its locals, labels and exception blocks, and its type, field and method
// references resolved against the loaded assemblies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Mono.Cecil;
using Mono.Cecil.Cil;
using OpCode = System.Reflection.Emit.OpCode;
using OpCodes = System.Reflection.Emit.OpCodes;
using OperandType = System.Reflection.Emit.OperandType;

namespace MonoMod.Utils
{
    public class DynamicMethodDefinition : IDisposable
    {
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

        // Reflection's opcodes by their value, and by name (to find a short branch's long form).
        private static readonly OpCode[] Codes = typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => (OpCode)f.GetValue(null)).ToArray();
        private static readonly Dictionary<short, OpCode> ByValue = Codes.ToDictionary(c => c.Value);
        private static readonly Dictionary<string, OpCode> ByName = Codes.ToDictionary(c => c.Name);

        public ModuleDefinition Module { get; }
        public MethodDefinition Definition { get; }
        private readonly Type returnType;
        private readonly Type[] parameterTypes;

        public DynamicMethodDefinition(string name, Type returnType, Type[] parameterTypes)
        {
            this.returnType = returnType;
            this.parameterTypes = parameterTypes;
            Module = ModuleDefinition.CreateModule("DMDASM." + name, ModuleKind.Dll);
            var type = new TypeDefinition("", "DMD<" + name + ">", Mono.Cecil.TypeAttributes.Public | Mono.Cecil.TypeAttributes.Abstract | Mono.Cecil.TypeAttributes.Sealed, Module.TypeSystem.Object);
            Module.Types.Add(type);
            Definition = new MethodDefinition(name, Mono.Cecil.MethodAttributes.Public | Mono.Cecil.MethodAttributes.Static, Module.ImportReference(returnType));
            foreach (var p in parameterTypes) Definition.Parameters.Add(new ParameterDefinition(Module.ImportReference(p)));
            type.Methods.Add(Definition);
        }

        // The method's own body, read from its assembly's file; the instance, if any, comes first.
        public DynamicMethodDefinition(MethodBase method)
        {
            returnType = (method as MethodInfo)?.ReturnType ?? typeof(void);
            parameterTypes = (method.IsStatic ? new Type[0] : new[] { method.DeclaringType }).Concat(method.GetParameters().Select(p => p.ParameterType)).ToArray();
            Module = ModuleDefinition.ReadModule(method.Module.Assembly.Location);
            Definition = (MethodDefinition)Module.LookupToken(method.MetadataToken);
        }

        public MethodInfo Generate()
        {
            var body = Definition.Body;
            var code = body.Instructions;
            var dm = new DynamicMethod(Definition.Name, returnType, parameterTypes, typeof(DynamicMethodDefinition).Module, true) { InitLocals = body.InitLocals };
            var il = dm.GetILGenerator();
            var locals = body.Variables.Select(v => il.DeclareLocal(ResolveType(v.VariableType))).ToArray();
            var labels = code.ToDictionary(i => i, i => il.DefineLabel());
            int At(Instruction i) => i == null ? code.Count : code.IndexOf(i);
            // A try with all its handlers is one block, from its start to its last handler's end.
            var blocks = body.ExceptionHandlers.GroupBy(h => (At(h.TryStart), At(h.TryEnd)))
                .Select(g => (start: g.Key.Item1, end: g.Max(h => At(h.HandlerEnd)), handlers: g.ToList())).ToList();

            for (int n = 0; n <= code.Count; n++)
            {
                // Inner blocks end first and outer ones begin first.
                foreach (var b in blocks.Where(b => b.end == n).OrderByDescending(b => b.start)) il.EndExceptionBlock();
                if (n == code.Count) break;
                foreach (var b in blocks.Where(b => b.start == n).OrderByDescending(b => b.end)) il.BeginExceptionBlock();
                foreach (var h in body.ExceptionHandlers)
                {
                    if (At(h.FilterStart) == n && h.FilterStart != null) il.BeginExceptFilterBlock();
                    if (At(h.HandlerStart) != n) continue;
                    if (h.HandlerType == ExceptionHandlerType.Catch) il.BeginCatchBlock(ResolveType(h.CatchType));
                    else if (h.HandlerType == ExceptionHandlerType.Filter) il.BeginCatchBlock(null);
                    else if (h.HandlerType == ExceptionHandlerType.Finally) il.BeginFinallyBlock();
                    else il.BeginFaultBlock();
                }
                il.MarkLabel(labels[code[n]]);
                Emit(il, code[n], locals, labels);
            }
            return dm;
        }

        private static void Emit(ILGenerator il, Instruction i, LocalBuilder[] locals, Dictionary<Instruction, Label> labels)
        {
            var op = ByValue[i.OpCode.Value];
            switch (i.Operand)
            {
                case null: il.Emit(op); break;
                // Short branches take their long form, since the copy's offsets may differ.
                case Instruction target: il.Emit(ByName[op.Name.Replace(".s", "")], labels[target]); break;
                case Instruction[] table: il.Emit(op, table.Select(t => labels[t]).ToArray()); break;
                case VariableDefinition v: il.Emit(op, locals[v.Index]); break;
                case ParameterDefinition p:
                    if (op.OperandType == OperandType.ShortInlineVar) il.Emit(op, (byte)p.Sequence); else il.Emit(op, (short)p.Sequence);
                    break;
                case sbyte v: il.Emit(op, v); break;
                case byte v: il.Emit(op, v); break;
                case int v: il.Emit(op, v); break;
                case long v: il.Emit(op, v); break;
                case float v: il.Emit(op, v); break;
                case double v: il.Emit(op, v); break;
                case string v: il.Emit(op, v); break;
                case TypeReference t: il.Emit(op, ResolveType(t)); break;
                case FieldReference f: il.Emit(op, ResolveType(f.DeclaringType).GetField(f.Name, All)); break;
                case MethodReference m:
                    var method = ResolveMethod(m);
                    if (method is ConstructorInfo ctor) il.Emit(op, ctor); else il.Emit(op, (MethodInfo)method);
                    break;
                // Any operand not listed above throws here, such as a calli call site, which
                // MonoMod's own generator does emit.
                default: throw new NotSupportedException("operand " + i.Operand.GetType().Name + " of " + i.OpCode.Name);
            }
        }

        // A type by its assembly and full name (any loaded assembly that defines it when its own
        // does not, as for a type forwarded by a facade).
        private static Type ResolveType(TypeReference t)
        {
            switch (t)
            {
                case GenericInstanceType g: return ResolveType(g.ElementType).MakeGenericType(g.GenericArguments.Select(ResolveType).ToArray());
                case ArrayType a: return a.IsVector ? ResolveType(a.ElementType).MakeArrayType() : ResolveType(a.ElementType).MakeArrayType(a.Rank);
                case ByReferenceType r: return ResolveType(r.ElementType).MakeByRefType();
                case PointerType p: return ResolveType(p.ElementType).MakePointerType();
                case TypeSpecification s: return ResolveType(s.ElementType);
            }
            if (t.IsNested) return ResolveType(t.DeclaringType).GetNestedType(t.Name, All);
            var scope = t.Scope is AssemblyNameReference r2 ? r2.Name : t.Module?.Assembly?.Name.Name;
            var loaded = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToArray();
            return loaded.Where(a => a.GetName().Name == scope).Select(a => a.GetType(t.FullName)).FirstOrDefault(x => x != null)
                ?? loaded.Select(a => a.GetType(t.FullName)).FirstOrDefault(x => x != null)
                ?? throw new TypeLoadException("can't resolve " + t.FullName + " from " + scope);
        }

        // A method found by name and signature on its declaring type's definition, then taken on
        // the declaring type as referenced (a constructed generic type) and with its own type arguments.
        private static MethodBase ResolveMethod(MethodReference m)
        {
            if (m is GenericInstanceMethod g)
                return ((MethodInfo)ResolveMethod(g.ElementMethod)).MakeGenericMethod(g.GenericArguments.Select(ResolveType).ToArray());
            var type = ResolveType(m.DeclaringType);
            var def = type.IsGenericType ? type.GetGenericTypeDefinition() : type;
            var candidates = m.Name == ".ctor" || m.Name == ".cctor" ? def.GetConstructors(All).Cast<MethodBase>() : def.GetMethods(All).Where(x => x.Name == m.Name);
            var found = candidates.FirstOrDefault(x =>
                x.GetParameters().Length == m.Parameters.Count
                && (x.IsGenericMethodDefinition ? x.GetGenericArguments().Length : 0) == m.GenericParameters.Count
                && x.GetParameters().Select(p => p.ParameterType).Zip(m.Parameters, (p, c) => Same(c.ParameterType, p)).All(s => s)
                && (!(x is MethodInfo mi) || Same(m.ReturnType, mi.ReturnType)))
                ?? throw new MissingMethodException(m.DeclaringType.FullName, m.Name);
            return def == type ? found : MethodBase.GetMethodFromHandle(found.MethodHandle, type.TypeHandle);
        }

        // Whether a Cecil signature type names this reflection type (generic parameters by position).
        private static bool Same(TypeReference c, Type r)
        {
            switch (c)
            {
                case GenericParameter g: return r.IsGenericParameter && r.GenericParameterPosition == g.Position && (g.Type == GenericParameterType.Method) == (r.DeclaringMethod != null);
                case ByReferenceType b: return r.IsByRef && Same(b.ElementType, r.GetElementType());
                case PointerType p: return r.IsPointer && Same(p.ElementType, r.GetElementType());
                case ArrayType a: return r.IsArray && r.GetArrayRank() == a.Rank && Same(a.ElementType, r.GetElementType());
                case GenericInstanceType gi:
                    return r.IsGenericType && !r.IsGenericTypeDefinition && Same(gi.ElementType, r.GetGenericTypeDefinition())
                        && gi.GenericArguments.Zip(r.GetGenericArguments(), Same).All(s => s);
                case TypeSpecification s: return Same(s.ElementType, r);
            }
            if (r.IsGenericParameter || r.HasElementType) return false;
            try { return ResolveType(c) == r; }
            catch (TypeLoadException) { return false; }
        }

        public void Dispose() => Module.Dispose();
    }
}
