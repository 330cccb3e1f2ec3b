// Stand-in for the one member of the loader's Harmony that Lib.Harmony lacks:
// Harmony.CreateAndPatchAll(Assembly), handed on to the real Harmony.
using System.Reflection;

namespace HarmonyLib
{
    public static class LoaderHarmony
    {
        extension(Harmony)
        {
            public static Harmony CreateAndPatchAll(Assembly assembly)
            {
                var harmony = new Harmony(assembly.GetName().Name);
                harmony.PatchAll(assembly);
                return harmony;
            }
        }
    }
}
