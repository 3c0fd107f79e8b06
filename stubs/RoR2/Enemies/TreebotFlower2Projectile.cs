// Stand-in for the game's REX flower (EntityStates.Treebot.TreebotFlower.TreebotFlower2Projectile):
// each root pulse roots (Entangle) the bodies in its radius other than its owner's, and on expiry
// it unroots every body it caught in one loop.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace EntityStates.Treebot.TreebotFlower
{
    public partial class TreebotFlower2Projectile : EntityState
    {
        public float radius = 10f;
        public GameObject owner;
        private List<CharacterBody> rootedBodies;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            rootedBodies = new List<CharacterBody>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RootPulse()
        {
            foreach (var body in Object.FindObjectsOfType<CharacterBody>())
            {
                if (body.gameObject == owner || rootedBodies.Contains(body)
                    || Vector3.Distance(body.transform.position, outer.transform.position) > radius) continue;
                body.AddBuff(RoR2Content.Buffs.Entangle);
                rootedBodies.Add(body);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit()
        {
            if (rootedBodies != null)
            {
                foreach (CharacterBody body in rootedBodies) body.RemoveBuff(RoR2Content.Buffs.Entangle);
                rootedBodies = null;
            }
            base.OnExit();
        }
    }
}
