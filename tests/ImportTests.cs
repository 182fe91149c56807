/*
 * Exercises the Import and Restore verbs on the 2017, 2019 and 2020 installations. Most tests
 * write files or values into the source and target, make an archive from the source, run the tool
 * on it, then check the result. Many read the result back by exporting the 2020 target afresh and
 * searching its registry XML. The cases cover rewriting of paths between releases, merging of cuix
 * packages and gtc palettes, options given through the XML file beside the exe, the variables
 * file, restoring a backup, and errors reported with exit code 2. Sharing the installations
 * collection keeps these tests from running at the same time.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;
using Xunit;

namespace IJMigrationTool.Tests
{
    [Collection("installations")]
    public class ImportTests
    {
        const string R19 = @"IJCAD Professional\R19\ja-JP";
        const string R20 = @"IJCAD Professional\R20\ja-JP";
        /// <summary>
        /// Full path of the target's Profiles key; the helpers append a profile key path to it.
        /// </summary>
        const string Profiles20 = @"HKEY_CURRENT_USER\Software\GaltaTro\" + R20 + @"\Profiles";
        const string Unnamed = "<<Unnamed Profile>>";

        /// <summary>
        /// Both end in a backslash so a file name can be appended directly.
        /// </summary>
        static readonly string Support19 = Installations.UserData("R19") + @"\Support\";
        static readonly string Support20 = Installations.UserData("R20") + @"\Support\";

        static string Tmp(string name)
        {
            return Path.Combine(Path.GetTempPath(), name);
        }

        /// <summary>
        /// Exports product from into a fixed temporary archive, then imports it into product to.
        /// The archived profile named profile becomes the profile target there. Any exit code but 0
        /// fails the test.
        /// </summary>
        static void Import(string from, string to, string profile, string target)
        {
            string archive = Tmp("import.zip");
            Installations.Export(from, archive);
            Assert.Equal(0, Tool.Run(out string output, "Import", to, archive, profile, target));
        }

        /// <summary>
        /// Exports the 2020 installation again, so the value is read as it stands after the import.
        /// Gives null when Installations.Value finds no such value.
        /// </summary>
        static string Value(string key, string name)
        {
            XmlDocument reg = Installations.Export(Installations.V2020, Tmp("check.zip"));
            return Installations.Value(reg, Profiles20 + key, name)?.GetAttribute("value");
        }

        /// <summary>
        /// Runs with the options file beside the exe holding these settings.
        /// </summary>
        internal static void WithSettings(IJMigSettings settings, Action action)
        {
            // The tool reads its options from this file in its own folder. Deleting it in finally
            // keeps the settings from reaching later tests.
            string fn = Path.Combine(Tool.Dir, "IJMigrationTool.xml");
            using (FileStream fs = new FileStream(fn, FileMode.Create))
            {
                new XmlSerializer(typeof(IJMigSettings)).Serialize(fs, settings);
            }
            try
            {
                action();
            }
            finally
            {
                File.Delete(fn);
            }
        }

        [Fact]
        public void ImportWritesTheArchivedProfileAndFilesIntoTheTarget()
        {
            string data19 = Installations.UserData("R19"), data20 = Installations.UserData("R20");
            // One path inside the 2019 user data and one inside the 2019 program folder, to show
            // that both are moved to their 2020 counterparts.
            Installations.SetValue(R19 + @"\Profiles\" + Unnamed + @"\General", "TemplatePath", data19 + @"\Template", RegistryValueKind.String);
            Installations.SetValue(R19 + @"\Profiles\" + Unnamed + @"\General", "ToolPalettePath", @"C:\Program Files\GaltaTro\IJCAD 2019 PRO JPN\ToolPalette", RegistryValueKind.String);
            // A file only the source has, which the import must copy into the target's Support
            // folder.
            File.WriteAllText(Support19 + "only2019.txt", "2019");
            // Earlier logs are removed so that exactly one log, this run's, is left for Single to
            // find.
            foreach (string old in Directory.GetFiles(Path.GetTempPath(), "IJMigration.*.log"))
            {
                File.Delete(old);
            }

            Import(Installations.V2019, Installations.V2020, Unnamed, "migrated");

            XmlDocument reg = Installations.Export(Installations.V2020, Tmp("check.zip"));
            Func<string, string, XmlElement> v = (key, name) => Installations.Value(reg, Profiles20 + key, name);
            // The imported profile becomes the target's current one.
            Assert.Equal("migrated", v("", "(Default)").GetAttribute("value"));
            // GCAD keeps its expandable type, and its path moves from the R19 user data folder to
            // the R20 one.
            Assert.Equal(data20 + @"\Support", v(@"\migrated\General", "GCAD").GetAttribute("value"));
            Assert.Equal("REG_EXPAND_SZ", v(@"\migrated\General", "GCAD").GetAttribute("type"));
            Assert.Equal(data20 + @"\Template", v(@"\migrated\General", "TemplatePath").GetAttribute("value"));
            // The program folder in the value moves from the 2019 product's name to the 2020 one.
            Assert.Equal(@"C:\Program Files\GaltaTro\IJCAD 2020 PRO JPN\ToolPalette", v(@"\migrated\General", "ToolPalettePath").GetAttribute("value"));
            // The 2019 value 66 is already the 2018 format, so it stays 0x42.
            Assert.Equal("0x00000042 (66)", v(@"\migrated\General", "DefaultFormatForSave").GetAttribute("value"));
            Assert.Equal("01 00 2c ff", v(@"\migrated\Config", "FrameState").GetAttribute("value"));
            // Only the named profile is carried over, so nothing gives the target a Second profile
            // with GCAD.
            Assert.Null(v(@"\Second\General", "GCAD"));
            Assert.Equal("2019", File.ReadAllText(Support20 + "only2019.txt"));

            string log = Directory.GetFiles(Path.GetTempPath(), "IJMigration.*.log").Single();
            Assert.Contains("Finish import settings", File.ReadAllText(log));
        }

        /// <summary>
        /// Builds a cuix package as a zip of four cui parts and a package info part. MM_1, TB_DRAW,
        /// RBN_DRAW and WS_1 appear with or without mine. MM_2 holds the given command, so source
        /// and target can differ there. With mine, toolbar TB_MINE and panel RBN_MINE call MM_2,
        /// WS_1's tab also lists RBN_MINE and RBN_MORE, and the workspace named Mine has UID WS_2
        /// instead of WS_3.
        /// </summary>
        static void Cuix(string path, string command, bool mine)
        {
            string menu = "<MenuGroup><MacroGroup Name=\"User\">"
                + "<MenuMacro UID=\"MM_1\"><Macro><Name>Line</Name><Command>^C^C_LINE</Command></Macro></MenuMacro>"
                + "<MenuMacro UID=\"MM_2\"><Macro><Name>Mine</Name><Command>" + command + "</Command></Macro></MenuMacro>"
                + "</MacroGroup></MenuGroup>";
            string toolbars = "<ToolbarRoot><Toolbar UID=\"TB_DRAW\"><ToolbarButton UID=\"TBB_1\"><MacroRef MenuMacroID=\"MM_1\"/></ToolbarButton></Toolbar>"
                + (mine ? "<Toolbar UID=\"TB_MINE\"><ToolbarButton UID=\"TBB_2\"><MacroRef MenuMacroID=\"MM_2\"/></ToolbarButton></Toolbar>" : "")
                + "</ToolbarRoot>";
            string ribbon = "<RibbonRoot><RibbonPanelSourceCollection><RibbonPanelSource UID=\"RBN_DRAW\"><Name>Draw</Name></RibbonPanelSource>"
                + (mine ? "<RibbonPanelSource UID=\"RBN_MINE\"><Name>Mine</Name><RibbonRow UID=\"RR_1\"><RibbonCommandButton UID=\"RCB_1\" MenuMacroID=\"MM_2\"/></RibbonRow></RibbonPanelSource>" : "")
                + "</RibbonPanelSourceCollection><RibbonTabSourceCollection/></RibbonRoot>";
            // the source adds panels to a ribbon tab of a shared workspace, and a workspace under a
            // new UID whose name the target already gives another
            string workspaces = "<WorkspaceRoot><WorkspaceConfigRoot/><Workspace UID=\"WS_1\"><Name>Drafting</Name><WSRibbonRoot>"
                + "<WSRibbonTabSourceReference MenuGroup=\"USER\" TabId=\"RT_1\"><WSRibbonPanelSourceReference PanelId=\"RBN_DRAW\"/>"
                + (mine ? "<WSRibbonPanelSourceReference PanelId=\"RBN_MINE\"/><WSRibbonPanelSourceReference PanelId=\"RBN_MORE\"/>" : "")
                + "</WSRibbonTabSourceReference></WSRibbonRoot></Workspace>"
                + "<Workspace UID=\"" + (mine ? "WS_2" : "WS_3") + "\"><Name>Mine</Name><WSRibbonRoot/></Workspace></WorkspaceRoot>";
            // An old modification time, so the test can see that merging stamps a new one.
            string info = "<Menu_Package_Info><PartData PartData_Name=\"/MenuGroup.cui\" PartData_Modified=\"2000-01-01T00:00:00.0000000+00:00\"/></Menu_Package_Info>";
            // ZipFile.Open in Create mode fails on an existing file, so a package left by an
            // earlier test is deleted first.
            File.Delete(path);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var part in new[] { ("MenuGroup.cui", menu), ("ToolbarRoot.cui", toolbars), ("RibbonRoot.cui", ribbon), ("WorkspaceRoot.cui", workspaces), ("Menu_Package_Info.xml", info) })
                {
                    using (StreamWriter w = new StreamWriter(zip.CreateEntry(part.Item1).Open()))
                    {
                        w.Write(part.Item2);
                    }
                }
            }
        }

        /// <summary>
        /// Palette XML for a gtc file. With mine, palette P1 gets a second tool T2 and a second
        /// palette P2 follows. Without it, P1 holds only T1.
        /// </summary>
        static string Gtc(bool mine)
        {
            return "<ToolPalette><Palettes><Item TYPE=\"Palette\" EOL=\"FALSE\"><ID>P1</ID><Name>Draw</Name>"
                + "<Item TYPE=\"Tool\"><ID>T1</ID><Name>Line</Name></Item>"
                + (mine ? "<Item TYPE=\"Tool\"><ID>T2</ID><Name>Circle</Name></Item></Item><Item TYPE=\"Palette\" EOL=\"FALSE\"><ID>P2</ID><Name>Mine</Name></Item>" : "</Item>")
                + "</Palettes><Catalog/><ActiveCatalog/></ToolPalette>";
        }

        [Fact]
        public void DifferingCuixAndGtcFilesAreMerged()
        {
            // The source package carries TB_MINE, RBN_MINE and Mine as WS_2. The target has the
            // same MM_2 UID with another command and Mine as WS_3.
            Cuix(Support19 + "mine.cuix", "^C^C_CIRCLE", true);
            Cuix(Support20 + "mine.cuix", "^C^C_ARC", false);
            File.WriteAllText(Support19 + "mine.gtc", Gtc(true));
            File.WriteAllText(Support20 + "mine.gtc", Gtc(false));

            Import(Installations.V2019, Installations.V2020, Unnamed, "merged");

            XmlDocument menu = Installations.ReadXml(Support20 + "mine.cuix", "MenuGroup.cui");
            // The target's own macro keeps its UID and command.
            Assert.Equal("^C^C_ARC", menu.SelectSingleNode("//MenuMacro[@UID='MM_2']//Command").InnerText);
            // the source's macro clashes with the target's UID and gets a new one
            Assert.Equal("^C^C_CIRCLE", menu.SelectSingleNode("//MenuMacro[@UID='MM_20']//Command").InnerText);
            XmlDocument toolbars = Installations.ReadXml(Support20 + "mine.cuix", "ToolbarRoot.cui");
            Assert.NotNull(toolbars.SelectSingleNode("//Toolbar[@UID='TB_DRAW']"));
            // References from the source's toolbar and ribbon panel follow the macro to its new
            // UID.
            Assert.Equal("MM_20", ((XmlElement)toolbars.SelectSingleNode("//Toolbar[@UID='TB_MINE']//MacroRef")).GetAttribute("MenuMacroID"));
            XmlDocument ribbon = Installations.ReadXml(Support20 + "mine.cuix", "RibbonRoot.cui");
            Assert.Equal("MM_20", ((XmlElement)ribbon.SelectSingleNode("//RibbonPanelSource[@UID='RBN_MINE']//RibbonCommandButton")).GetAttribute("MenuMacroID"));
            XmlDocument workspaces = Installations.ReadXml(Support20 + "mine.cuix", "WorkspaceRoot.cui");
            // Panel references under the shared tab are merged, the source's after the target's
            // and in order. RBN_MORE is kept although no panel source defines it.
            Assert.Equal(new[] { "RBN_DRAW", "RBN_MINE", "RBN_MORE" }, workspaces.SelectNodes("//Workspace[@UID='WS_1']//WSRibbonPanelSourceReference").OfType<XmlElement>().Select(e => e.GetAttribute("PanelId")));
            Assert.Equal("Mine", workspaces.SelectSingleNode("//Workspace[@UID='WS_3']/Name").InnerText);
            // The source's workspace has a new UID but a name the target already uses, so it is
            // added with the suffix ～ コピー.
            Assert.Equal("Mine ～ コピー", workspaces.SelectSingleNode("//Workspace[@UID='WS_2']/Name").InnerText);
            XmlElement part = (XmlElement)Installations.ReadXml(Support20 + "mine.cuix", "Menu_Package_Info.xml").SelectSingleNode("//PartData");
            // Merging writes a new modification time into the package info.
            Assert.NotEqual("2000-01-01T00:00:00.0000000+00:00", part.GetAttribute("PartData_Modified"));

            XmlDocument gtc = new XmlDocument();
            gtc.Load(Support20 + "mine.gtc");
            // P2 is added as a new palette and T2 joins the palette P1 the target already has.
            Assert.NotNull(gtc.SelectSingleNode("//Palettes/Item[ID='P2']"));
            Assert.NotNull(gtc.SelectSingleNode("//Palettes/Item[ID='P1']/Item[ID='T2']"));
        }

        [Fact]
        public void ReplaceModeCopiesTheCuix()
        {
            Cuix(Support19 + "replaced.cuix", "^C^C_CIRCLE", true);
            Cuix(Support20 + "replaced.cuix", "^C^C_ARC", false);

            // With cuixMerge off, the source package replaces the target's byte for byte.
            WithSettings(new IJMigSettings { cuixMerge = false }, () => Import(Installations.V2019, Installations.V2020, Unnamed, "replaced"));

            Assert.Equal(File.ReadAllBytes(Support19 + "replaced.cuix"), File.ReadAllBytes(Support20 + "replaced.cuix"));
        }

        [Fact]
        public void MakeBakKeepsChangedFilesAndTheTargetProfile()
        {
            // changed.txt differs between the two sides and same.txt does not, so only the first
            // should get a .bk0 copy.
            File.WriteAllText(Support19 + "changed.txt", "new");
            File.WriteAllText(Support20 + "changed.txt", "old");
            File.WriteAllText(Support19 + "same.txt", "same");
            File.WriteAllText(Support20 + "same.txt", "same");
            Cuix(Support19 + "kept.cuix", "^C^C_CIRCLE", true);
            Cuix(Support20 + "kept.cuix", "^C^C_ARC", false);
            byte[] cuix20 = File.ReadAllBytes(Support20 + "kept.cuix");
            // Values in the target's existing profile of the same name, to show that it is saved
            // as kept.bk0 before the import writes over it.
            Installations.SetValue(R20 + @"\Profiles\kept\General", "Marker", "before", RegistryValueKind.String);
            // The %HOME% text shows that the backed-up profile keeps a REG_EXPAND_SZ value
            // unexpanded.
            Installations.SetValue(R20 + @"\Profiles\kept\General", "Expandable", @"%HOME%\Support", RegistryValueKind.ExpandString);

            WithSettings(new IJMigSettings { makeBak = true }, () => Import(Installations.V2019, Installations.V2020, Unnamed, "kept"));

            Assert.Equal("new", File.ReadAllText(Support20 + "changed.txt"));
            Assert.Equal("old", File.ReadAllText(Support20 + "changed.txt.bk0"));
            Assert.False(File.Exists(Support20 + "same.txt.bk0"));
            // the backup is a copy, so the target cuix is still there to merge into
            XmlDocument menu = Installations.ReadXml(Support20 + "kept.cuix", "MenuGroup.cui");
            Assert.Equal("^C^C_ARC", menu.SelectSingleNode("//MenuMacro[@UID='MM_2']//Command").InnerText);
            Assert.Equal("^C^C_CIRCLE", menu.SelectSingleNode("//MenuMacro[@UID='MM_20']//Command").InnerText);
            // The .bk0 file holds the target package as it was before the merge.
            Assert.Equal(cuix20, File.ReadAllBytes(Support20 + "kept.cuix.bk0"));
            Assert.Equal("before", Value(@"\kept.bk0\General", "Marker"));
            Assert.Equal(@"%HOME%\Support", Value(@"\kept.bk0\General", "Expandable"));
        }

        [Fact]
        public void DefaultFormatForSaveMovesToTheFormatOf2018()
        {
            // The 2017 stub stores 62 because "R17" is ordinally below "R18"; importing into 2020
            // must raise it to 66.
            Import(Installations.V2017, Installations.V2020, Unnamed, "from2017");

            Assert.Equal("0x00000042 (66)", Value(@"\from2017\General", "DefaultFormatForSave"));
        }

        [Fact]
        public void VariablesFileUpdatesIniAndRegistryEntries()
        {
            string data19 = Installations.UserData("R19"), data20 = Installations.UserData("R20");
            // An ini entry pointing into the 2019 user data; the variables file names its section
            // and key in other cases, so the match must ignore case.
            File.WriteAllText(Support19 + "paths.ini", "[Paths]\r\nTemplate=" + data19 + "\\Template\r\n");
            // A value outside Profiles that points into the 2019 user data.
            Installations.SetValue(R20 + @"\Recent", "Last", data19 + @"\Drawing1.dwg", RegistryValueKind.String);
            // The variables file for the source product, beside the exe. A key with a leading
            // backslash, such as \Recent, is taken below the product's registry root. Config has
            // no backslash and is taken inside the imported profile. del removes the value.
            string variables = Path.Combine(Tool.Dir, "variables - " + Installations.V2019 + ".xml");
            File.WriteAllText(variables, "<variables>"
                + "<v kind=\"ini\" file=\"Support\\paths.ini\" application=\"paths\" key=\"TEMPLATE\" action=\"update\"/>"
                + "<v kind=\"reg\" key=\"\\Recent\" name=\"Last\" type=\"REG_SZ\" action=\"update\"/>"
                + "<v kind=\"reg\" key=\"Config\" name=\"FrameState\" action=\"del\"/>"
                + "</variables>");
            try
            {
                // profile entries apply where the profile's key name equals the name given, and
                // Mono's registry keeps key names in lower case
                Import(Installations.V2019, Installations.V2020, Unnamed, "vars");
            }
            finally
            {
                // Deleted in finally so later imports run without these entries.
                File.Delete(variables);
            }

            // The ini path moves from the 2019 user data to the 2020 one.
            Assert.Contains("Template=" + data20 + "\\Template", File.ReadAllText(Support20 + "paths.ini"));
            XmlDocument reg = Installations.Export(Installations.V2020, Tmp("check.zip"));
            Assert.Equal(data20 + @"\Drawing1.dwg", Installations.Value(reg, @"HKEY_CURRENT_USER\Software\GaltaTro\" + R20 + @"\Recent", "Last").GetAttribute("value"));
            // FrameState is gone from the new profile's Config, while General keeps GCAD.
            Assert.Null(Installations.Value(reg, Profiles20 + @"\vars\Config", "FrameState"));
            Assert.NotNull(Installations.Value(reg, Profiles20 + @"\vars\General", "GCAD"));
        }

        [Fact]
        public void RestoreBringsBackTheBackedUpSettings()
        {
            string archive = Tmp("restore.zip");
            // The backup is taken before any change, so each change below must be undone by
            // Restore.
            Assert.Equal(0, Tool.Run(out string output, "Backup", Installations.V2019, archive));
            string pgp = File.ReadAllText(Support19 + "gcad.pgp");
            // A changed DWORD, a newly added key, a changed file and a deleted file.
            Installations.SetValue(R19 + @"\Profiles\" + Unnamed + @"\General", "DefaultFormatForSave", 1, RegistryValueKind.DWord);
            Installations.SetValue(R19 + @"\Profiles\" + Unnamed + @"\Added", "x", "y", RegistryValueKind.String);
            File.WriteAllText(Support19 + "gcad.pgp", "changed");
            File.Delete(Support19 + "gcad.lsp");

            // Restore takes only the archive; the product and paths come from its contents.
            Assert.Equal(0, Tool.Run(out output, "Restore", archive));

            XmlDocument reg = Installations.Export(Installations.V2019, Tmp("check.zip"));
            string profiles = @"HKEY_CURRENT_USER\Software\GaltaTro\" + R19 + @"\Profiles";
            Assert.Equal(Unnamed, Installations.Value(reg, profiles, "(Default)").GetAttribute("value"), ignoreCase: true);
            Assert.Equal("0x00000042 (66)", Installations.Value(reg, profiles + @"\" + Unnamed + @"\General", "DefaultFormatForSave").GetAttribute("value"));
            // The key added after the backup is gone, so Restore replaces the profile tree instead
            // of merging into it.
            Assert.Null(Installations.Value(reg, profiles + @"\" + Unnamed + @"\Added", "x"));
            Assert.Equal(pgp, File.ReadAllText(Support19 + "gcad.pgp"));
            Assert.True(File.Exists(Support19 + "gcad.lsp"));
        }

        [Fact]
        public void ImportErrorsAreReported()
        {
            string archive = Tmp("errors.zip");
            Installations.Export(Installations.V2019, archive);

            // An empty source profile name gives exit code 2 with WrongProfileName, which names
            // both profiles.
            Assert.Equal(2, Tool.Run(out string output, "Import", Installations.V2020, archive, "", "b"));
            Assert.Equal(Tool.Text("WrongProfileName", "", "b"), output.Trim());
            // an installation of another product family than the archive's
            Assert.Equal(2, Tool.Run(out output, "Import", Installations.Std2020, archive, Unnamed, "b"));
            // The archive's product family and the target's differ, so the tool reports the target
            // as if it were not installed.
            Assert.Equal(Tool.Text("NoApplication", Installations.Std2020), output.Trim());
        }
    }
}
