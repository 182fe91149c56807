/*
 * Drives Form1 and migrationImp inside the test process, in the installations collection so the
 * fixture's products are in the registry. The tests check the window's starting state, follow the
 * archive-reading path on a freshly exported archive, and check that options persist through
 * IJMigrationTool.xml in the build folder.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace IJMigrationTool.Tests
{
    /// <summary>
    /// The window in this process, on the display that xvfb-run gives the test run.
    /// </summary>
    [Collection("installations")]
    public class WindowTests
    {
        /// <summary>
        /// Searches nested controls too; Single throws when a name matches none or several.
        /// </summary>
        static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        [Fact]
        public void WindowStartsFromItsResourcesAndListsTheApplications()
        {
            using (Form1 form = new Form1())
            {
                Assert.Equal(new ComponentResourceManager(typeof(Form1)).GetString("$this.Text"), form.Text);
                Assert.NotEqual("", Find<Button>(form, "btnExport").Text);
                Assert.False(Find<Button>(form, "btnImp2").Enabled);
                // groupBox2 must start at or below groupBox1's bottom, so the boxes do not
                // overlap.
                Assert.True(Find<GroupBox>(form, "groupBox2").Top >= Find<GroupBox>(form, "groupBox1").Bottom);
                List<ItemSet> items = (List<ItemSet>)Find<ComboBox>(form, "cbProgram").DataSource;
                Assert.Contains(items, i => i.ItemDisp == Installations.V2019);
                Assert.Contains(items, i => i.ItemDisp == Installations.V2020);
            }
        }

        [Fact]
        public void ReadingAnArchiveGivesTheTargetsAndTheArchivesProfiles()
        {
            string archive = Path.Combine(Path.GetTempPath(), "window.zip");
            Installations.Export(Installations.V2019, archive);

            // as the Read archive button does
            migrationImp imp = new migrationImp();
            string current = "";
            // Both calls take current by ref; afterwards it holds the archive's current profile.
            List<ItemSet> targets = imp.importSettings(archive, imp.searchSettings(), ref current);
            List<string> profiles = imp.importProfiles(archive, ref current);

            Assert.Contains(targets, t => t.ItemDisp == Installations.V2020);
            // The standard edition is installed but must not be offered as a target for an archive
            // from a professional one.
            Assert.DoesNotContain(targets, t => t.ItemDisp == Installations.Std2020);
            // Sorted so archive order does not matter; "Second" comes back as "second".
            Assert.Equal(new[] { "<<unnamed profile>>", "second" }, profiles.OrderBy(p => p));
            Assert.Equal("<<unnamed profile>>", current);
        }

        [Fact]
        public void OptionsAreSavedOnClosingAndShownAtTheNextStart()
        {
            string fn = Path.Combine(Tool.Dir, "IJMigrationTool.xml");
            // Deleted first so the first form starts from defaults, merge and cbNoBks checked.
            File.Delete(fn);
            try
            {
                using (Form1 form = new Form1())
                {
                    Assert.True(Find<RadioButton>(form, "optMergeCuix").Checked);
                    Assert.True(Find<CheckBox>(form, "cbNoBks").Checked);
                    Find<RadioButton>(form, "optReplaceCuix").Checked = true;
                    Find<CheckBox>(form, "cbNoBks").Checked = false;
                    // Shown before Close so closing goes through the path expected to write the
                    // options.
                    form.Show();
                    form.Close();
                }

                using (Form1 form = new Form1())
                {
                    Assert.True(Find<RadioButton>(form, "optReplaceCuix").Checked);
                    Assert.False(Find<RadioButton>(form, "optMergeCuix").Checked);
                    Assert.False(Find<CheckBox>(form, "cbNoBks").Checked);
                }
            }
            finally
            {
                // Removed even when an assertion fails, so later runs start from defaults.
                File.Delete(fn);
            }
        }
    }
}
