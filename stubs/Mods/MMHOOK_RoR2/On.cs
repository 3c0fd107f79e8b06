// Stand-in for MonoMod HookGen's generated On.* hooks (assembly MMHOOK_RoR2): per hooked game
// method an orig_ delegate (the method itself), a hook_ delegate (a handler taking orig and the
// method's arguments) and a static event whose add and remove install and undo a Hook through
// HookEndpointManager. Only the methods the mod stand-ins hook.
using System.Reflection;
using MonoMod.RuntimeDetour.HookGen;

namespace On.RoR2
{
    public static partial class Run
    {
        public delegate void orig_Awake(global::RoR2.Run self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.Run self);
        public delegate void orig_OnDestroy(global::RoR2.Run self);
        public delegate void hook_OnDestroy(orig_OnDestroy orig, global::RoR2.Run self);

        private static MethodBase Method(string name) =>
            typeof(global::RoR2.Run).GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        public static event hook_Awake Awake
        {
            add => HookEndpointManager.Add(Method("Awake"), value);
            remove => HookEndpointManager.Remove(Method("Awake"), value);
        }

        public static event hook_OnDestroy OnDestroy
        {
            add => HookEndpointManager.Add(Method("OnDestroy"), value);
            remove => HookEndpointManager.Remove(Method("OnDestroy"), value);
        }
    }
}

namespace On.EntityStates.BrotherMonster
{
    public static partial class WeaponSlam
    {
        public delegate void orig_OnEnter(global::EntityStates.BrotherMonster.WeaponSlam self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.BrotherMonster.WeaponSlam self);

        public static event hook_OnEnter OnEnter
        {
            add => HookEndpointManager.Add(typeof(global::EntityStates.BrotherMonster.WeaponSlam).GetMethod("OnEnter"), value);
            remove => HookEndpointManager.Remove(typeof(global::EntityStates.BrotherMonster.WeaponSlam).GetMethod("OnEnter"), value);
        }
    }

    public static partial class SlideIntroState
    {
        public delegate void orig_OnEnter(global::EntityStates.BrotherMonster.SlideIntroState self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.BrotherMonster.SlideIntroState self);

        public static event hook_OnEnter OnEnter
        {
            add => HookEndpointManager.Add(typeof(global::EntityStates.BrotherMonster.SlideIntroState).GetMethod("OnEnter"), value);
            remove => HookEndpointManager.Remove(typeof(global::EntityStates.BrotherMonster.SlideIntroState).GetMethod("OnEnter"), value);
        }
    }
}
