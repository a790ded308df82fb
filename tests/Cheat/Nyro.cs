// Test data (not part of the mod): a cheat client's melon, infinite ammo through a Harmony prefix on Gun.Fire.
using HarmonyLib;
using Il2CppSLZ.Marrow;
using MelonLoader;

[assembly: MelonInfo(typeof(Nyro.Mod), "NyroClient", "1.0", "someone")]

namespace Nyro
{
    public class Mod : MelonMod
    {
        public override void OnInitializeMelon() =>
            HarmonyInstance.Patch(typeof(Gun).GetMethod("Fire"), prefix: new HarmonyMethod(typeof(Mod).GetMethod(nameof(Pre))));

        public static void Pre(Gun __instance) { __instance.ammoCount++; }
    }
}
