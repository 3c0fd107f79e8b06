// Stand-in for the game's monster AI (RoR2.CharacterAI.BaseAI): each physics tick it takes the
// nearest living body of another team as its enemy.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.CharacterAI
{
    public partial class BaseAI : MonoBehaviour
    {
        public CharacterBody currentEnemy { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            var team = TeamComponent.GetObjectTeam(gameObject);
            currentEnemy = CharacterBody.readOnlyInstancesList
                .Where(b => TeamComponent.GetObjectTeam(b.gameObject) != team && b.healthComponent && b.healthComponent.alive)
                .OrderBy(b => Vector3.Distance(b.transform.position, transform.position)).FirstOrDefault();
        }
    }
}
