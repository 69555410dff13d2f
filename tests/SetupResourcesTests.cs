using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Xunit;

namespace BelveDor.Tests {
    public class SetupResourcesTests {
        /// <summary>
        /// The setup exe that the build produced, named by the test project.
        /// </summary>
        private static Assembly LoadSetup() {
            string path = typeof(SetupResourcesTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Single(a => a.Key == "SetupExe").Value!;
            return Assembly.LoadFrom(Path.GetFullPath(path));
        }

        [Fact]
        public void SetupEmbedsPayloadWithTheInstalledExeAtItsRootAndTheLogo() {
            Assembly setup = LoadSetup();

            // MainWindow.DoExtraction extracts "Payload" and then expects exePath's file at the root.
            using (Stream payload = setup.GetManifestResourceStream("Payload")!)
            using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read)) {
                ZipArchiveEntry? exe = archive.GetEntry("QuaviTro Live.exe");
                Assert.NotNull(exe);
                using (Stream s = exe!.Open()) {
                    Assert.Equal((int)'M', s.ReadByte());
                    Assert.Equal((int)'Z', s.ReadByte());
                }
            }

            // MainWindow.BuildUI loads "LogoPng" into the Logo image.
            using (Stream logo = setup.GetManifestResourceStream("LogoPng")!) {
                byte[] head = new byte[8];
                Assert.Equal(8, logo.Read(head, 0, 8));
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A }, head);
            }
        }
    }
}
