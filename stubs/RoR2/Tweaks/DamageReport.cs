// Stand-in for the game's damage report (RoR2.DamageReport): who dealt a hit and who took it.
namespace RoR2
{
    public partial class DamageReport
    {
        public CharacterMaster attackerMaster;
        public CharacterMaster victimMaster;

        public DamageReport() { }
    }
}
