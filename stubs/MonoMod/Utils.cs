// Stand-in for MonoMod.Utils' DynamicMethodDefinition: a Cecil method definition to fill, and
// Generate() to turn it into a runnable method.
using System;
using System.Linq;
using System.Reflection;
using Mono.Cecil;

namespace MonoMod.Utils
{
    public class DynamicMethodDefinition : IDisposable
    {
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

        public MethodInfo Generate() => throw new NotImplementedException();

        public void Dispose() => Module.Dispose();
    }
}
