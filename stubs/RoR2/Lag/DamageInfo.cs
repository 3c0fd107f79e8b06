// Stand-in for the game's RoR2.DamageInfo: one hit and the damage it deals.
namespace RoR2
{
    public partial class DamageInfo
    {
        public float damage;
    }
}
