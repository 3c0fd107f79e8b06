// Stand-in for the game's state machine (RoR2.EntityStateMachine): leaves its state for the next
// one and runs the current state every physics tick.
using System.Runtime.CompilerServices;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public partial class EntityStateMachine : MonoBehaviour
    {
        public EntityState state;

        // The host plays alone, so every machine is its own authority.
        public bool hasAuthority = true;

        public void SetNextState(EntityState next)
        {
            state?.OnExit();
            state = next;
            next.outer = this;
            next.OnEnter();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate() => state?.FixedUpdate();
    }
}
