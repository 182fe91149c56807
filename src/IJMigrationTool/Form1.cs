/*
 * Main window that drives a single migrationImp instance. The constructor copies its saved
 * settings into the option controls, each button copies the controls back into imp.settings just
 * before it calls export, import, backup or restore, and closing the form saves the settings and
 * writes the log. Import takes two steps: btnImport reads an archive to fill the target and
 * profile lists, then btnImp2 performs the import with the chosen entries. Backup and restore
 * reuse the export and import paths, with settings.modeBackup set to true only around the call.
 */
using Microsoft.VisualBasic.FileIO;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Properties;
using System.IO;
using System.Collections.Generic;

namespace IJMigrationTool
{
    public class Form1 : Form
    {
		private IContainer components;
		private Button btnExport;
		private Button btnImport;
        private Button btnExit;
        private ComboBox cbProgram;
        private Label label1;
        private GroupBox groupBox1;
        private GroupBox groupBox2;
        private ComboBox cbTarget;
        private Label label2;
        private Button btnImp2;
        private ComboBox cbProfile;
        private Label label4;
        private Label lbExePath2;
        private CheckBox cbMechLib;
        private ComboBox cbTarProfile;
        private Label label5;
		private GroupBox groupBox3;
        private RadioButton optMergeCuix;
        private RadioButton optReplaceCuix;
        private Button button1;
        private CheckBox cbIcadOnly;
        private CheckBox cbNoBks;
        private CheckBox cbCheckSupExits;
        private Button btnBackup;
		private Button btnRestore;
        private CheckBox cbWorkspace;
        private CheckBox cbOpenLog;
		/// <summary>
		/// Settings and log text build up on this one instance across every button click, and they
		/// are saved only in Form1_FormClosed.
		/// </summary>
		private migrationImp imp { get; set; }

        public Form1()
        {
            // InitializeComponent must run first so that the controls exist before settings are
            // copied into them.
            InitializeComponent();

            imp = new migrationImp();
            // Settings must be loaded before they are copied into the checkboxes below, and
            // modeBackup is cleared so that a session always starts in normal mode.
            imp.loadIJMigSettings();
            imp.settings.modeBackup = false;

            cbIcadOnly.Checked = imp.settings.ijcadDir;
            cbCheckSupExits.Checked = imp.settings.checkSup;
            // The checkbox is inverted: checked means no backup files. It therefore shows the
            // negation of makeBak, and every handler negates it back.
            cbNoBks.Checked = !imp.settings.makeBak;
            if(imp.settings.cuixMerge)
            {
                optMergeCuix.Checked = true;
            }
            else
            {
                optReplaceCuix.Checked = true;
            }
            cbWorkspace.Checked = imp.settings.keepWorkspace;

            // These four options are only hidden, so the handlers still read them and the loaded
            // values still apply.
            if(!imp.settings.showOptions)
            {
                cbIcadOnly.Visible = false;
                cbCheckSupExits.Visible = false;
                cbNoBks.Visible = false;
                cbWorkspace.Visible = false;
            }

            fillComboBox();

            // for debug
            button1.Visible = false;
        }

        private void Form1_Shown(object sender, EventArgs e)
        {
            if (cbProgram.Items.Count <= 0)
            {
                MessageBox.Show(Properties.Resources.NoProgram, Properties.Resources.MBTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                Close();
            }
        }

        private void fillComboBox()
        {
            // cbProgram binds to ItemSet objects, showing ItemDisp and using ItemValue as the
            // value, and the handlers read the ItemSet from SelectedItem.
            List<ItemSet> itemsetTarget = imp.searchSettings();

            cbProgram.DataSource = itemsetTarget;
            cbProgram.DisplayMember = "ItemDisp";
            cbProgram.ValueMember = "ItemValue";
        }

        /// <summary>
        /// Refills cbTarProfile with the profiles of the installation chosen in cbTarget.
        /// getProfile2 returns the names and sets nowProfile, which is then selected. With no
        /// target selected, it shows NoProfiles and leaves the list as it was.
        /// </summary>
        private void fillComboBox2()
        {
            string nowProfile = "";

            if(cbTarget.SelectedItem == null)
            {
                MessageBox.Show(Properties.Resources.NoProfiles, Properties.Resources.MBTitle);
                return;
            }

            string value = ((ItemSet)cbTarget.SelectedItem).ItemDisp;
            List<string> data = imp.getProfile2(value, ref nowProfile);

            cbTarProfile.DataSource = data;
            cbTarProfile.SelectedItem = nowProfile;
        }

        private void btnExport_Click(object sender, EventArgs e)
        {
            SaveFileDialog o = new SaveFileDialog();

            o.Filter = "Archive file (*.zip)|*.zip";

            if (o.ShowDialog() == DialogResult.OK)
            {
                ItemSet i = this.cbProgram.SelectedItem as ItemSet;
                string txDisp = i.ItemDisp;
                string txValue = i.ItemValue;

                // The mechanical library option counts only while the checkbox is enabled, and
                // cbProgram_SelectedIndexChanged enables it only for names containing MECH.
                imp.bMechLib = cbMechLib.Enabled && cbMechLib.Checked;
                imp.settings.checkSup = cbCheckSupExits.Checked;
                imp.settings.ijcadDir = cbIcadOnly.Checked;
                imp.settings.makeBak = !cbNoBks.Checked;

                imp.exportSettings(txDisp, txValue, o.FileName);

                MessageBox.Show(this, Properties.Resources.WriteCompleted, Properties.Resources.MBTitle);
            }
        }

        private void btnImport_Click(object sender, EventArgs e)
        {
            OpenFileDialog o = new OpenFileDialog();

            o.Filter = "Archive file (*.zip)|*.zip";

            if (o.ShowDialog() == DialogResult.OK)
            {
                string nowProfile = "";
                List<ItemSet> itemData = cbProgram.DataSource as List<ItemSet>;
                // importSettings reads the archive, returns the installations to offer as targets
                // and sets nowProfile to a name that is matched exactly against the target display
                // texts.
                List<ItemSet> itemDst = imp.importSettings(o.FileName, itemData, ref nowProfile);

                cbTarget.DataSource = itemDst;
                cbTarget.DisplayMember = "ItemDisp";
                cbTarget.ValueMember = "ItemValue";
                // FindStringExact returns -1 when nothing matches, so the default selection is
                // kept unless the name matches exactly.
                int ix = cbTarget.FindStringExact(nowProfile);
                if (ix >= 0) cbTarget.SelectedIndex = ix;

                // nowProfile is overwritten here with the archive profile to preselect in
                // cbProfile.
                List<string> data = imp.importProfiles(o.FileName, ref nowProfile);

                cbProfile.DataSource = data;
                cbProfile.SelectedItem = nowProfile;

                btnImp2.Enabled = true;

                fillComboBox2();

                // An empty profile list means nothing usable was read from the archive, so the
                // second import step stays disabled.
                if(data.Count == 0)
                {
                    MessageBox.Show(Properties.Resources.ZipReadError, Properties.Resources.MBTitle);
                    btnImp2.Enabled = false;
                }
            }
            else
            {
                btnImp2.Enabled = false;
            }
        }

        /// <summary>
        /// Second import step, which relies on btnImport having filled cbTarget, cbProfile and
        /// cbTarProfile; that is why btnImp2 is enabled only after a successful read.
        /// </summary>
        private void btnImp2_Click(object sender, EventArgs e)
        {
            ItemSet i = this.cbTarget.SelectedItem as ItemSet;
            string txTarDisp = i.ItemDisp;
            string txTarValue = i.ItemValue;
            // cbProfile holds the profiles read from the archive and cbTarProfile those of the
            // target installation; their texts go to importSettings as the third and fourth
            // arguments.
            string tarName = cbProfile.Text;
            string srcName = cbTarProfile.Text;
            
            imp.settings.checkSup = cbCheckSupExits.Checked;
            imp.settings.ijcadDir = cbIcadOnly.Checked;
            imp.settings.makeBak = !cbNoBks.Checked;
            imp.settings.cuixMerge = optMergeCuix.Checked;
            imp.settings.keepWorkspace = cbWorkspace.Checked;

            int i2 = imp.importSettings(txTarDisp, txTarValue, tarName, srcName);

            // A return of zero means success, and any other value shows HasError.
            if (i2 == 0)
            {
                MessageBox.Show(this, Properties.Resources.ReadCompleted, Properties.Resources.MBTitle);
            }
            else
            { 
                MessageBox.Show(this, Properties.Resources.HasError, Properties.Resources.MBTitle);
            }
        }

        private void cbProgram_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Contains is case-sensitive, so only names with uppercase MECH enable the option.
            cbMechLib.Enabled = cbProgram.Text.Contains("MECH");
        }

        private void cbTarget_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedValue is the ItemValue of the chosen ItemSet. The as cast yields null, and
            // so an empty label, when that value is not a string.
            lbExePath2.Text = cbTarget.SelectedValue as string;

            fillComboBox2();
        }

        /// <summary>
        /// Merges customization files. The chosen destination file is copied to the save location,
        /// and mergeCuix then merges the source into that copy. Cancelling any of the three dialogs
        /// returns before anything is written.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            OpenFileDialog fXOpenFile = new OpenFileDialog();
            string srcFile;
            string dstFile;
            string saveFile;

            // マージ元ファイル
            fXOpenFile.Title = "マージ元ファイル";
            // The filter set here stays on the same dialog for the second pick.
            fXOpenFile.Filter = "カスタマイズファイル(*.CUIX)|*.CUIX";
            if (fXOpenFile.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            srcFile = fXOpenFile.FileName;

            // マージ先ファイル
            fXOpenFile.Title = "マージ先ファイル";
            if (fXOpenFile.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            dstFile = fXOpenFile.FileName;


            SaveFileDialog saveFileDialog = new SaveFileDialog();

            // SaveFileDialogクラスのインスタンスを作成
            saveFileDialog.Title = "ファイルの保存先";
            saveFileDialog.FileName = Path.GetFileName(dstFile);
            // はじめのファイル名を指定する
            // はじめに「ファイル名」で表示される文字列を指定する
            saveFileDialog.Filter = "カスタマイズファイル(*.CUIX)|*.CUIX";
            // ［ファイルの種類］に表示される選択肢を指定する
            if (saveFileDialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            saveFile = saveFileDialog.FileName;
            // FileSystem.CopyFile without an overwrite flag throws when the target exists, so any
            // existing file is removed first; File.Delete does nothing when the file is missing.
            // Saving onto the destination file itself merges into it in place.
            if (string.Compare(saveFile, dstFile, true) != 0)
            {
                File.Delete(saveFile);
                FileSystem.CopyFile(dstFile, saveFile);
            }

            imp.mergeCuix(srcFile, saveFile);
        }

        private void btnExit_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Every option is copied back before saving, so choices changed without running an
        /// operation are still kept for the next start.
        /// </summary>
        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            imp.settings.ijcadDir = cbIcadOnly.Checked;
            imp.settings.checkSup = cbCheckSupExits.Checked;
            imp.settings.makeBak = !cbNoBks.Checked;
            imp.settings.cuixMerge = optMergeCuix.Checked;
            imp.settings.keepWorkspace = cbWorkspace.Checked;

            imp.saveIJMigSettings();

            // A log is written only when some operation appended text, and writeLogFile returns
            // the path that Notepad opens when cbOpenLog is checked.
            if (imp.txLog.Length > 0)
            {
                string tx = imp.writeLogFile();

                if(cbOpenLog.Checked) Process.Start("notepad.exe", tx);
            }
        }

        /// <summary>
        /// Runs the same export path as btnExport_Click, after a confirmation naming the program.
        /// The suggested file is the program's display text plus .zip, on the desktop.
        /// </summary>
        private void btnBackup_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(string.Format(Properties.Resources.ConfirmBackup, cbProgram.Text), Properties.Resources.MBTitle, MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                SaveFileDialog o = new SaveFileDialog();
                o.FileName = cbProgram.Text + ".zip";
                o.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                o.Filter = "Archive file (*.zip)|*.zip";

                if (o.ShowDialog() == DialogResult.OK)
                {
                    // Removes any existing archive at the chosen path so the backup starts from an
                    // empty file.
                    File.Delete(o.FileName);

                    ItemSet i = cbProgram.SelectedItem as ItemSet;
                    string txDisp = i.ItemDisp;
                    string txValue = i.ItemValue;

                    imp.bMechLib = cbMechLib.Enabled && cbMechLib.Checked;
                    imp.settings.checkSup = cbCheckSupExits.Checked;
                    imp.settings.ijcadDir = cbIcadOnly.Checked;
                    imp.settings.makeBak = !cbNoBks.Checked;
                    imp.settings.modeBackup = true;

                    imp.exportSettings(txDisp, txValue, o.FileName);

                    // Reset right after the call so that later exports from btnExport run in
                    // normal mode.
                    imp.settings.modeBackup = false;

                    MessageBox.Show(this, Properties.Resources.WriteCompleted, Properties.Resources.MBTitle);
                }
            }
        }

        /// <summary>
        /// The archive is read with importSettings only to get the profile name shown in the
        /// confirmation; the returned target list is discarded. restoreSettings is called only
        /// after that read and after the user agrees.
        /// </summary>
        private void btnRestore_Click(object sender, EventArgs e)
        {
            OpenFileDialog o = new OpenFileDialog();
            o.FileName = cbProgram.Text + ".zip";
            // The open dialog starts in the folder of the running executable, while backup
            // defaults to the desktop.
            o.InitialDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            o.Filter = "Archive file (*.zip)|*.zip";

            if (o.ShowDialog() == DialogResult.OK)
            {
                // zipからプロファイル名を読み込む
                string nowProfile = "";
                List<ItemSet> itemData = cbProgram.DataSource as List<ItemSet>;
                imp.importSettings(o.FileName, itemData, ref nowProfile);

                DialogResult result = MessageBox.Show(string.Format(Properties.Resources.ConfirmRestore, nowProfile), Properties.Resources.MBTitle, MessageBoxButtons.YesNo);

                if (result != DialogResult.Yes) return;

                imp.bMechLib = cbMechLib.Enabled && cbMechLib.Checked;
                imp.settings.checkSup = cbCheckSupExits.Checked;
                imp.settings.ijcadDir = cbIcadOnly.Checked;
                imp.settings.makeBak = !cbNoBks.Checked;
                imp.settings.cuixMerge = optMergeCuix.Checked;
                imp.settings.keepWorkspace = cbWorkspace.Checked;
                imp.settings.modeBackup = true;

                int i = imp.restoreSettings();

                imp.settings.modeBackup = false;

                // Zero from restoreSettings means success, as with importSettings.
                if (i == 0)
                {
                    MessageBox.Show(this, Properties.Resources.ReadCompleted, Properties.Resources.MBTitle);
                }
                else
                {
                    MessageBox.Show(this, Properties.Resources.HasError, Properties.Resources.MBTitle);
                }
            }
        }

        protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Creates the controls, applies localized text and layout from the form's resources and
		/// wires the event handlers. Its default check states are overwritten by the constructor
		/// from the loaded settings.
		/// </summary>
		private void InitializeComponent()
		{
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Form1));
            this.btnExport = new Button();
            this.btnImport = new Button();
            this.btnExit = new Button();
            this.cbProgram = new ComboBox();
            this.label1 = new Label();
            this.groupBox1 = new GroupBox();
            this.btnBackup = new Button();
            this.cbIcadOnly = new CheckBox();
            this.cbMechLib = new CheckBox();
            this.groupBox2 = new GroupBox();
            this.cbOpenLog = new CheckBox();
            this.cbWorkspace = new CheckBox();
            this.btnRestore = new Button();
            this.cbCheckSupExits = new CheckBox();
            this.cbNoBks = new CheckBox();
            this.groupBox3 = new GroupBox();
            this.optMergeCuix = new RadioButton();
            this.optReplaceCuix = new RadioButton();
            this.cbTarProfile = new ComboBox();
            this.label5 = new Label();
            this.lbExePath2 = new Label();
            this.cbProfile = new ComboBox();
            this.label4 = new Label();
            this.btnImp2 = new Button();
            this.cbTarget = new ComboBox();
            this.label2 = new Label();
            this.button1 = new Button();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnExport
            // 
            resources.ApplyResources(this.btnExport, "btnExport");
            this.btnExport.Name = "btnExport";
            this.btnExport.UseVisualStyleBackColor = true;
            this.btnExport.Click += new EventHandler(this.btnExport_Click);
            // 
            // btnImport
            // 
            resources.ApplyResources(this.btnImport, "btnImport");
            this.btnImport.Name = "btnImport";
            this.btnImport.UseVisualStyleBackColor = true;
            this.btnImport.Click += new EventHandler(this.btnImport_Click);
            // 
            // btnExit
            // 
            resources.ApplyResources(this.btnExit, "btnExit");
            this.btnExit.Name = "btnExit";
            this.btnExit.UseVisualStyleBackColor = true;
            this.btnExit.Click += new EventHandler(this.btnExit_Click);
            // 
            // cbProgram
            // 
            resources.ApplyResources(this.cbProgram, "cbProgram");
            this.cbProgram.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbProgram.FormattingEnabled = true;
            this.cbProgram.Name = "cbProgram";
            this.cbProgram.SelectedIndexChanged += new EventHandler(this.cbProgram_SelectedIndexChanged);
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // groupBox1
            // 
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Controls.Add(this.btnBackup);
            this.groupBox1.Controls.Add(this.cbIcadOnly);
            this.groupBox1.Controls.Add(this.cbMechLib);
            this.groupBox1.Controls.Add(this.cbProgram);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.btnExport);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // btnBackup
            // 
            resources.ApplyResources(this.btnBackup, "btnBackup");
            this.btnBackup.Name = "btnBackup";
            this.btnBackup.UseVisualStyleBackColor = true;
            this.btnBackup.Click += new EventHandler(this.btnBackup_Click);
            // 
            // cbIcadOnly
            // 
            resources.ApplyResources(this.cbIcadOnly, "cbIcadOnly");
            this.cbIcadOnly.Checked = true;
            this.cbIcadOnly.CheckState = CheckState.Checked;
            this.cbIcadOnly.Name = "cbIcadOnly";
            this.cbIcadOnly.UseVisualStyleBackColor = true;
            // 
            // cbMechLib
            // 
            resources.ApplyResources(this.cbMechLib, "cbMechLib");
            this.cbMechLib.Name = "cbMechLib";
            this.cbMechLib.UseVisualStyleBackColor = true;
            // 
            // groupBox2
            // 
            resources.ApplyResources(this.groupBox2, "groupBox2");
            this.groupBox2.Controls.Add(this.cbOpenLog);
            this.groupBox2.Controls.Add(this.cbWorkspace);
            this.groupBox2.Controls.Add(this.btnRestore);
            this.groupBox2.Controls.Add(this.cbCheckSupExits);
            this.groupBox2.Controls.Add(this.cbNoBks);
            this.groupBox2.Controls.Add(this.groupBox3);
            this.groupBox2.Controls.Add(this.cbTarProfile);
            this.groupBox2.Controls.Add(this.label5);
            this.groupBox2.Controls.Add(this.lbExePath2);
            this.groupBox2.Controls.Add(this.cbProfile);
            this.groupBox2.Controls.Add(this.label4);
            this.groupBox2.Controls.Add(this.btnImp2);
            this.groupBox2.Controls.Add(this.cbTarget);
            this.groupBox2.Controls.Add(this.label2);
            this.groupBox2.Controls.Add(this.btnImport);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.TabStop = false;
            // 
            // cbOpenLog
            // 
            resources.ApplyResources(this.cbOpenLog, "cbOpenLog");
            this.cbOpenLog.Name = "cbOpenLog";
            this.cbOpenLog.UseVisualStyleBackColor = true;
            // 
            // cbWorkspace
            // 
            resources.ApplyResources(this.cbWorkspace, "cbWorkspace");
            this.cbWorkspace.Name = "cbWorkspace";
            this.cbWorkspace.UseVisualStyleBackColor = true;
            // 
            // btnRestore
            // 
            resources.ApplyResources(this.btnRestore, "btnRestore");
            this.btnRestore.Name = "btnRestore";
            this.btnRestore.UseVisualStyleBackColor = true;
            this.btnRestore.Click += new EventHandler(this.btnRestore_Click);
            // 
            // cbCheckSupExits
            // 
            resources.ApplyResources(this.cbCheckSupExits, "cbCheckSupExits");
            this.cbCheckSupExits.Checked = true;
            this.cbCheckSupExits.CheckState = CheckState.Checked;
            this.cbCheckSupExits.Name = "cbCheckSupExits";
            this.cbCheckSupExits.UseVisualStyleBackColor = true;
            // 
            // cbNoBks
            // 
            resources.ApplyResources(this.cbNoBks, "cbNoBks");
            this.cbNoBks.Checked = true;
            this.cbNoBks.CheckState = CheckState.Checked;
            this.cbNoBks.Name = "cbNoBks";
            this.cbNoBks.UseVisualStyleBackColor = true;
            // 
            // groupBox3
            // 
            resources.ApplyResources(this.groupBox3, "groupBox3");
            this.groupBox3.Controls.Add(this.optMergeCuix);
            this.groupBox3.Controls.Add(this.optReplaceCuix);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.TabStop = false;
            // 
            // optMergeCuix
            // 
            resources.ApplyResources(this.optMergeCuix, "optMergeCuix");
            this.optMergeCuix.Checked = true;
            this.optMergeCuix.Name = "optMergeCuix";
            this.optMergeCuix.TabStop = true;
            this.optMergeCuix.UseVisualStyleBackColor = true;
            // 
            // optReplaceCuix
            // 
            resources.ApplyResources(this.optReplaceCuix, "optReplaceCuix");
            this.optReplaceCuix.Name = "optReplaceCuix";
            this.optReplaceCuix.UseVisualStyleBackColor = true;
            // 
            // cbTarProfile
            // 
            resources.ApplyResources(this.cbTarProfile, "cbTarProfile");
            this.cbTarProfile.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbTarProfile.FormattingEnabled = true;
            this.cbTarProfile.Name = "cbTarProfile";
            // 
            // label5
            // 
            resources.ApplyResources(this.label5, "label5");
            this.label5.Name = "label5";
            // 
            // lbExePath2
            // 
            resources.ApplyResources(this.lbExePath2, "lbExePath2");
            this.lbExePath2.Name = "lbExePath2";
            // 
            // cbProfile
            // 
            resources.ApplyResources(this.cbProfile, "cbProfile");
            this.cbProfile.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbProfile.FormattingEnabled = true;
            this.cbProfile.Name = "cbProfile";
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // btnImp2
            // 
            resources.ApplyResources(this.btnImp2, "btnImp2");
            this.btnImp2.Name = "btnImp2";
            this.btnImp2.UseVisualStyleBackColor = true;
            this.btnImp2.Click += new EventHandler(this.btnImp2_Click);
            // 
            // cbTarget
            // 
            resources.ApplyResources(this.cbTarget, "cbTarget");
            this.cbTarget.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbTarget.FormattingEnabled = true;
            this.cbTarget.Name = "cbTarget";
            this.cbTarget.SelectedIndexChanged += new EventHandler(this.cbTarget_SelectedIndexChanged);
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // button1
            // 
            resources.ApplyResources(this.button1, "button1");
            this.button1.Name = "button1";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.button1_Click);
            // 
            // Form1
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.button1);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.btnExit);
            this.Name = "Form1";
            this.FormClosed += new FormClosedEventHandler(this.Form1_FormClosed);
            this.Shown += new EventHandler(this.Form1_Shown);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.ResumeLayout(false);
        }         
	}
}
