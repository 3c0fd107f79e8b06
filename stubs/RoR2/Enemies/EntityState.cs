// Stand-in for the game's entity states (EntityStates.EntityState): one step of a body's behaviour,
// run by its state machine, with the body's authority and skills at hand.
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public partial class EntityState
    {
        public EntityStateMachine outer;

        protected bool isAuthority => outer.hasAuthority;

        protected SkillLocator skillLocator => outer.GetComponent<SkillLocator>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnEnter() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnExit() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void FixedUpdate() { }
    }
}
