// Stand-in for LinearDamage's plug-in class: at Awake it puts the Focus Crystal tweak's IL hook on
// the game's Focus Crystal step.
using BepInEx;
using MonoMod.RuntimeDetour;
using RoR2;

namespace LinearDamage
{
    public class LinearDamagePlugin : BaseUnityPlugin
    {
        private void Awake() =>
            new ILHook(typeof(HealthComponent).GetMethod(nameof(HealthComponent.NearbyDamageBonus)), Tweaks.Items.FocusCrystal.RemoveVanilla);
    }
}
