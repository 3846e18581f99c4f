/*
 * Runs WlanFile under mono with MONO_REGISTRY_PATH pointing into the test's folder, where
 * HKLM\SOFTWARE\RTM's InstallationPath leads to Common\WLANSettings.txt. Checks both the status
 * line and the file's lines afterwards.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Tests
{
    public class WlanFileTests
    {
        readonly string strFolder = Run.TempFolder();

        string StatusFile => Path.Combine(strFolder, "status.txt");

        Dictionary<string, string> Registry => new Dictionary<string, string> { ["MONO_REGISTRY_PATH"] = Path.Combine(strFolder, "reg") };

        string SettingsFile(params string[] aLines)
        {
            Run.SetRegistryValue(Path.Combine(strFolder, "reg", "LocalMachine"), "SOFTWARE\\RTM", "InstallationPath", strFolder);
            Directory.CreateDirectory(Path.Combine(strFolder, "Common"));
            string strFile = Path.Combine(strFolder, "Common", "WLANSettings.txt");
            File.WriteAllLines(strFile, aLines);
            return strFile;
        }

        [Fact]
        public void RewritesTwelfthFieldInHexWhereThirteenthIsZero()
        {
            // Only the first line has 0 in its thirteenth field and a twelfth field to convert: AB
            // becomes "41 42 ", each character's code in hex followed by a space. The line with 1
            // stays, the empty twelfth field stays empty, and the blank line is dropped.
            string strFile = SettingsFile("1,2,3,4,5,6,7,8,9,10,11,AB,0", "", "1,2,3,4,5,6,7,8,9,10,11,secret,1", "1,2,3,4,5,6,7,8,9,10,open,,0");

            Assert.Equal(new[] { "Status=0" }, Run.Mono("WlanFile", StatusFile, Registry, StatusFile));
            Assert.Equal(new[] { "1,2,3,4,5,6,7,8,9,10,11,41 42 ,0", "1,2,3,4,5,6,7,8,9,10,11,secret,1", "1,2,3,4,5,6,7,8,9,10,open,,0" }, File.ReadAllLines(strFile));
        }

        [Fact]
        public void MissingRegistryKeyOrShortLineGivesStatus1()
        {
            // Runs before SettingsFile has written the registry key.
            Assert.Equal(new[] { "Status=1" }, Run.Mono("WlanFile", StatusFile, Registry, StatusFile));

            // A line with only five fields fails the run, and the file is left as it was, even its
            // convertible first line.
            string strFile = SettingsFile("1,2,3,4,5,6,7,8,9,10,11,AB,0", "1,2,3,AB,0");
            Assert.Equal(new[] { "Status=1" }, Run.Mono("WlanFile", StatusFile, Registry, StatusFile));
            Assert.Equal(new[] { "1,2,3,4,5,6,7,8,9,10,11,AB,0", "1,2,3,AB,0" }, File.ReadAllLines(strFile));
        }
    }
}
