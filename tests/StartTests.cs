// Job 1: the mod starts as the example starts it, and Ben10Bootstrap applies every patch.
using System.Linq;
using System.Reflection;
using Belritec.Ben10;
using Belritec.Ben10.Example;
using HarmonyLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Belritec.Ben10.Tests
{
    /// <summary>
    /// Starts the host, then checks that each class with a HarmonyPatch attribute in the mod
    /// assembly has a method patched under the belritec.ben10 owner on its declared type. It also
    /// checks that DoTick is patched and that the bootstrap logged its success line. Test
    /// parallelization is turned off for the whole assembly.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void BootstrapPatchesEveryTargetWithNoError()
        {
            Host.Start();

            var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains("belritec.ben10")).ToList();
            var patchClasses = typeof(Ben10Mod).Assembly.GetTypes().Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()).ToList();
            Assert.NotEmpty(patchClasses);
            foreach (var type in patchClasses)
            {
                // Classes with no declaring type are skipped, and a patched name ending in "_"
                // plus the target name also counts as a match.
                var target = HarmonyMethodExtensions.GetMergedFromType(type);
                if (target.declaringType != null)
                {
                    Assert.Contains(patched, m => m.DeclaringType == target.declaringType && (m.Name == target.methodName || m.Name.EndsWith("_" + target.methodName)));
                }
            }

            Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.Name == "DoTick");
            Assert.Contains(Verse.StandInHost.Output, line => line.Contains("[Ben10] Harmony patches applied."));
        }
    }
}
