// Stand-in for MonoMod HookGen's generated IL.* hooks (assembly MMHOOK_RoR2): per game method a
// static event whose add and remove apply and undo an IL hook through HookEndpointManager. Only
// the methods the mod stand-ins hook.
using System.Reflection;
using MonoMod.Cil;
using MonoMod.RuntimeDetour.HookGen;

namespace IL.RoR2
{
    public static class Run
    {
        private static MethodBase Method(string name) =>
            typeof(global::RoR2.Run).GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        public static event ILContext.Manipulator RecalculateDifficultyCoefficent
        {
            add => HookEndpointManager.Modify(Method("RecalculateDifficultyCoefficent"), value);
            remove => HookEndpointManager.Unmodify(Method("RecalculateDifficultyCoefficent"), value);
        }
    }
}
