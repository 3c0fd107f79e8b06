// Stand-in for the game's item drop (RoR2.PickupDropletController): a droplet made where an item
// drops.
using UnityEngine;

namespace RoR2
{
    public partial class PickupDropletController : MonoBehaviour
    {
        public static void CreatePickupDroplet(Vector3 position)
        {
            new GameObject("PickupDroplet").AddComponent<PickupDropletController>().transform.position = position;
        }
    }
}
