/*
 * Exercises the List, Export and Backup verbs against the installations that Installations names.
 * Each test runs the tool, then opens the written archive and checks its registry XML, its
 * catalogue of settings or its file entries. The tests share the "installations" collection, so
 * xunit runs them one at a time over the same registry keys and user-data folders.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace IJMigrationTool.Tests
{
    [Collection("installations")]
    public class ExportTests
    {
        /// <summary>
        /// Full path of the 2019 installation's Profiles key, spelled from the hive down as
        /// saveAsXml writes its nested k elements.
        /// </summary>
        const string Profile = @"HKEY_CURRENT_USER\Software\GaltaTro\IJCAD Professional\R19\ja-JP\Profiles";

        [Fact]
        public void ListPrintsEveryInstalledApplication()
        {
            // a product whose Setup key has no path is passed over
            const string NoPath = @"SOFTWARE\GaltaTro\IJCAD 2021 PRO JPN";
            // The product's Setup key has a value but no path. It is deleted in finally, so a
            // failing List still leaves HKLM as the other tests expect.
            using (RegistryKey setup = Registry.LocalMachine.CreateSubKey(NoPath + @"\Setup"))
            {
                setup.SetValue("version", "21");
                setup.Flush();
            }
            string output;
            try
            {
                Assert.Equal(0, Tool.Run(out output, "List"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(NoPath);
            }
            // Each line is trimmed so that the \r of a \r\n line end does not stop an exact match
            // with a product name.
            string[] lines = output.Split('\n').Select(l => l.Trim()).ToArray();
            Assert.Contains(Installations.V2019, lines);
            Assert.Contains(Installations.V2020, lines);
        }

        [Fact]
        public void ExportWritesTheProfileTheCatalogueAndTheUserData()
        {
            string archive = Path.Combine(Path.GetTempPath(), "export.zip");
            Assert.Equal(0, Tool.Run(out string output, "Export", Installations.V2019, archive));

            XmlDocument reg = Installations.ReadXml(archive, "currentUser.xml");
            XmlElement current = Installations.Value(reg, Profile, "(Default)");
            // The default value holds the profile name as its key is stored, which is lower case
            // under Mono, so case is ignored. saveKey writes a REG_SZ without a type attribute.
            Assert.Equal("<<Unnamed Profile>>", current.GetAttribute("value"), ignoreCase: true);
            Assert.False(current.HasAttribute("type"));
            XmlElement gcad = Installations.Value(reg, Profile + @"\<<Unnamed Profile>>\General", "GCAD");
            Assert.Equal("REG_EXPAND_SZ", gcad.GetAttribute("type"));
            // Only the end is checked, as the start is the ApplicationData folder of the machine
            // running the test.
            Assert.EndsWith(@"GaltaTro\IJCAD Professional\R19\ja-JP\Support", gcad.GetAttribute("value"));
            XmlElement format = Installations.Value(reg, Profile + @"\Second\General", "DefaultFormatForSave");
            Assert.Equal("REG_DWORD", format.GetAttribute("type"));
            // The stub stores 66 for R19, because "R19" is not ordinally below "R18". saveKey
            // writes it as 8 hex digits, 0x00000042, followed by the unsigned value in brackets.
            Assert.Equal("0x00000042 (66)", format.GetAttribute("value"));
            XmlElement binary = Installations.Value(reg, Profile + @"\Second\Config", "FrameState");
            Assert.Equal("REG_BINARY", binary.GetAttribute("type"));
            // The stub's bytes 1, 0, 0x2c, 0xff come from BitConverter as 01-00-2C-FF, then get
            // spaces for dashes and lower case.
            Assert.Equal("01 00 2c ff", binary.GetAttribute("value"));

            XmlDocument catalogue = Installations.ReadXml(archive, "catalogue.xml");
            string[] names = catalogue.GetElementsByTagName("setting").OfType<XmlElement>().Select(e => e.GetAttribute("name")).ToArray();
            // The sequence is compared in order, so the catalogue must list these five settings
            // exactly so.
            Assert.Equal(new[] { "source", "exepath", "rootname", "longProfile", "shortProfile" }, names);
            Assert.NotNull(Installations.ReadXml(archive, "variables.xml"));
            Assert.Contains("UserData/Support/gcad.pgp", Installations.Entries(archive));
        }

        [Fact]
        public void ExportTakesTheAddedFolderWithItsSubfolders()
        {
            string added = Path.Combine(Path.GetTempPath(), "added");
            Directory.CreateDirectory(Path.Combine(added, "sub"));
            File.WriteAllText(Path.Combine(added, "sub", "note.txt"), "note");
            string archive = Path.Combine(Path.GetTempPath(), "added.zip");

            // The options file lists the folder in addList. The catalogue then has a setting whose
            // value is that folder, and its files go into the archive under that setting's name.
            ImportTests.WithSettings(new IJMigSettings { addList = { added } }, () => Installations.Export(Installations.V2019, archive));

            // Single fails if no setting, or more than one, holds the added folder's path.
            XmlElement source = Installations.ReadXml(archive, "catalogue.xml").GetElementsByTagName("setting").OfType<XmlElement>().Single(e => e.GetAttribute("value") == added);
            Assert.Contains(source.GetAttribute("name") + "/sub/note.txt", Installations.Entries(archive));
        }

        [Fact]
        public void BackupHoldsEveryUserDataFile()
        {
            // A file one folder below the user data root, outside Support, shows that Backup takes
            // the whole tree.
            string nested = Installations.UserData("R19") + @"\Template\plot.ctb";
            Directory.CreateDirectory(Installations.UserData("R19") + @"\Template");
            File.WriteAllText(nested, "plot style");
            string archive = Path.Combine(Path.GetTempPath(), "backup.zip");

            Assert.Equal(0, Tool.Run(out string output, "Backup", Installations.V2019, archive));

            string[] entries = Installations.Entries(archive);
            Assert.Contains("UserData/Support/gcad.pgp", entries);
            Assert.Contains("UserData/Support/gcad.lsp", entries);
            Assert.Contains("UserData/Template/plot.ctb", entries);
            Assert.Contains("currentUser.xml", entries);
        }

        [Fact]
        public void ExportOfAnApplicationNotInstalledIsReported()
        {
            // Given in lower case and for a release no installation here has, the name comes back
            // unchanged in the NoApplication message, with exit code 2.
            Assert.Equal(2, Tool.Run(out string output, "Export", "ijcad 2016 pro jpn (64bit)", "x.zip"));
            Assert.Equal(Tool.Text("NoApplication", "ijcad 2016 pro jpn (64bit)"), output.Trim());
        }
    }
}
