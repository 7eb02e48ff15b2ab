// The plug-in calls UnpatchSelf, which Lib.Harmony lacks; UnpatchAll with the instance's own ID
// does that work.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
