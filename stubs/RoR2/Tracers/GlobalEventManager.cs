// Stand-in for the game's global events (RoR2.GlobalEventManager): the server's damage-dealt and
// character-death events other code listens to.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;

        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathServer;

        private void OnEnable() => instance = this;

        public static void ServerDamageDealt(DamageReport damageReport) => onServerDamageDealt?.Invoke(damageReport);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCharacterDeath(DamageReport damageReport) => onCharacterDeathServer?.Invoke(damageReport);
    }
}
