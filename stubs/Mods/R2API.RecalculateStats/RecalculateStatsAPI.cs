// Stand-in for R2API's RecalculateStatsAPI: from its plug-in's load, an IL hook at the end of the
// game's CharacterBody.RecalculateStats raises GetStatCoefficients with fresh arguments for the
// handlers to add their bonuses to, then applies them to the body. Of the cooldown pools,
// cooldownMultAdd lengthens every skill's cooldown and allSkills.cooldownReductionMultAdd
// shortens it.
using System.Reflection;
using BepInEx;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;

namespace R2API
{
    public static class RecalculateStatsAPI
    {
        public class StatHookEventArgs
        {
            public float cooldownMultAdd;
            public SkillSlotStats allSkills;
        }

        public struct SkillSlotStats
        {
            public float cooldownReductionMultAdd;
        }

        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        public static event StatHookEventHandler GetStatCoefficients;

        internal static void HookRecalculateStats(ILContext il)
        {
            var c = new ILCursor(il);
            c.GotoNext(MoveType.AfterLabel, x => x.OpCode == OpCodes.Ret);
            c.Emit(OpCodes.Ldarg_0);
            c.Emit(OpCodes.Call, typeof(RecalculateStatsAPI).GetMethod(nameof(ModifyStats), BindingFlags.NonPublic | BindingFlags.Static));
        }

        private static void ModifyStats(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            GetStatCoefficients?.Invoke(body, args);
            GenericSkill skill = body.skillLocator ? body.skillLocator.primary : null;
            if (skill) skill.cooldownScale = (1f + args.cooldownMultAdd) / (1f + args.allSkills.cooldownReductionMultAdd);
        }
    }

    public class R2APIPlugin : BaseUnityPlugin
    {
        private void Awake() =>
            new ILHook(typeof(CharacterBody).GetMethod(nameof(CharacterBody.RecalculateStats)), RecalculateStatsAPI.HookRecalculateStats);
    }
}
