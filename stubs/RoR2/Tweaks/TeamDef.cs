// Stand-in for the game's team definition (RoR2.TeamDef): the soft limit on a team's live members.
namespace RoR2
{
    public partial class TeamDef
    {
        public int softCharacterLimit;
    }
}
