// Stand-in for the game's character body (RoR2.CharacterBody): its buff stacks. A destroyed body
// lets go of its buffs, so a buff change on it fails.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class CharacterBody : MonoBehaviour
    {
        private Dictionary<BuffDef, int> buffs = new Dictionary<BuffDef, int>();

        public int GetBuffCount(BuffDef buffDef) => buffs.TryGetValue(buffDef, out var n) ? n : 0;

        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddBuff(BuffDef buffDef) => buffs[buffDef] = GetBuffCount(buffDef) + 1;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveBuff(BuffDef buffDef)
        {
            if (HasBuff(buffDef)) buffs[buffDef]--;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy() => buffs = null;
    }
}
