// Stand-in for the game's teams (RoR2.TeamComponent, RoR2.TeamIndex): each live member listed
// under its team.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex { None = -1, Neutral, Player, Monster, Lunar, Void }

    public partial class TeamComponent : MonoBehaviour
    {
        private static readonly Dictionary<TeamIndex, List<TeamComponent>> members = new Dictionary<TeamIndex, List<TeamComponent>>();
        private TeamIndex team = TeamIndex.None;
        private bool listed;

        public TeamIndex teamIndex
        {
            get => team;
            set { Leave(); team = value; if (isActiveAndEnabled) Join(); }
        }

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex) => List(teamIndex).AsReadOnly();

        private static List<TeamComponent> List(TeamIndex teamIndex) =>
            members.TryGetValue(teamIndex, out var list) ? list : members[teamIndex] = new List<TeamComponent>();

        private void OnEnable() => Join();

        private void OnDisable() => Leave();

        private void Join()
        {
            if (!listed) List(team).Add(this);
            listed = true;
        }

        private void Leave()
        {
            if (listed) List(team).Remove(this);
            listed = false;
        }
    }
}
