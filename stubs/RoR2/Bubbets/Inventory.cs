// Stand-in for the game's RoR2.Inventory and its equipment types (EquipmentState,
// EquipmentLocation, EquipmentDef, EquipmentIndex): game 1.5.0's equipment held in slots and
// sets, and the slot and set in use.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public enum EquipmentIndex { None = -1 }

    public partial class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    }

    public struct EquipmentState
    {
        public EquipmentIndex equipmentIndex;
        public EquipmentDef equipmentDef;

        public static readonly EquipmentState empty = new EquipmentState { equipmentIndex = EquipmentIndex.None };
    }

    public struct EquipmentLocation
    {
        public uint slot;
        public uint set;
    }

    public partial class Inventory : MonoBehaviour
    {
        private readonly Dictionary<EquipmentLocation, EquipmentState> equipment = new Dictionary<EquipmentLocation, EquipmentState>();

        public EquipmentLocation activeEquipmentLocation { get; private set; }

        public EquipmentState GetEquipment(EquipmentLocation location) =>
            equipment.TryGetValue(location, out var state) ? state : EquipmentState.empty;

        // What a pickup calls.
        public void SetEquipment(EquipmentState equipmentState, uint slot, uint set)
        {
            var location = new EquipmentLocation { slot = slot, set = set };
            SetEquipmentInternal(ref equipmentState, ref location);
        }

        // False when the location already holds that equipment.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool SetEquipmentInternal(ref EquipmentState equipmentState, ref EquipmentLocation equipmentLocation)
        {
            if (GetEquipment(equipmentLocation).equipmentIndex == equipmentState.equipmentIndex) return false;
            equipment[equipmentLocation] = equipmentState;
            return true;
        }

        // The form before 1.5.0, kept; the game itself no longer calls it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool SetEquipmentInternal(EquipmentState equipmentState, uint slot, uint set)
        {
            var location = new EquipmentLocation { slot = slot, set = set };
            return SetEquipmentInternal(ref equipmentState, ref location);
        }

        public bool TrySetActiveEquipmentLocation(EquipmentLocation location)
        {
            activeEquipmentLocation = location;
            return true;
        }
    }

    public partial class EquipmentSlot : MonoBehaviour
    {
        public Inventory inventory;
    }
}
