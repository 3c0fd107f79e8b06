// Stand-in for the game's helpers (RoR2.Util): the names the game shows for a body and a master.
using UnityEngine;

namespace RoR2
{
    public static partial class Util
    {
        public static string GetBestBodyName(GameObject bodyObject)
        {
            var body = bodyObject.GetComponent<CharacterBody>();
            return body && !string.IsNullOrEmpty(body.baseNameToken) ? body.baseNameToken : bodyObject.name;
        }

        public static string GetBestMasterName(CharacterMaster characterMaster) => characterMaster.name;
    }
}
