/*
 * Runs the host on a fresh root that has BundleMod.dll copied into its plugins folder, then checks
 * the bundle cache through the host's log output and its tab-separated index under cache/IxlaRen.
 * Each test builds its own root through RootWithBundleMod, so no cache state carries from one test
 * to the next. The index columns these tests read are the stamp at 3, the copy's byte length at 4,
 * the hash at 5 and the copy's path at 6.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace CalvaTec.Tests
{
    public class BundleCacheTests
    {
        /// <summary>
        /// Gives a new root with the test mod in its plugins folder. File.Copy does not create
        /// folders, so HostRun.NewRoot must already have made root/plugins.
        /// </summary>
        private static string RootWithBundleMod()
        {
            string root = HostRun.NewRoot();
            File.Copy(Path.Combine(HostRun.Bin, "testmods", "BundleMod.dll"), Path.Combine(root, "plugins", "BundleMod.dll"));
            return root;
        }

        private static string IndexPath(string root) { return Path.Combine(root, "cache", "IxlaRen", "index.tsv"); }

        [Fact]
        public void FirstLaunchWritesTheCopyAndTheSecondLoadsIt()
        {
            string root = RootWithBundleMod();
            string first = HostRun.Run(root);
            Assert.Contains("BundleCache MISS bundle.unity3d", first);
            // Single throws unless the first launch wrote exactly one index line, one for the
            // mod's single bundle.
            string[] entry = File.ReadAllLines(IndexPath(root)).Single().Split('\t');
            Assert.True(File.Exists(entry[6]));
            // Column 4 must equal the size of the copy on disk, so a copy that was cut short fails
            // here.
            Assert.Equal(File.ReadAllBytes(entry[6]).Length, long.Parse(entry[4]));

            string second = HostRun.Run(root);
            Assert.Contains("BundleCache HIT bundle.unity3d", second);
            Assert.DoesNotContain("BundleCache MISS", second);
        }

        [Fact]
        public void DisabledByConfigOnlyTimesTheLoads()
        {
            string root = RootWithBundleMod();
            File.WriteAllText(Path.Combine(root, "config", "_zalnenex.bundlecache.cfg"), "[General]\nEnabled = false\n");
            string output = HostRun.Run(root);
            Assert.Contains("Disabled by config - timing only", output);
            Assert.Contains("LOADCLOCK bundle 3 MB", output);
            Assert.False(Directory.Exists(Path.Combine(root, "cache", "IxlaRen")));
        }

        // A touched DLL whose bundle hash still matches is a hit, and the entry takes the new stamp;
        // entries of DLLs that are gone, and copies nothing refers to, are pruned.
        [Fact]
        public void StaleEntriesAreRehashedOrPruned()
        {
            string root = RootWithBundleMod();
            HostRun.Run(root);
            string[] entry = File.ReadAllLines(IndexPath(root)).Single().Split('\t');
            // Rebuilds the line with column 3 set to 12345 and every other column kept, so the
            // stamp no longer matches the DLL but the hash and the copy's path still do.
            string stale = string.Join("\t", entry.Take(3)) + "\t12345\t" + string.Join("\t", entry.Skip(4));
            // A folder with a 40-character name that no index line points at, so it is an orphan
            // copy.
            string orphanDir = Path.Combine(root, "cache", "IxlaRen", new string('a', 40));
            Directory.CreateDirectory(orphanDir);
            // An entry in the same eight-column shape whose DLL path does not exist, so it must be
            // dropped from the index.
            string gone = "/nowhere/Gone.dll\tx.bundle\t1\t1\t1\t" + new string('b', 40) + "\t/nowhere/x\t";
            File.WriteAllText(IndexPath(root), stale + "\n" + gone + "\n");

            string output = HostRun.Run(root);
            Assert.Contains("BundleCache HIT bundle.unity3d", output);
            string[] lines = File.ReadAllLines(IndexPath(root));
            Assert.Single(lines);
            // The one line left carries the DLL's real stamp again in place of 12345.
            Assert.Equal(entry[3], lines[0].Split('\t')[3]);
            Assert.False(Directory.Exists(orphanDir));
        }
    }
}
