using Xunit;

namespace DiskSpace.Tests
{
    // The drive scan from the drive's index, as the fast scan hands it to MftScanner.Build.
    public class ScanTests
    {
        [Fact]
        public void OnlyTheWindowsFolderItselfCountsAsWindows()
        {
            var m = new MftData(20);
            // Record 5 is the drive's top; folders are in use, named and folders (11), files in use
            // and named (9).
            m.Flags[5] = 11;
            Put(m, 16, 5, "Windows", 11, 0);
            Put(m, 17, 5, "Windows.old", 11, 0);
            Put(m, 18, 16, "a.txt", 9, 100);
            Put(m, 19, 17, "b.txt", 9, 200);
            var s = new ScanData { Root = @"C:\" };
            MftScanner.Build(s, m);
            Assert.Equal(100, s.Cat[6]);
            Assert.Equal(200, s.Cat[3]);
        }

        static void Put(MftData m, int i, int parent, string name, byte flags, long size)
        {
            m.Parent[i] = parent; m.Name[i] = name; m.Flags[i] = flags; m.Size[i] = size;
        }
    }
}
