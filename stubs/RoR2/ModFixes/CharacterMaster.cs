// Stand-in for the game's masters (RoR2.CharacterMaster, RoR2.PlayerCharacterMasterController):
// a master's money, and the players' masters of the run.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public partial class CharacterMaster : MonoBehaviour
    {
        public uint money { get; set; }
    }

    public partial class PlayerCharacterMasterController : MonoBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> list = new List<PlayerCharacterMasterController>();

        public static ReadOnlyCollection<PlayerCharacterMasterController> instances { get; } = list.AsReadOnly();

        private void OnEnable() => list.Add(this);

        private void OnDisable() => list.Remove(this);
    }
}
