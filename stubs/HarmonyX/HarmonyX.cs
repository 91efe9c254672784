// Stand-in for the two HarmonyX members the plug-in uses. HarmonyX is BepInEx's fork of Harmony
// and is not served; the real Harmony (Lib.Harmony) does the patching.
using System;

namespace HarmonyLib
{
    /// <summary>HarmonyX wraps a patch marked with this in a try/catch; here it only marks.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class HarmonyWrapSafe : Attribute
    {
    }

    public static class HarmonyXExtensions
    {
        /// <summary>Removes only the patches registered under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
