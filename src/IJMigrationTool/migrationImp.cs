using System;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;
using System.Xml;
using Microsoft.VisualBasic.FileIO;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Text;
using System.IO.Compression;
using RegistryXML;
using System.Collections.Generic;
using System.Linq;

namespace IJMigrationTool
{
    /// <summary>
    /// The methods pass most of their state through instance fields rather than parameters. The
    /// import, restore and merge calls therefore depend on fields that earlier calls on the same
    /// instance have set, and one instance carries a whole export, import or restore sequence.
    /// </summary>
    public class migrationImp
    {
        // 7-zip32.dll
        [System.Runtime.InteropServices.DllImport("7-zip32.dll")]
        private static extern int SevenZip(
            IntPtr hwnd,  // Handle to parent window
            string cmdLine,//コマンドライン文字列
            StringBuilder output,  // "output" window 
            uint size);  // size of "output" window

        // for folder migration settings
        public IJMigSettings settings { get; set; } = new IJMigSettings();

        // migration target
        private string IProduct { get; set; } = "";
        /// <summary>
        /// During export this holds the folder of the executable, set by copyRelatedFiles. After
        /// the catalogue is read on import it holds the full exepath string as it was recorded.
        /// resolveEnvArgs substitutes it for %INSTALLDIR%, and createModList takes the install
        /// folder name from it.
        /// </summary>
        private string IExePath { get; set; } = "";
        /// <summary>
        /// Full HKEY_CURRENT_USER path of the archived product's key, read from the catalogue's
        /// rootname entry. getVersion, createModList and restoreSettings all read it.
        /// </summary>
        private string IRegPath { get; set; } = "";
        /// <summary>
        /// Long profile folder of the user who exported. createModList compares it with the current
        /// user's profile folder to decide whether profile paths need rewriting.
        /// </summary>
        private string ILongProfile { get; set; } = "";
        /// <summary>
        /// The 8.3 short form of the exporting user's profile folder. When the users differ it is
        /// rewritten to the current user's short form.
        /// </summary>
        private string IShortProfile { get; set; } = "";

        /// <summary>
        /// Registry path being written. overwriteRegistry(string) sets it to the target's Profiles
        /// path, and importSettings later resets it to the product root. updateDefaultFormatForSave
        /// runs between those two points and builds its key path from the Profiles form.
        /// </summary>
        private string ORegPath { get; set; } = "";
        /// <summary>
        /// Name of the archived profile that overwriteRegistry copies. Every other profile in the
        /// archive is skipped.
        /// </summary>
        private string IProfile { get; set; } = "";
        /// <summary>
        /// Profile name that the archived profile is written under. restoreSettings leaves it
        /// empty, which makes updateVariables and upgradeToolbarSettings act on every profile.
        /// </summary>
        private string OProfile { get; set; } = "";

        /// <summary>
        /// Working folder under the system temp path. exportSettings and the archive-reading
        /// importSettings overload set it and wipe what is there. Later import steps read the
        /// extracted catalogue, registry export and files from it, and the workspace helpers
        /// extract menu archives into it.
        /// </summary>
        private string ITempPath { get; set; } = "";
        /// <summary>
        /// Accumulated log text made of CRLF-terminated lines. Most merge and registry steps catch
        /// their exceptions and append the message here instead of rethrowing.
        /// </summary>
        public string txLog { get; set; } = "";

        #region load migration settings
        /// <summary>
        /// Loads settings from an XML file named after the executing assembly, deserialized with
        /// XmlSerializer. When no such file exists the defaults stay, and the Program Files
        /// variable folder is added to removeList. That entry makes checkRemoveList2 skip support
        /// folders under Program Files during export.
        /// </summary>
        public void loadIJMigSettings()
        {
            // The settings file sits next to the assembly with its extension changed; for example
            // C:\Tools\app.exe reads C:\Tools\app.xml.
            string fn = System.Reflection.Assembly.GetExecutingAssembly().Location;
            fn = Path.ChangeExtension(fn, ".xml");
            if (File.Exists(fn))
            {
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(IJMigSettings));
                // The reader is given UTF-8 explicitly, so the file is decoded as UTF-8 and not in
                // the system code page.
                StreamReader sw = new StreamReader(fn, new System.Text.UTF8Encoding(false));
                settings = (IJMigSettings)serializer.Deserialize(sw);
                sw.Close();
            }
            else
            {
                settings.removeList.Add(@"%PROGRAMFILES%\");
            }
        }

        /// <summary>
        /// Serializes the current settings back to the same assembly-named XML file.
        /// FileMode.Create truncates an existing file, so a shorter document leaves no stale bytes
        /// at the end.
        /// </summary>
        public void saveIJMigSettings()
        {
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(IJMigSettings));
            string fn = System.Reflection.Assembly.GetExecutingAssembly().Location;
            fn = Path.ChangeExtension(fn, ".xml");
            FileStream fs = new FileStream(fn, FileMode.Create);
            serializer.Serialize(fs, settings);
            fs.Close();
        }
        #endregion

        #region merge cuix files
        /// <summary>
        /// Maps a MenuMacro UID from the source archive to the new UID it got in the target because
        /// of a collision. MenuGroupSub fills it. Every later part reads it to repoint MacroRef
        /// MenuMacroID and ribbon CommandID references at the renamed macro.
        /// </summary>
        private Dictionary<string, string> uidMap;
        /// <summary>
        /// Maps each source RibbonPanelSource UID that was appended to the target to the UID it was
        /// appended under. UpdateRibbonTab reads it to repoint panel references.
        /// </summary>
        private Dictionary<string, string> panMap;
        /// <summary>
        /// Maps each source RibbonTabSource UID that was appended to the target to the UID it was
        /// given.
        /// </summary>
        private Dictionary<string, string> tabMap;

        /// <summary>
        /// Merges a source customization archive into a target one. A missing source is logged and
        /// skipped, and a missing target gets a plain copy. Otherwise both archives are unzipped
        /// and each known XML part of the target gains what only the source has. Finally the target
        /// archive is rebuilt from its folder.
        /// </summary>
        public void mergeCuix(string src, string trg)
        {
            // The three maps are recreated for every call, so UID renames recorded while merging
            // one archive never apply to the next one.
            uidMap = new Dictionary<string, string>();
            panMap = new Dictionary<string, string>();
            tabMap = new Dictionary<string, string>();

            if (!File.Exists(src))
            {
                txLog += string.Format("Missing {0}, skip\r\n", src);
                return;
            }

            // When the target archive does not exist the source is copied as is. No merge and no
            // UID remapping is needed in that case.
            if (!File.Exists(trg))
            {
                FileSystem.CopyFile(src, trg);
                txLog += string.Format("Copy {0} to {1}\r\n", src, trg);
                return;
            }

            // Both archives are unzipped into fixed folders under the temp path, and expandCUIX
            // wipes those folders first. Each call therefore discards the previous call's
            // extraction, and concurrent calls would share the same folders.
            string srcDir = Path.Combine(Path.GetTempPath(), "IJMigrationTool", "srcDir");
            expandCUIX(src, srcDir);
            string trgDir = Path.Combine(Path.GetTempPath(), "IJMigrationTool", "trgDir");
            // copyMissingFiles runs before the part procedures. A part that only the source has is
            // copied whole, so the procedure for that part then finds two identical files and
            // skips it.
            expandCUIX(trg, trgDir);

            // copy other missing files
            copyMissingFiles(srcDir, trgDir);

            // header procedure
            HeaderProc(srcDir, trgDir);

            // menu group procedure
            MenuGroupProc(srcDir, trgDir);

            // Accelerator root procedure
            AcceleratorRootProc(srcDir, trgDir);

            // Digitizer Button procedure
            DigitizerButtonRootProc(srcDir, trgDir);
            // These parts, and the accelerator and digitizer parts above them, run after
            // MenuGroupProc because they repoint macro references through uidMap. Only
            // MenuGroupProc fills that map. Within RibbonRootProc, panels are merged before tabs
            // for the same reason with panMap.
            DoubleClickRootProc(srcDir, trgDir);
            ImageMenuRootProc(srcDir, trgDir);
            MouseButtonRootProc(srcDir, trgDir);
            QuickAccessToolbarRootProc(srcDir, trgDir);
            TabletMenuRootProc(srcDir, trgDir);
            PopMenuRootProc(srcDir, trgDir);
            ToolbarRootProc(srcDir, trgDir);
            RibbonRootProc(srcDir, trgDir);
            WorkspaceRootProc(srcDir, trgDir);

            // The package-level files come last. Content_TypesProc adds extension entries that
            // copied parts may need, and Menu_Package_InfoProc stamps each part with the
            // modification time that the earlier steps left on disk.
            Content_TypesProc(srcDir, trgDir);
            Menu_Package_InfoProc(srcDir, trgDir);

            // The target archive is deleted and zipped again from the merged folder. A part whose
            // procedure failed was only logged and is zipped in whatever state it was left.
            updateCUIX(trg, trgDir);
            txLog += string.Format("Merge {0} and {1}\r\n", src, trg);
        }

        /// <summary>
        /// Unzips an archive into a fresh folder. The folder is removed first because
        /// ZipFile.ExtractToDirectory throws when a file it would write already exists.
        /// </summary>
        private void expandCUIX(string name, string addr)
        {
            DirectoryInfo cusdir = new DirectoryInfo(addr);
            // DeleteReadOnlyDirectory clears read-only flags before deleting, so leftovers from an
            // earlier run that were extracted read-only can still be removed.
            DeleteReadOnlyDirectory(cusdir);
            ZipFile.ExtractToDirectory(name, addr);
            txLog += string.Format("Expand {0} to {1}\r\n", name, addr);
        }

        /// <summary>
        /// Replaces the archive at name with a new zip of the folder's contents.
        /// </summary>
        private void updateCUIX(string name, string addr)
        {
            if (File.Exists(name))
            {
                // The old archive must be gone first because ZipFile.CreateFromDirectory throws
                // when the destination file exists.
                File.Delete(name);
            }
            ZipFile.CreateFromDirectory(addr, name);
            txLog += string.Format("Update {0} from {1}\r\n", name, addr);
        }

        /// <summary>
        /// Copies each file under src whose relative path does not exist under trg yet. Files that
        /// already exist are left for the per-part merges.
        /// </summary>
        private void copyMissingFiles(string src, string trg)
        {
            string[] srcFiles = Directory.GetFiles(src, "*", System.IO.SearchOption.AllDirectories);
            // The relative path starts after the source folder and one separator, which assumes
            // src has no trailing separator. For src C:\t\srcDir and file C:\t\srcDir\x\y.cui the
            // cut gives x\y.cui.
            int prefixLength = src.Length + 1;
            foreach (string srcFile in srcFiles)
            {
                string relativePath = srcFile.Substring(prefixLength);
                string toFile = Path.Combine(trg, relativePath);
                if (!File.Exists(toFile))
                {
                    // The VisualBasic FileSystem.CopyFile creates any missing parent folders of
                    // toFile, which File.Copy would not.
                    FileSystem.CopyFile(srcFile, toFile);
                    txLog += string.Format(" Copy {0} to target.\r\n", Path.GetFileName(srcFile));
                }
            }
        }

        /// <summary>
        /// Writes an XML document to a file with indentation and UTF-8 encoding. It is used for
        /// every merged part, for the palette catalog, the workspace part and catalogue.xml.
        /// Closing the writer flushes it and releases the file before the folder is zipped or read
        /// again.
        /// </summary>
        private void saveCUIXML(XmlDocument tdoc, string trg)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = Encoding.UTF8;
            settings.Indent = true;
            // XmlWriter.Create overwrites an existing file at trg.
            XmlWriter writer = XmlWriter.Create(trg, settings);
            tdoc.Save(writer);
            writer.Close();
            txLog += string.Format(" Write {0}\r\n", Path.GetFileName(trg));
        }

        /// <summary>
        /// Shared change flag. Each part procedure clears it on entry, its helpers set it on any
        /// change, and the procedure saves the target XML only when it is true. A helper therefore
        /// only counts toward the save of the procedure that called it.
        /// </summary>
        private bool bModDoc;
        /// <summary>
        /// Adds each source PartialMenuFile entry to the target header when its file name does not
        /// occur in any target PartialMenuFile text.
        /// </summary>
        private void HeaderProc(string src, string trg)
        {
            bModDoc = false;
            string fileN = "Header.cui";
            src = Path.Combine(src, fileN);
            trg = Path.Combine(trg, fileN);
            // After copyMissingFiles a part missing from the target has already been copied, so
            // this branch means the source has no such part.
            if (!File.Exists(src) || !File.Exists(trg))
            {
                txLog += string.Format(" Missing {0}\r\n", fileN);
                return;
            }

            // Byte-identical parts need no merge. This also covers parts that copyMissingFiles has
            // just copied.
            if (FileCompare(src, trg))
            {
                txLog += string.Format(" Skip {0}\r\n", fileN);
                return;
            }

            try
            {
                XmlDocument sdoc = new XmlDocument();
                sdoc.Load(src);
                XmlDocument tdoc = new XmlDocument();
                tdoc.Load(trg);

                foreach (XmlElement sitem in sdoc.GetElementsByTagName("PartialMenuFile"))
                {
                    // Only the file name part of the source path is compared, so the same partial
                    // menu referenced from another folder counts as already present.
                    string fname = Path.GetFileName(sitem.InnerText);
                    // contains() tests for a substring. A source name such as a.cuix therefore
                    // also matches a target text ending in data.cuix, and is then not added.
                    string match = string.Format("//PartialMenuFile[contains(text(),'{0}')]", fname);
                    if (tdoc.SelectNodes(match).Count == 0)
                    {
                        XmlNode tnode = tdoc.ImportNode(sitem, true);
                        // New entries go under the first CommonItems element of the target. If the
                        // target has none, the exception is logged by the catch below and the part
                        // is not saved.
                        tdoc.GetElementsByTagName("CommonItems").Item(0).AppendChild(tnode);
                        bModDoc = true;
                    }
                }
                if (bModDoc)
                {
                    saveCUIXML(tdoc, trg);
                }
            }
            catch (Exception ex)
            {
                txLog += ex.Message + "\r\n";
            }
        }

        /// <summary>
        /// Appends source MenuMacro elements that the matched target macro group lacks. Macros are
        /// identified by UID, ignoring case. In the group named User the Command text is appended
        /// to that key, so user macros that share a UID but run different commands are both kept. A
        /// copied macro whose UID is already taken gets a hex suffix, and the rename is recorded in
        /// uidMap.
        /// </summary>
        private void MenuGroupSub(XmlElement sgrp, XmlElement tgrp)
        {
            string gname = sgrp.GetAttribute("Name");
            List<string> match = new List<string>();
            List<string> uids = new List<string>();
            // uids collects plain upper-cased UIDs for the collision test. match collects the
            // identity keys, which include the command in the User group.
            foreach (XmlElement mitem in tgrp.GetElementsByTagName("MenuMacro"))
            {
                string uid = mitem.GetAttribute("UID");
                uids.Add(uid.ToUpper());
                // Group names are compared case-insensitively, so a group named user or USER also
                // uses the command-qualified key.
                if (string.Compare(gname, "User", true) == 0)
                {
                    string cmd = mitem.GetElementsByTagName("Command").Item(0).InnerText;
                    uid += ":" + cmd;
                }
                match.Add(uid.ToUpper());
            }

            foreach (XmlElement mitem in sgrp.GetElementsByTagName("MenuMacro"))
            {
                string uid = mitem.GetAttribute("UID");
                if (string.Compare(gname, "User", true) == 0)
                {
                    string cmd = mitem.GetElementsByTagName("Command").Item(0).InnerText;
                    uid += ":" + cmd;
                }
                // The key is upper-cased on both sides, so the comparison ignores case.
                if (!match.Contains(uid.ToUpper()))
                {
                    XmlElement nitem = (XmlElement)tgrp.OwnerDocument.ImportNode(mitem, true);
                    int cnt = 0;
                    string org = nitem.GetAttribute("UID");
                    string trial = org;
                    // Suffix search: when ID_Foo is already taken, the trials are ID_Foo0,
                    // ID_Foo1, up to ID_Foo9, then ID_FooA and onward in hex, until a trial is not
                    // among the target's UIDs, compared ignoring case.
                    while (uids.Contains(trial.ToUpper()))
                    {
                        trial = string.Format("{0}{1:X}", org, cnt);
                        cnt++;
                    }
                    // The imported copy keeps everything from the source except the UID, which may
                    // have been renamed.
                    nitem.SetAttribute("UID", trial);
                    tgrp.AppendChild(nitem);
                    bModDoc = true;
                    // Only real renames are recorded. A macro that kept its UID needs no
                    // remapping, and uidMap lookups for it return nothing.
                    if (string.Compare(org, trial) != 0)
                    {
                        uidMap[org] = trial;
                    }
                }
            }
        }

        /// <summary>
        /// Merges MacroGroup elements matched by their Name attribute. A group that exists in both
        /// is extended through MenuGroupSub. A group that only the source has is imported whole
        /// under the document root without UID checks or entries in uidMap.
        /// </summary>
        private void MenuGroupProc(string src, string trg)
        {
            bModDoc = false;

            string fileN = "MenuGroup.cui";
            src = Path.Combine(src, fileN);
            trg = Path.Combine(trg, fileN);
            if (!File.Exists(src) || !File.Exists(trg))
            {
                txLog += string.Format(" Missing {0}\r\n", fileN);
                return;
            }

            if (FileCompare(src, trg))
            {
                txLog += string.Format(" Skip {0}\r\n", fileN);
                return;
            }

            try
            {
                XmlDocument sdoc = new XmlDocument();
                sdoc.Load(src);
                XmlDocument tdoc = new XmlDocument();
                tdoc.Load(trg);

                foreach (XmlElement sgrp in sdoc.GetElementsByTagName("MacroGroup"))
                {
                    // Groups are paired by exact, case-sensitive Name through XPath, and the first
                    // target group with that name is used.
                    string match = string.Format("//MacroGroup[@Name='{0}']", sgrp.GetAttribute("Name"));
                    XmlElement tgrp = (XmlElement)tdoc.SelectSingleNode(match);
                    if (tgrp != null)
                    {
                        // Any macro renamed inside this group lands in uidMap before the later
                        // parts run.
                        MenuGroupSub(sgrp, tgrp);
                    }
                    else
                    {
                        // ImportNode with deep true copies the group with all its macros into the
                        // target document. AppendChild then places it last under the root.
                        XmlNode tnode = tdoc.ImportNode(sgrp, true);
                        tdoc.DocumentElement.AppendChild(tnode);
                        bModDoc = true;
                    }

                }
                if (bModDoc)
                {
                    saveCUIXML(tdoc, trg);
                }
            }
            catch (Exception ex)
            {
                txLog += ex.Message + "\r\n";
            }
        }
        
        /// <summary>
        /// Adds each source MenuAccelerator whose full serialized XML matches no target
        /// accelerator. Any textual difference, including attribute order or whitespace, makes it
        /// count as new. The added accelerator gets a UID that is free in the target, and its
        /// MacroRef children are repointed through uidMap.
        /// </summary>
        private void AcceleratorRootProc(string src, string trg)
        {
            bModDoc = false;

            string fileN = "AcceleratorRoot.cui";
            src = Path.Combine(src, fileN);
            trg = Path.Combine(trg, fileN);
            if (!File.Exists(src) || !File.Exists(trg))
            {
                txLog += string.Format(" Missing {0}\r\n", fileN);
                return;
            }

            if (FileCompare(src, trg))
            {
                txLog += string.Format(" Skip {0}\r\n", fileN);
                return;
            }

            try
            {
                XmlDocument sdoc = new XmlDocument();
                sdoc.Load(src);
                XmlDocument tdoc = new XmlDocument();
                tdoc.Load(trg);

                List<string> uids = new List<string>();
                List<string> allT = new List<string>();
                // uids holds the target UIDs for the collision test. allT holds the serialized
                // elements used for the identity test.
                foreach (XmlElement tgrp in tdoc.GetElementsByTagName("MenuAccelerator"))
                {
                    uids.Add(tgrp.GetAttribute("UID"));
                    allT.Add(tgrp.OuterXml);
                }
                foreach (XmlElement sgrp in sdoc.GetElementsByTagName("MenuAccelerator"))
                {
                    // OuterXml comparison is exact and case-sensitive. An accelerator that differs
                    // only in formatting is added as a second copy.
                    if (!allT.Contains(sgrp.OuterXml))
                    {
                        XmlElement tgrp = (XmlElement)tdoc.ImportNode(sgrp, true);
                        string org = tgrp.GetAttribute("UID");
                        string trial = org;
                        int cnt = 0;
                        // Hex suffix search as in MenuGroupSub. Here the comparison is
                        // case-sensitive, and uids is not extended with the UIDs just assigned.
                        while (uids.Contains(trial))
                        {
                            trial = string.Format("{0}{1:X}", org, cnt);
                            cnt++;
                        }
                        tgrp.SetAttribute("UID", trial);
                        tdoc.DocumentElement.AppendChild(tgrp);
                        // Macro references inside the copied element are rewritten after it is
                        // appended, so they point at the UIDs the source macros received in the
                        // target.
                        foreach (XmlElement item in tgrp.GetElementsByTagName("MacroRef"))
                        {
                            org = item.GetAttribute("MenuMacroID");
                            if (uidMap.ContainsKey(org))
                            {
                                item.SetAttribute("MenuMacroID", uidMap[org]);
                            }
                        }
                        bModDoc = true;
                    }
                }

                if (bModDoc)
                {
                    saveCUIXML(tdoc, trg);
                }
            }
            catch (Exception ex)
            {
                txLog += ex.Message + "\r\n";
            }
        }

        /// <summary>
        /// Applies the accelerator merge to the ButtonGroup elements of the digitizer part. Groups
        /// not present verbatim in the target are appended with a free UID and remapped macro
        /// references.
        /// </summary>
        private void DigitizerButtonRootProc(string src, string trg)
        {
            bModDoc = false;

            string fileN = "DigitizerButtonRoot.cui";
            src = Path.Combine(src, fileN);
            trg = Path.Combine(trg, fileN);
            if (!File.Exists(src) || !File.Exists(trg))
            {
                txLog += string.Format(" Missing {0}\r\n", fileN);
                return;
            }

            if (FileCompare(src, trg))
            {
                txLog += string.Format(" Skip {0}\r\n", fileN);
                return;
            }

            try
            {
                XmlDocument sdoc = new XmlDocument();
                sdoc.Load(src);
                XmlDocument tdoc = new XmlDocument();
                tdoc.Load(trg);

                List<string> uids = new List<string>();
                List<string> allT = new List<string>();
                foreach (XmlElement tgrp in tdoc.GetElementsByTagName("ButtonGroup"))
                {
                    uids.Add(tgrp.GetAttribute("UID"));
                    allT.Add(tgrp.OuterXml);
                }
                foreach (XmlElement sgrp in sdoc.GetElementsByTagName("ButtonGroup"))
                {
                    // Identity is the full serialized group, as for accelerators.
                    if (!allT.Contains(sgrp.OuterXml))
                    {
                        XmlElement tgrp = (XmlElement)tdoc.ImportNode(sgrp, true);
                        string org = tgrp.GetAttribute("UID");
                        string trial = org;
                        int cnt = 0;
                        while (uids.Contains(trial))
                        {
                            trial = string.Format("{0}{1:X}", org, cnt);
                            cnt++;
                        }
                        tgrp.SetAttribute("UID", trial);
                        tdoc.DocumentElement.AppendChild(tgrp);
                        foreach (XmlElement item in tgrp.GetElementsByTagName("MacroRef"))
                        {
                            org = item.GetAttribute("MenuMacroID");
                            if (uidMap.ContainsKey(org))
                            {
                                item.SetAttribute("MenuMacroID", uidMap[org]);
                            }
                        }
                        bModDoc = true;
                    }
                }
                if (bModDoc)
                {
                    saveCUIXML(tdoc, trg);
                }
            }
            catch (Exception ex)
            {
                txLog += ex.Message + "\r\n";
            }
        }

        /// <summary>
        /// Adds double-click actions for object types the target does not handle yet. Identity is
        /// the DxfName attribute, so when the target already has an action for a DxfName it is kept
        /// and the source action is dropped.
        /// </summary>
        private void DoubleClickRootProc(string src, string trg)
        {
            bModDoc = false;

            string fileN = "DoubleClickRoot.cui";
            src = Path.Combine(src, fileN);
            trg = Path.Combine(trg, fileN);
            if (!File.Exists(src) || !File.Exists(trg))
            {
                txLog += string.Format(" Missing {0}\r\n", fileN);
                return;
            }

            if (FileCompare(src, trg))
            {
                txLog += string.Format(" Skip {0}\r\n", fileN);
                return;
            }

            try
            {
                XmlDocument sdoc = new XmlDocument();
                sdoc.Load(src);
                XmlDocument tdoc = new XmlDocument();
                tdoc.Load(trg);

                List<string> uids = new List<string>();
                List<string> allT = new List<string>();
                // Target actions are indexed by DxfName; the UIDs are kept only for the collision
                // test.
                foreach (XmlElement tgrp in tdoc.GetElementsByTagName("DoubleClickAction"))
                {
                    uids.Add(tgrp.GetAttribute("UID"));
                    allT.Add(tgrp.GetAttribute("DxfName"));
                }
                foreach (XmlElement sgrp in sdoc.GetElementsByTagName("DoubleClickAction"))
                {
                    // DxfName is compared case-sensitively.
                    if (!allT.Contains(sgrp.GetAttribute("DxfName")))
                    {
                        XmlElement tgrp = (XmlElement)tdoc.ImportNode(sgrp, true);
                        string org = tgrp.GetAttribute("UID");
                        string trial = org;
                        int cnt = 0;
                        while (uids.Contains(trial))
                        {
                            trial = string.Format("{0}{1:X}", org, cnt);
                            cnt++;
                        }
                        tgrp.SetAttribute("UID", trial);
                        tdoc.DocumentElement.AppendChild(tgrp);
                        foreach (XmlElement item in tgrp.GetElementsByTagName("MacroRef"))
                        {
                            org = item.GetAttribute("MenuMacroID");
                            if (uidMap.ContainsKey(org))
                            {
                                item.SetAttribute("MenuMacroID", uidMap[org]);
                            }
                        }
                        bModDoc = true;
                    }
                }
                if (bModDoc)
                {
                    saveCUIXML(tdoc, trg);
                }
            }
            catch (Exception ex)
            {
                txLog += ex.Message + "\r\n";
            }
        }

        /// <summary>
        /// Adds image menu items to an image menu present in both archives. An item is identified
        /// by its DisplayName text joined to its macro ID with a colon, for example
        /// Circle:ID_Circle. Each item added gets a free UID, and its macro reference is remapped
        /// through uidMap.
        /// </summary>
        private void ImageMenuSub(XmlElement sgrp, XmlElement tgrp)
        {
            List<string> match = new List<string>();
            List<string> uids = new List<string>();

            foreach (XmlElement mitem in tgrp.GetElementsByTagName("ImageMenuItem"))
            {
                uids.Add(mitem.GetAttribute("UID"));
                XmlElement macro_ref = (XmlElement)mitem.GetElementsByTagName("MacroRef").Item(0);
                // Each item is assumed to have a MacroRef and a DisplayName child. The key uses
                // the macro ID as written, before any remapping.
                string item_name = string.Format("{0}:{1}", mitem.GetElementsByTagName("DisplayName").Item(0).InnerText, macro_ref.GetAttribute("MenuMacroID"));
                match.Add(item_name);
            }

            foreach (XmlElement mitem in sgrp.GetElementsByTagName("ImageMenuItem"))
            {
                XmlElement macro_ref = (XmlElement)mitem.GetElementsByTagName("MacroRef").Item(0);
                string item_name = string.Format("{0}:{1}", mitem.GetElementsByTagName("DisplayName").Item(0).InnerText, macro_ref.GetAttribute("MenuMacroID"));
                // The source key holds the source macro ID. An item whose macro was renamed in the
                // target therefore does not match the existing target item and is added with the
                // remapped ID.
                if (!match.Contains(item_name))
                {
                    XmlElement nitem = (XmlElement)tgrp.OwnerDocument.ImportNode(mitem, true);
                    int cnt = 0;
                    string org = nitem.GetAttribute("UID");
                    string trial = org;
                    while (uids.Contains(trial))
                    {
                        trial = string.Format("{0}{1:X}", org, cnt);
                        cnt++;
                    }
                    nitem.SetAttribute("UID", trial);
                    tgrp.AppendChild(nitem);

                    foreach (XmlElement item in nitem.GetElementsByTagName("MacroRef"))
                    {
                        org = item.GetAttribute("MenuMacroID");
                        if (uidMap.ContainsKey(org))
                        {
                            item.SetAttribute("MenuMacroID", uidMap[org]);
                        }
                    }
                    bModDoc = true;
                }
            }
        }

        /// <summary>
        /// Pairs source and target image menus by their first Alias text, ignoring case. A paired
        /// menu is merged item by item through ImageMenuSub. A menu without a partner is imported
        /// whole and its macro references are remapped.
        /// </summary>
        private void ImageMenuRootProc(string src, string trg)
        {
            bModDoc = false;

            string fileN = "ImageMenuRoot.cui";
            src = Path.Combine(src, fileN);
            trg = Path.Combine(trg, fileN);
            if (!File.Exists(src) || !File.Exists(trg))
            {
                txLog += string.Format(" Missing {0}\r\n", fileN);
                return;
            }

            if (FileCompare(src, trg))
            {
                txLog += string.Format(" Skip {0}\r\n", fileN);
                return;
            }

            try
            {
                XmlDocument sdoc = new XmlDocument();
                sdoc.Load(src);
                XmlDocument tdoc = new XmlDocument();
                tdoc.Load(trg);

                foreach (XmlElement sgrp in sdoc.GetElementsByTagName("ImageMenu"))
                {
                    bool done = false;
                    // The target list is scanned for every source menu, so the work grows with the
                    // product of the two menu counts.
                    foreach (XmlElement tgrp in tdoc.GetElementsByTagName("ImageMenu"))
                    {
                        // The break on the first match means only the first target menu carrying
                        // that alias is merged.
                        string sname = sgrp.GetElementsByTagName("Alias").Item(0).InnerText;
                        string tname = tgrp.GetElementsByTagName("Alias").Item(0).InnerText;
                        if (string.Compare(sname, tname, true) == 0)
                        {
                            ImageMenuSub(sgrp, tgrp);
                            done = true;
                            break;
                        }
                    }
                    // No alias matched. The menu is appended under the document root with its UID
                    // unchanged.
                    if (!done)
                    {
                        XmlElement tgrp = (XmlElement)tdoc.ImportNode(sgrp, true);
                        tdoc.DocumentElement.AppendChild(tgrp);
                        foreach (XmlElement item in tgrp.GetElementsByTagName("MacroRef"))
                        {
                            string org = item.GetAttribute("MenuMacroID");
                            if (uidMap.ContainsKey(org))
                            {
                                item.SetAttribute("MenuMacroID", uidMap[org]);
                            }
                        }
                        bModDoc = true;
                    }
                }

                if (bModDoc)
                {
                    saveCUIXML(tdoc, trg);
                }
            }
            catch (Exception ex)
            {
                txLog += ex.Message + "\r\n";
            }
        }

        /// <summary>
        /// Adds button items that the matched target group does not have. A button is identified by
        /// its macro ID alone, so a source button bound to a macro the target group already uses on
        /// another button is dropped.
        /// </summary>
        private void MouseButtonSub(XmlElement sgrp, XmlElement tgrp)
        {
            List<string> uids = new List<string>();
            List<string> match = new List<string>();

            foreach (XmlElement mitem in tgrp.GetElementsByTagName("ButtonItem"))
            {
                uids.Add(mitem.GetAttribute("UID"));
                // Each button item is assumed to carry a MacroRef.
                string item_name = ((XmlElement)mitem.GetElementsByTagName("MacroRef").Item(0)).GetAttribute("MenuMacroID");
                match.Add(item_name);
            }

            foreach (XmlElement mitem in sgrp.GetElementsByTagName("ButtonItem"))
            {
                string item_name = ((XmlElement)mitem.GetElementsByTagName("MacroRef").Item(0)).GetAttribute("MenuMacroID");

                // The source macro ID is compared before remapping, as in the other item merges.
                if (!match.Contains(item_name))
                {
                    XmlElement nitem = (XmlElement)tgrp.OwnerDocument.ImportNode(mitem, true);
                    int cnt = 0;
                    string org = nitem.GetAttribute("UID");
                    string trial = org;
                    while (uids.Contains(trial))
                    {
                        trial = string.Format("{0}{1:X}", org, cnt);
                        cnt++;
                    }
                    nitem.SetAttribute("UID", trial);
                    tgrp.AppendChild(nitem);

                    foreach (XmlElement item in nitem.GetElementsByTagName("MacroRef"))
                    {
                        org = item.GetAttribute("MenuMacroID");
                        if (uidMap.ContainsKey(org))
                        {
                            item.SetAttribute("MenuMacroID", uidMap[org]);
                        }
                    }
                    bModDoc = true;
                }
            }
        }

        /// <summary>
        /// Pairs ButtonGroup elements of the mouse button part by Alias text, ignoring case. Paired
        /// groups are merged through MouseButtonSub. Unpaired groups are imported whole with their
        /// macro references remapped.
        /// </summary>
        private void MouseButtonRootProc(string src, string trg)
        {
            bModDoc = false;

            string fileN = "MouseButtonRoot.cui";
            src = Path.Combine(src, fileN);
            trg = Path.Combine(trg, fileN);
            if (!File.Exists(src) || !File.Exists(trg))
            {
                txLog += string.Format(" Missing {0}\r\n", fileN);
                return;
            }

            if (FileCompare(src, trg))
            {
                txLog += string.Format(" Skip {0}\r\n", fileN);
                return;
            }

            try
            {
                XmlDocument sdoc = new XmlDocument();
                sdoc.Load(src);
                XmlDocument tdoc = new XmlDocument();
                tdoc.Load(trg);

                // Only the first Alias element of each group is compared, and only the first
                // target match is merged.
                foreach (XmlElement sgrp in sdoc.GetElementsByTagName("ButtonGroup"))
                {
                    bool done = false;
                    foreach (XmlElement tgrp in tdoc.GetElementsByTagName("ButtonGroup"))
                    {
                        string sname = sgrp.GetElementsByTagName("Alias").Item(0).InnerText;
                        string tname = tgrp.GetElementsByTagName("Alias").Item(0).InnerText;
                        if (string.Compare(sname, tname, true) == 0)
                        {
                            MouseButtonSub(sgrp, tgrp);
                            done = true;
                            break;
                        }
                    }
                    if (!done)
                    {
                        XmlElement tgrp = (XmlElement)tdoc.ImportNode(sgrp, true);
                        tdoc.DocumentElement.AppendChild(tgrp);
                        foreach (XmlElement item in tgrp.GetElementsByTagName("MacroRef"))
                        {
                            string org = item.GetAttribute("MenuMacroID");
                            if (uidMap.ContainsKey(org))
                            {
                                item.SetAttribute("MenuMacroID", uidMap[org]);
                            }
                        }
                        bModDoc = true;
                    }
                }

                if (bModDoc)
                {
                    saveCUIXML(tdoc, trg);
                }
            }
            catch (Exception ex)
            {
                txLog += ex.Message + "\r\n";
            }
        }

        /// <summary>
        /// Adds quick access toolbar standard items that the target lacks, identified by their Id
        /// attribute. New items get a free UID. They are collected from all source toolbars but
        /// placed in the target's first QuickAccessToolbar.
        /// </summary>
        private void QuickAccessToolbarRootProc(string src, string trg)
        {
            bModDoc = false;
            string fileN = "QuickAccessToolbarRoot.cui";
            src = Path.Combine(src, fileN);
            trg = Path.Combine(trg, fileN);
            if (!File.Exists(src) || !File.Exists(trg))
            {
                txLog += string.Format(" Missing {0}\r\n", fileN);
                return;
            }

            if (FileCompare(src, trg))
            {
                txLog += string.Format(" Skip {0}\r\n", fileN);
                return;
            }

            try
            {
                XmlDocument sdoc = new XmlDocument();
                sdoc.Load(src);
                XmlDocument tdoc = new XmlDocument();
                tdoc.Load(trg);

                // Only the first QuickAccessToolbar element of the target receives new items. A
                // target without one makes the append throw, and the catch logs the error.
                XmlElement tGroup = (XmlElement)tdoc.GetElementsByTagName("QuickAccessToolbar").Item(0);
                List<string> uids = new List<string>();
                List<string> match = new List<string>();
                foreach (XmlElement tgrp in tdoc.GetElementsByTagName("QuickAccessToolbarStandardItem"))
                {
                    uids.Add(tgrp.GetAttribute("UID"));
                    match.Add(tgrp.GetAttribute("Id"));
                }
                foreach (XmlElement sgrp in sdoc.GetElementsByTagName("QuickAccessToolbarStandardItem"))
                {
                    // The Id test is case-sensitive. No macro remapping is done because these
                    // items are matched by Id, not by macro reference.
                    if (!match.Contains(sgrp.GetAttribute("Id")))
                    {
                        XmlElement tgrp = (XmlElement)tdoc.ImportNode(sgrp, true);
                        string org = tgrp.GetAttribute("UID");
                        string trial = org;
                        int cnt = 0;
                        while (uids.Contains(trial))
                        {
                            trial = string.Format("{0}{1:X}", org, cnt);
                            cnt++;
                        }
                        tgrp.SetAttribute("UID", trial);
                        tGroup.AppendChild(tgrp);
                        bModDoc = true;
                    }
                }
                if (bModDoc)
                {
                    saveCUIXML(tdoc, trg);
                }
            }
            catch (Exception ex)
            {
                txLog += ex.Message + "\r\n";
            }
        }

        /// <summary>
        /// Merges tablet menu items keyed by macro ID. Items flagged BlankLine=true are ignored on
        /// both sides because they have no MacroRef to read, so blank lines from the source are
        /// never copied.
        /// </summary>
        private void TabletMenuSub(XmlElement sgrp, XmlElement tgrp)
        {
            List<string> uids = new List<string>();
            List<string> match = new List<string>();
            foreach (XmlElement mitem in tgrp.GetElementsByTagName("TabletMenuItem"))
            {
                // The flag test ignores case, so True and TRUE also mark a blank line.
                if (string.Compare(mitem.GetAttribute("BlankLine"), "true", true) != 0)
                {
                    uids.Add(mitem.GetAttribute("UID"));
                    string item_name = ((XmlElement)mitem.GetElementsByTagName("MacroRef").Item(0)).GetAttribute("MenuMacroID");
                    match.Add(item_name);
                }
            }

            // Blank target items were not added to uids, so a copied item may take a UID that only
            // a blank line uses.
            foreach (XmlElement mitem in sgrp.GetElementsByTagName("TabletMenuItem"))
            {
                if (string.Compare(mitem.GetAttribute("BlankLine"), "true", true) != 0)
                {
                    string item_name = ((XmlElement)mitem.GetElementsByTagName("MacroRef").Item(0)).GetAttribute("MenuMacroID");
                    if (!match.Contains(item_name))
                    {
                        XmlElement nitem = (XmlElement)tgrp.OwnerDocument.ImportNode(mitem, true);
                        int cnt = 0;
                        string org = nitem.GetAttribute("UID");
                        string trial = org;
                        while (uids.Contains(trial))
                        {
                            trial = string.Format("{0}{1:X}", org, cnt);
                            cnt++;
                        }
                        nitem.SetAttribute("UID", trial);
                        tgrp.AppendChild(nitem);

                        foreach (XmlElement item in nitem.GetElementsByTagName("MacroRef"))
                        {
                            org = item.GetAttribute("MenuMacroID");
                            if (uidMap.ContainsKey(org))
                            {
                                item.SetAttribute("MenuMacroID", uidMap[org]);
                            }
                        }
                        bModDoc = true;
                    }
                }
            }
        }

        /// <summary>
        /// Pairs TabletMenu elements by Alias text, ignoring case. Paired menus are merged through
        /// TabletMenuSub. Unpaired ones are imported whole with their macro references remapped.
        /// </summary>
        private void TabletMenuRootProc(string src, string trg)
        {
            bModDoc = false;

            string fileN = "TabletMenuRoot.cui";
            src = Path.Combine(src, fileN);
            trg = Path.Combine(trg, fileN);
            if (!File.Exists(src) || !File.Exists(trg))
            {
                txLog += string.Format(" Missing {0}\r\n", fileN);
                return;
            }

            if (FileCompare(src, trg))
            {
                txLog += string.Format(" Skip {0}\r\n", fileN);
                return;
            }

            try
            {
                XmlDocument sdoc = new XmlDocument();
                sdoc.Load(src);
                XmlDocument tdoc = new XmlDocument();
                tdoc.Load(trg);

                foreach (XmlElement sgrp in sdoc.GetElementsByTagName("TabletMenu"))
                {
                    bool done = false;
                    foreach (XmlElement tgrp in tdoc.GetElementsByTagName("TabletMenu"))
                    {
                        string sname = sgrp.GetElementsByTagName("Alias").Item(0).InnerText;
                        string tname = tgrp.GetElementsByTagName("Alias").Item(0).InnerText;
                        if (string.Compare(sname, tname, true) == 0)
                        {
                            TabletMenuSub(sgrp, tgrp);
                            done = true;
                            break;
                        }
                    }
                    if (!done)
                    {
                        XmlElement tgrp = (XmlElement)tdoc.ImportNode(sgrp, true);
                        tdoc.DocumentElement.AppendChild(tgrp);

                        foreach (XmlElement item in tgrp.GetElementsByTagName("MacroRef"))
                        {
                            string org = item.GetAttribute("MenuMacroID");
                            if (uidMap.ContainsKey(org))
                            {
                                item.SetAttribute("MenuMacroID", uidMap[org]);
                            }
                        }
                        bModDoc = true;
                    }
                }
                if (bModDoc)
                {
                    saveCUIXML(tdoc, trg);
                }
            }
            catch (Exception ex)
            {
                txLog += ex.Message + "\r\n";
            }
        }

        /// <summary>
        /// Appends source toolbar entries that the matched target toolbar lacks. Buttons are keyed
        /// as element name plus macro ID, fly-outs as name plus pTargetAlias, controls as name plus
        /// Control, for example ToolbarButton:ID_Line. Separator buttons and other child kinds are
        /// ignored. A single separator is appended before the first addition, so the added entries
        /// form one group after the existing ones.
        /// </summary>
        private void ToolbarSub(XmlElement sgrp, XmlElement tgrp)
        {
            List<string> uids = new List<string>();
            List<string> match = new List<string>();
            string item_name;
            bool insert_sep = false;

            // Only direct children are scanned. Buttons nested inside other elements do not enter
            // the key lists.
            foreach (XmlElement mitem in tgrp.ChildNodes)
            {
                if (string.Compare(mitem.Name, "ToolbarButton") == 0)
                {
                    if (string.Compare(mitem.GetAttribute("IsSeparator"), "true", true) != 0)
                    {
                        uids.Add(mitem.GetAttribute("UID"));
                        XmlElement match_ref = (XmlElement)mitem.GetElementsByTagName("MacroRef").Item(0);
                        item_name = string.Format("{0}:{1}", mitem.Name, match_ref.GetAttribute("MenuMacroID"));
                        match.Add(item_name);
                    }
                }
                else if (string.Compare(mitem.Name, "ToolbarFlyout") == 0)
                {
                    uids.Add(mitem.GetAttribute("UID"));
                    item_name = string.Format("{0}:{1}", mitem.Name, mitem.GetAttribute("pTargetAlias"));
                    match.Add(item_name);
                }
                else if (string.Compare(mitem.Name, "ToolbarControl") == 0)
                {
                    uids.Add(mitem.GetAttribute("UID"));
                    item_name = string.Format("{0}:{1}", mitem.Name, mitem.GetAttribute("Control"));
                    match.Add(item_name);
                }
            }

            foreach (XmlElement mitem in sgrp.ChildNodes)
            {
                if (string.Compare(mitem.Name, "ToolbarButton") == 0)
                {
                    // Source separators are never copied. Only the one generated separator below
                    // separates the added entries.
                    if (string.Compare(mitem.GetAttribute("IsSeparator"), "true", true) == 0)
                    {
                        continue;
                    }
                    XmlElement macro_ref = (XmlElement)mitem.GetElementsByTagName("MacroRef").Item(0);
                    item_name = string.Format("{0}:{1}", mitem.Name, macro_ref.GetAttribute("MenuMacroID"));
                }
                else if (string.Compare(mitem.Name, "ToolbarFlyout") == 0)
                {
                    item_name = string.Format("{0}:{1}", mitem.Name, mitem.GetAttribute("pTargetAlias"));
                }
                else if (string.Compare(mitem.Name, "ToolbarControl") == 0)
                {
                    item_name = string.Format("{0}:{1}", mitem.Name, mitem.GetAttribute("Control"));
                }
                else
                {
                    continue;
                }

                if (!match.Contains(item_name))
                {
                    // insert_sep makes sure at most one separator is generated per toolbar per
                    // merge, and only if at least one entry is added.
                    if (!insert_sep)
                    {
                        XmlElement sep = tgrp.OwnerDocument.CreateElement("ToolbarButton");
                        sep.SetAttribute("IsSeparator", "true");
                        // The separator's UID starts from a fixed base and gets a hex suffix while
                        // it collides with a target UID, like the copied entries do.
                        string org = "TBBS_190";
                        string trial = org;
                        int cnt = 0;
                        while (uids.Contains(trial))
                        {
                            trial = string.Format("{0}{1:X}", org, cnt);
                            cnt++;
                        }
                        sep.SetAttribute("UID", trial);
                        tgrp.AppendChild(sep);
                        // Later additions in the same toolbar append directly after the entries
                        // already added.
                        insert_sep = true;
                    }

                    XmlElement nitem = (XmlElement)tgrp.OwnerDocument.ImportNode(mitem, true);
                    int tcnt = 0;
                    string torg = nitem.GetAttribute("UID");
                    string ttrial = torg;
                    // Copied entries get the same hex suffix search against the target toolbar's
                    // UIDs. Collisions with UIDs in other toolbars are not checked.
                    while (uids.Contains(ttrial))
                    {
                        ttrial = string.Format("{0}{1:X}", torg, tcnt);
                        tcnt++;
                    }
                    nitem.SetAttribute("UID", ttrial);
                    tgrp.AppendChild(nitem);

                    foreach (XmlElement item in nitem.GetElementsByTagName("MacroRef"))
                    {
                        torg = item.GetAttribute("MenuMacroID");
                        if (uidMap.ContainsKey(torg))
                        {
                            item.SetAttribute("MenuMacroID", uidMap[torg]);
                        }
                    }
                    bModDoc = true;
                }
            }
        }

        /// <summary>
        /// Pairs toolbars by exact UID through XPath. A matched toolbar is merged by ToolbarSub. A
        /// missing one is imported whole with its macro references remapped and its UID unchanged.
        /// </summary>
        private void ToolbarRootProc(string src, string trg)
        {
            bModDoc = false;

            string fileN = "ToolbarRoot.cui";
            src = Path.Combine(src, fileN);
            trg = Path.Combine(trg, fileN);
            if (!File.Exists(src) || !File.Exists(trg))
            {
                txLog += string.Format(" Missing {0}\r\n", fileN);
                return;
            }

            if (FileCompare(src, trg))
            {
                txLog += string.Format(" Skip {0}\r\n", fileN);
                return;
            }

            try
            {
                XmlDocument sdoc = new XmlDocument();
                sdoc.Load(src);
                XmlDocument tdoc = new XmlDocument();
                tdoc.Load(trg);

                foreach (XmlElement sgrp in sdoc.GetElementsByTagName("Toolbar"))
                {
                    // Toolbars and pop menus are paired by UID, whereas image, tablet and mouse
                    // menus are paired by Alias.
                    string match = string.Format("//Toolbar[@UID='{0}']", sgrp.GetAttribute("UID"));
                    XmlElement tgrp = (XmlElement)tdoc.SelectSingleNode(match);
                    if (tgrp != null)
                    {
                        ToolbarSub(sgrp, tgrp);
                    }
                    else
                    {
                        tgrp = (XmlElement)tdoc.ImportNode(sgrp, true);
                        tdoc.DocumentElement.AppendChild(tgrp);

                        foreach (XmlElement item in tgrp.GetElementsByTagName("MacroRef"))
                        {
                            string org = item.GetAttribute("MenuMacroID");
                            if (uidMap.ContainsKey(org))
                            {
                                item.SetAttribute("MenuMacroID", uidMap[org]);
                            }
                        }
                        bModDoc = true;
                    }

                }
                if (bModDoc)
                {
                    saveCUIXML(tdoc, trg);
                }
            }
            catch (Exception ex)
            {
                txLog += ex.Message + "\r\n";
            }
        }

        /// <summary>
        /// Merges pop menu children the way ToolbarSub does. Items are keyed by element name plus
        /// macro ID and submenu references by name plus pUID. Separators are ignored, and one
        /// separator is appended before the first added entry.
        /// </summary>
        private void PopMenuSub(XmlElement sgrp, XmlElement tgrp)
        {
            List<string> uids = new List<string>();
            List<string> match = new List<string>();
            string item_name;
            bool insert_sep = false;

            // Only direct children of the menu are scanned, so entries of nested submenus are
            // handled through their own PopMenu element.
            foreach (XmlElement mitem in tgrp.ChildNodes)
            {
                if (string.Compare(mitem.Name, "PopMenuItem") == 0)
                {
                    if (string.Compare(mitem.GetAttribute("IsSeparator"), "true", true) != 0)
                    {
                        uids.Add(mitem.GetAttribute("UID"));
                        XmlElement match_ref = (XmlElement)mitem.GetElementsByTagName("MacroRef").Item(0);
                        item_name = string.Format("{0}:{1}", mitem.Name, match_ref.GetAttribute("MenuMacroID"));
                        match.Add(item_name);
                    }
                }
                else if (string.Compare(mitem.Name, "PopMenuRef") == 0)
                {
                    uids.Add(mitem.GetAttribute("UID"));
                    // Submenu references are identified by the pUID they point to, so two
                    // references to the same submenu count as one.
                    item_name = string.Format("{0}:{1}", mitem.Name, mitem.GetAttribute("pUID"));
                    match.Add(item_name);
                }
            }

            foreach (XmlElement mitem in sgrp.ChildNodes)
            {
                if (string.Compare(mitem.Name, "PopMenuItem") == 0)
                {
                    if (string.Compare(mitem.GetAttribute("IsSeparator"), "true", true) == 0)
                    {
                        continue;
                    }
                    XmlElement macro_ref = (XmlElement)mitem.GetElementsByTagName("MacroRef").Item(0);
                    item_name = string.Format("{0}:{1}", mitem.Name, macro_ref.GetAttribute("MenuMacroID"));
                }
                else if (string.Compare(mitem.Name, "PopMenuRef") == 0)
                {
                    item_name = string.Format("{0}:{1}", mitem.Name, mitem.GetAttribute("pUID"));
                }
                else
                {
                    continue;
                }

                if (!match.Contains(item_name))
                {
                    // One generated separator per menu, with a UID derived from a fixed base plus
                    // a hex suffix while it collides.
                    if (!insert_sep)
                    {
                        XmlElement sep = tgrp.OwnerDocument.CreateElement("PopMenuItem");
                        sep.SetAttribute("IsSeparator", "true");
                        string org = "PMIS_190";
                        string trial = org;
                        int cnt = 0;
                        while (uids.Contains(trial))
                        {
                            trial = string.Format("{0}{1:X}", org, cnt);
                            cnt++;
                        }
                        sep.SetAttribute("UID", trial);
                        tgrp.AppendChild(sep);
                        insert_sep = true;
                    }

                    XmlElement nitem = (XmlElement)tgrp.OwnerDocument.ImportNode(mitem, true);
                    int tcnt = 0;
                    string torg = nitem.GetAttribute("UID");
                    string ttrial = torg;
                    while (uids.Contains(ttrial))
                    {
                        ttrial = string.Format("{0}{1:X}", torg, tcnt);
                        tcnt++;
                    }
                    nitem.SetAttribute("UID", ttrial);
                    tgrp.AppendChild(nitem);

                    foreach (XmlElement item in nitem.GetElementsByTagName("MacroRef"))
                    {
                        torg = item.GetAttribute("MenuMacroID");
                        if (uidMap.ContainsKey(torg))
                        {
                            item.SetAttribute("MenuMacroID", uidMap[torg]);
                        }
                    }
                    bModDoc = true;
                }
            }
        }

        /// <summary>
        /// Pairs PopMenu elements by exact UID. Matched menus are merged by PopMenuSub. Missing
        /// ones are imported whole with their macro references remapped.
        /// </summary>
        private void PopMenuRootProc(string src, string trg)
        {
            bModDoc = false;

            string fileN = "PopMenuRoot.cui";
            src = Path.Combine(src, fileN);
            trg = Path.Combine(trg, fileN);
            if (!File.Exists(src) || !File.Exists(trg))
            {
                txLog += string.Format(" Missing {0}\r\n", fileN);
                return;
            }

            if (FileCompare(src, trg))
            {
                txLog += string.Format(" Skip {0}\r\n", fileN);
                return;
            }

            try
            {
                XmlDocument sdoc = new XmlDocument();
                sdoc.Load(src);
                XmlDocument tdoc = new XmlDocument();
                tdoc.Load(trg);

                foreach (XmlElement sgrp in sdoc.GetElementsByTagName("PopMenu"))
                {
                    // The UID goes into the XPath text as is.
                    string match = string.Format("//PopMenu[@UID='{0}']", sgrp.GetAttribute("UID"));
                    XmlElement tgrp = (XmlElement)tdoc.SelectSingleNode(match);
                    if (tgrp != null)
                    {
                        PopMenuSub(sgrp, tgrp);
                    }
                    else
                    {
                        tgrp = (XmlElement)tdoc.ImportNode(sgrp, true);
                        tdoc.DocumentElement.AppendChild(tgrp);

                        foreach (XmlElement item in tgrp.GetElementsByTagName("MacroRef"))
                        {
                            string org = item.GetAttribute("MenuMacroID");
                            if (uidMap.ContainsKey(org))
                            {
                                item.SetAttribute("MenuMacroID", uidMap[org]);
                            }
                        }
                        bModDoc = true;
                    }
                }
                if (bModDoc)
                {
                    saveCUIXML(tdoc, trg);
                }
            }
            catch (Exception ex)
            {
                txLog += ex.Message + "\r\n";
            }
        }

        /// <summary>
        /// Places one source ribbon command button into a target panel's area after its
        /// RibbonPanelBreak, creating the break when there is none. The rows after the break hold
        /// at least six buttons, or as many as the fullest existing row, and a new row is started
        /// when the last child is the break or a full row. The button is imported in small style
        /// without text, and its macro ID is remapped.
        /// </summary>
        private void InsertAfterPanelBreak(XmlElement tgrp, XmlElement el)
        {
            // A plain name in SelectSingleNode finds only a direct child break of the panel.
            XmlElement item = (XmlElement)tgrp.SelectSingleNode("RibbonPanelBreak");
            if (item == null)
            {
                item = tgrp.OwnerDocument.CreateElement("RibbonPanelBreak");
                item.SetAttribute("id", "AcRibbonPanelBreak");
                // The new break's UID counts every break in the document plus one. With two breaks
                // present it becomes ID_RBNPNL_3.
                string uid = string.Format("ID_RBNPNL_{0}", tgrp.OwnerDocument.GetElementsByTagName("RibbonPanelBreak").Count + 1);
                item.SetAttribute("UID", uid);
                tgrp.AppendChild(item);
            }

            // maxCount starts at 6 and only grows. With rows of 4 and 8 buttons after the break it
            // becomes 8, so the last row fills up to 8 before a new row starts.
            int maxCount = 6;
            while ((item = (XmlElement)item.NextSibling)!=null)
            {
                if (item.Name == "RibbonRow")
                {
                    int itemCount = item.GetElementsByTagName("RibbonCommandButton").Count;
                    if (itemCount > maxCount)
                    {
                        maxCount = itemCount;
                    }
                }
            }

            // If the last child is neither the break nor a row, bRow stays false and the button is
            // appended inside that last element.
            item = (XmlElement)tgrp.LastChild;
            bool bRow = false;
            if (item.Name == "RibbonPanelBreak")
            {
                bRow = true;
            }

            if (item.Name == "RibbonRow")
            {
                int itemCount = item.GetElementsByTagName("RibbonCommandButton").Count;
                if (itemCount >= maxCount)
                {
                    bRow = true;
                }
            }

            // A new row is needed either right after a newly created or trailing break, or when
            // the last row already holds maxCount buttons.
            if (bRow)
            {
                item = tgrp.OwnerDocument.CreateElement("RibbonRow");
                // New row UIDs count every row in the document plus one, for example RBN_5 when
                // four rows exist.
                string uid = string.Format("RBN_{0}", tgrp.OwnerDocument.GetElementsByTagName("RibbonRow").Count + 1);
                item.SetAttribute("UID", uid);
                tgrp.AppendChild(item);
            }

            // Only the button's own MenuMacroID is remapped here. Nested elements of the button
            // are copied as they are.
            XmlElement tel = (XmlElement)tgrp.OwnerDocument.ImportNode(el, true);
            tel.SetAttribute("ButtonStyle", "SmallWithoutText");
            string org = tel.GetAttribute("MenuMacroID");
            if (uidMap.ContainsKey(org))
            {
                tel.SetAttribute("MenuMacroID", uidMap[org]);
            }
            item.AppendChild(tel);
            bModDoc = true;
        }

        /// <summary>
        /// Merges a source panel into the target panel with the same UID. A differing
        /// DialogBoxLauncher replaces the target's, or is inserted after the Name element when the
        /// target has none. Each source command button not found by its old or remapped macro ID is
        /// added, with as much of its missing container chain as the target lacks.
        /// </summary>
        private void RibbonPanelSub(XmlElement sgrp, XmlElement tgrp)
        {
            foreach (XmlElement sel in sgrp.GetElementsByTagName("DialogBoxLauncher"))
            {
                XmlElement tgrp_sel = (XmlElement)tgrp.SelectSingleNode("DialogBoxLauncher");
                if (tgrp_sel != null)
                {
                    // Launchers are compared by CommandID, ignoring case. An equal command leaves
                    // the target launcher untouched even if its other attributes differ.
                    if (string.Compare(sel.GetAttribute("CommandID"), tgrp_sel.GetAttribute("CommandID"), true) != 0)
                    {
                        XmlElement tel = (XmlElement)tgrp.OwnerDocument.ImportNode(sel, true);
                        tgrp_sel.ParentNode.ReplaceChild(tel, tgrp_sel);
                        bModDoc = true;
                    }
                }
                else
                {
                    XmlElement tel = (XmlElement)tgrp.OwnerDocument.ImportNode(sel, true);
                    XmlElement tgrp_name = (XmlElement)tgrp.SelectSingleNode("Name");
                    // InsertAfter with a null reference inserts at the start of the panel, so a
                    // panel without a Name element gets the launcher as its first child.
                    tgrp.InsertAfter(tel, tgrp_name);
                    bModDoc = true;
                }
            }

            foreach (XmlElement sel in sgrp.GetElementsByTagName("RibbonCommandButton"))
            {
                string org = sel.GetAttribute("MenuMacroID");
                string trial = "";
                // The leading .// keeps the search inside this target panel, so a button in
                // another panel does not count.
                string match = string.Format(".//RibbonCommandButton[@MenuMacroID='{0}']", org);

                // When the macro was renamed, the button may already be in the target under either
                // ID, so both are searched.
                if (uidMap.ContainsKey(org))
                {
                    trial = uidMap[org];
                    match = string.Format(".//RibbonCommandButton[@MenuMacroID='{0}' or @MenuMacroID='{1}']", org, trial);
                }

                XmlElement tel = (XmlElement)tgrp.SelectSingleNode(match);
                XmlElement parent_makeup = sel;
                // parent_makeup is always the highest source element known to be missing from the
                // target. Each step looks one level up. When the parent's UID exists in the
                // target, the whole missing subtree is copied there, which sets tel and ends the
                // loop.
                while (tel == null)
                {
                    XmlElement makeup = (XmlElement)parent_makeup.ParentNode;
                    // The climb reached the panel without finding a matching container, so only
                    // the single button is placed, in the area after the panel break.
                    if (makeup.Name == "RibbonPanelSource")
                    {
                        InsertAfterPanelBreak(tgrp, sel);
                        bModDoc = true;
                        break;
                    }
                    else
                    {
                        // Containers are matched by element name and UID anywhere inside the
                        // target panel.
                        match = string.Format(".//{0}[@UID='{1}']", makeup.Name, makeup.GetAttribute("UID"));
                        tel = (XmlElement)tgrp.SelectSingleNode(match);
                        if (tel != null)
                        {
                            parent_makeup = (XmlElement)tgrp.OwnerDocument.ImportNode(parent_makeup, true);
                            tel.AppendChild(parent_makeup);
                            // The copied subtree can contain renamed macros at any depth, so
                            // UpdateRibbonPanel rewrites its MenuMacroID and CommandID attributes
                            // through uidMap.
                            UpdateRibbonPanel(parent_makeup);
                            // The subtree is in the target right away, so later source buttons
                            // inside it are found by the search above and not added twice.
                            bModDoc = true;
                        }
                        else
                        {
                            parent_makeup = makeup;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends the panel references that the matched target tab lacks, compared by PanelId
        /// among the tab's direct children. UpdateRibbonTab is then called on each appended
        /// reference.
        /// </summary>
        private void RibbonTabSub(XmlElement sgrp, XmlElement tgrp)
        {
            foreach (XmlElement sel in sgrp.GetElementsByTagName("RibbonPanelSourceReference"))
            {
                // This is a relative query, so only panel references that are direct children of
                // the target tab are considered.
                string match = string.Format("RibbonPanelSourceReference[@PanelId='{0}']", sel.GetAttribute("PanelId"));
                XmlElement tel = (XmlElement)tgrp.SelectSingleNode(match);
                if (tel == null)
                {
                    tel = (XmlElement)tgrp.OwnerDocument.ImportNode(sel, true);
                    tgrp.AppendChild(tel);
                    UpdateRibbonTab(tel);
                    bModDoc = true;
                }
            }
        }

        /// <summary>
        /// Rewrites macro references through uidMap in a ribbon element and below it. It checks the
        /// element's own MenuMacroID, then every descendant's CommandID and MenuMacroID. bModDoc is
        /// set only when a value actually changes.
        /// </summary>
        private void UpdateRibbonPanel(XmlElement trg)
        {
            string org = trg.GetAttribute("MenuMacroID");
            if (uidMap.ContainsKey(org))
            {
                trg.SetAttribute("MenuMacroID", uidMap[org]);
                bModDoc = true;
            }

            foreach (XmlElement item in trg.SelectNodes(".//*[@CommandID]"))
            {
                org = item.GetAttribute("CommandID");
                if (uidMap.ContainsKey(org))
                {
                    item.SetAttribute("CommandID", uidMap[org]);
                    bModDoc = true;
                }
            }

            foreach (XmlElement item in trg.SelectNodes(".//*[@MenuMacroID]"))
            {
                org = item.GetAttribute("MenuMacroID");
                if (uidMap.ContainsKey(org))
                {
                    item.SetAttribute("MenuMacroID", uidMap[org]);
                    bModDoc = true;
                }
            }
        }

        /// <summary>
        /// Rewrites PanelId through panMap on every RibbonPanelSourceReference below the given
        /// element. GetElementsByTagName returns descendants, not the element itself.
        /// </summary>
        private void UpdateRibbonTab(XmlElement trg)
        {
            foreach (XmlElement item in trg.GetElementsByTagName("RibbonPanelSourceReference"))
            {
                string org = item.GetAttribute("PanelId");
                if (panMap.ContainsKey(org))
                {
                    item.SetAttribute("PanelId", panMap[org]);
                    bModDoc = true;
                }
            }
        }

        /// <summary>
        /// Merges ribbon panels first and tabs second, because the tab pass repoints panel
        /// references through panMap, which the panel pass fills. An element with the same UID
        /// whose XML differs, ignoring case, is merged in place. One the target lacks is appended
        /// to its collection, with a decimal suffix if its UID is taken.
        /// </summary>
        private void RibbonRootProc(string src, string trg)
        {
            bModDoc = false;

            string fileN = "RibbonRoot.cui";
            src = Path.Combine(src, fileN);
            trg = Path.Combine(trg, fileN);
            if (!File.Exists(src) || !File.Exists(trg))
            {
                txLog += string.Format(" Missing {0}\r\n", fileN);
                return;
            }

            if (FileCompare(src, trg))
            {
                txLog += string.Format(" Skip {0}\r\n", fileN);
                return;
            }

            try
            {
                XmlDocument sdoc = new XmlDocument();
                sdoc.Load(src);
                XmlDocument tdoc = new XmlDocument();
                tdoc.Load(trg);

                string match;
                List<string> uids = new List<string>();
                // Target panel UIDs for the collision test. The list is cleared and refilled with
                // tab UIDs before the second pass.
                foreach (XmlElement tgrp in tdoc.GetElementsByTagName("RibbonPanelSource"))
                {
                    uids.Add(tgrp.GetAttribute("UID"));
                }
                foreach (XmlElement sgrp in sdoc.GetElementsByTagName("RibbonPanelSource"))
                {
                    match = string.Format("//RibbonPanelSource[@UID='{0}']", sgrp.GetAttribute("UID"));
                    XmlElement tgrp = (XmlElement)tdoc.SelectSingleNode(match);
                    if (tgrp != null)
                    {
                        // string.Compare with ignoreCase true treats panels that differ only in
                        // letter case as equal, so they are left alone.
                        if (string.Compare(sgrp.OuterXml, tgrp.OuterXml, true) != 0)
                        {
                            RibbonPanelSub(sgrp, tgrp);
                        }
                    }
                    else
                    {
                        XmlElement nitem = (XmlElement)tdoc.ImportNode(sgrp, true);
                        string org = nitem.GetAttribute("UID");
                        string trial = org;
                        int cnt = 0;
                        while (uids.Contains(trial))
                        {
                            // The suffix here is decimal, unlike the hex suffixes in the other
                            // parts: ID_P0, ID_P1, up to ID_P9, then ID_P10.
                            trial = string.Format("{0}{1}", org, cnt);
                            cnt++;
                        }
                        nitem.SetAttribute("UID", trial);
                        // The mapping is recorded even when the UID stays the same, so panMap
                        // lists every panel added in this merge.
                        panMap[org] = trial;
                        // The panel goes into the first RibbonPanelSourceCollection anywhere in
                        // the target.
                        tdoc.SelectSingleNode("//RibbonPanelSourceCollection").AppendChild(nitem);
                        // The appended panel keeps the source macro IDs until UpdateRibbonPanel
                        // remaps them through uidMap.
                        UpdateRibbonPanel(nitem);
                        bModDoc = true;
                    }
                }

                // Same merge for tabs. Tab UIDs are collected separately because tabs and panels
                // are different collections.
                uids.Clear();
                foreach (XmlElement tgrp in tdoc.GetElementsByTagName("RibbonTabSource"))
                {
                    uids.Add(tgrp.GetAttribute("UID"));
                }
                foreach (XmlElement sgrp in sdoc.GetElementsByTagName("RibbonTabSource"))
                {
                    match = string.Format("//RibbonTabSource[@UID='{0}']", sgrp.GetAttribute("UID"));
                    XmlElement tgrp = (XmlElement)tdoc.SelectSingleNode(match);
                    if (tgrp != null)
                    {
                        if (string.Compare(sgrp.OuterXml, tgrp.OuterXml, true) != 0)
                        {
                            RibbonTabSub(sgrp, tgrp);
                        }
                    }
                    else
                    {
                        XmlElement nitem = (XmlElement)tdoc.ImportNode(sgrp, true);
                        string org = nitem.GetAttribute("UID");
                        string trial = org;
                        int cnt = 0;
                        while (uids.Contains(trial))
                        {
                            trial = string.Format("{0}{1}", org, cnt);
                            cnt++;
                        }
                        nitem.SetAttribute("UID", trial);
                        tabMap[org] = trial;
                        // UpdateRibbonTab repoints the tab's panel references at panels that were
                        // renamed in the pass above.
                        tdoc.SelectSingleNode("//RibbonTabSourceCollection").AppendChild(nitem);
                        UpdateRibbonTab(nitem);
                        bModDoc = true;
                    }

                }
                if (bModDoc)
                {
                    saveCUIXML(tdoc, trg);
                }
            }
            catch (Exception ex)
            {
                txLog += ex.Message + "\r\n";
            }
        }

        /// <summary>
        /// Updates one target workspace from the source workspace with the same UID. Pop menus,
        /// toolbars, quick access references, WSESW entries and ribbon tab references are each
        /// matched by their key attributes. A missing entry is appended to its root container, and
        /// a differing one replaces the target's. Ribbon tab references are the exception: their
        /// panel references are merged one by one.
        /// </summary>
        private void WorkspaceSub(XmlElement sgrp, XmlElement tgrp)
        {
            string match;
            foreach (XmlElement sel in sgrp.GetElementsByTagName("WSPop"))
            {
                string menuGroup = sel.GetAttribute("MenuGroup");
                string pUID = sel.GetAttribute("pUID");
                // The query is relative to the workspace, so only entries under this workspace's
                // WSPopRoot are matched. The key is the menu group plus the pUID.
                match = string.Format("WSPopRoot/WSPop[@MenuGroup='{0}' and @pUID='{1}']", menuGroup, pUID);
                XmlElement tel = (XmlElement)tgrp.SelectSingleNode(match);
                if (tel == null)
                {
                    tel = (XmlElement)tgrp.OwnerDocument.ImportNode(sel, true);
                    // New entries go into the first container with that name in the workspace.
                    tgrp.GetElementsByTagName("WSPopRoot").Item(0).AppendChild(tel);
                    bModDoc = true;
                }
                else
                {
                    // Exact serialized comparison. Any difference replaces the whole target entry
                    // with the source's.
                    if (string.Compare(sel.OuterXml, tel.OuterXml) != 0)
                    {
                        XmlElement nel = (XmlElement)tgrp.OwnerDocument.ImportNode(sel, true);
                        tel.ParentNode.ReplaceChild(nel, tel);
                        bModDoc = true;
                    }
                }
            }

            foreach (XmlElement sel in sgrp.GetElementsByTagName("WSToolbar"))
            {
                string menuGroup = sel.GetAttribute("MenuGroup");
                string pUID = sel.GetAttribute("pUID");
                match = string.Format("WSToolbarRoot/WSToolbar[@MenuGroup='{0}' and @pUID='{1}']", menuGroup, pUID);
                XmlElement tel = (XmlElement)tgrp.SelectSingleNode(match);
                if (tel == null)
                {
                    tel = (XmlElement)tgrp.OwnerDocument.ImportNode(sel, true);
                    tgrp.GetElementsByTagName("WSToolbarRoot").Item(0).AppendChild(tel);
                    bModDoc = true;
                }
                else
                {
                    if (string.Compare(sel.OuterXml, tel.OuterXml) != 0)
                    {
                        XmlElement nel = (XmlElement)tgrp.OwnerDocument.ImportNode(sel, true);
                        tel.ParentNode.ReplaceChild(nel, tel);
                        bModDoc = true;
                    }
                }
            }

            foreach (XmlElement sel in sgrp.GetElementsByTagName("WSQuickAccessToolbarReference"))
            {
                string menuGroup = sel.GetAttribute("MenuGroup");
                string toolbarId = sel.GetAttribute("ToolbarId");
                match = string.Format("WSQuickAccessToolbarRoot/WSQuickAccessToolbarReference[@MenuGroup='{0}' and @ToolbarId='{1}']", menuGroup, toolbarId);
                XmlElement tel = (XmlElement)tgrp.SelectSingleNode(match);
                if (tel == null)
                {
                    tel = (XmlElement)tgrp.OwnerDocument.ImportNode(sel, true);
                    tgrp.GetElementsByTagName("WSQuickAccessToolbarRoot").Item(0).AppendChild(tel);
                    bModDoc = true;
                }
                else
                {
                    if (string.Compare(sel.OuterXml, tel.OuterXml) != 0)
                    {
                        XmlElement nel = (XmlElement)tgrp.OwnerDocument.ImportNode(sel, true);
                        tel.ParentNode.ReplaceChild(nel, tel);
                        bModDoc = true;
                    }
                }
            }

            foreach (XmlElement sel in sgrp.GetElementsByTagName("WSESW"))
            {
                string className = sel.GetAttribute("ClassName");
                // WSESW entries are keyed by ClassName alone, without a menu group.
                match = string.Format("WSESWRoot/WSESW[@ClassName='{0}']", className);
                XmlElement tel = (XmlElement)tgrp.SelectSingleNode(match);
                if (tel == null)
                {
                    tel = (XmlElement)tgrp.OwnerDocument.ImportNode(sel, true);
                    tgrp.GetElementsByTagName("WSESWRoot").Item(0).AppendChild(tel);
                    bModDoc = true;
                }
                else
                {
                    if (string.Compare(sel.OuterXml, tel.OuterXml) != 0)
                    {
                        XmlElement nel = (XmlElement)tgrp.OwnerDocument.ImportNode(sel, true);
                        tel.ParentNode.ReplaceChild(nel, tel);
                        bModDoc = true;
                    }
                }
            }

            foreach (XmlElement sel in sgrp.GetElementsByTagName("WSRibbonTabSourceReference"))
            {
                string menuGroup = sel.GetAttribute("MenuGroup");
                string tabID = sel.GetAttribute("TabId");
                // Ribbon tab references are keyed by menu group plus TabId.
                match = string.Format("WSRibbonRoot/WSRibbonTabSourceReference[@MenuGroup='{0}' and @TabId='{1}']", menuGroup, tabID);
                XmlElement tel = (XmlElement)tgrp.SelectSingleNode(match);
                if (tel == null)
                {
                    tel = (XmlElement)tgrp.OwnerDocument.ImportNode(sel, true);
                    tgrp.GetElementsByTagName("WSRibbonRoot").Item(0).AppendChild(tel);
                    txLog += string.Format("Add RibbonTab MenuGroup={0} TabId={1}\r\n", menuGroup, tabID);
                    bModDoc = true;
                }
                else
                {
                    txLog += string.Format("Check RibbonTab MenuGroup={0} TabId={1}\r\n", menuGroup, tabID);

                    if (string.Compare(sel.OuterXml, tel.OuterXml) != 0)
                    {
                        XmlElement nel = (XmlElement)tgrp.OwnerDocument.ImportNode(sel, true);

                        // nel is a detached copy that is never inserted; only its panel references
                        // are used. Attribute differences on the tab reference itself are
                        // therefore not applied. ToList takes a snapshot, because moving each
                        // reference out of nel would change the live node list during the loop.
                        foreach (XmlElement pel in nel.GetElementsByTagName("WSRibbonPanelSourceReference").Cast<XmlElement>().ToList())
                        {
                            string panelID = pel.GetAttribute("PanelId");
                            match = string.Format("WSRibbonPanelSourceReference[@PanelId='{0}']", panelID);
                            XmlElement tpel = (XmlElement)tel.SelectSingleNode(match);
                            if (tpel == null)
                            {
                                // AppendChild moves the node out of nel into the existing target
                                // tab reference. Both already belong to the target document
                                // through ImportNode.
                                tel.AppendChild(pel);
                                txLog += string.Format("Add RibbonPanel PanelId={0}\r\n", panelID);
                            }
                            else
                            {
                                if (string.Compare(pel.OuterXml, tpel.OuterXml) != 0)
                                {
                                    // A differing panel reference with the same PanelId replaces
                                    // the target's.
                                    tel.ReplaceChild(pel, tpel);
                                    txLog += string.Format("Replace RibbonPanel PanelId={0}\r\n", panelID);
                                }
                                else
                                {
                                    txLog += string.Format("Skip RibbonPanel PanelId={0}\r\n", panelID);
                                }
                            }
                        }

                        // bModDoc is set whenever the tab reference XML differed, even when every
                        // panel reference was skipped.
                        bModDoc = true;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the other parts this one has no identical-file skip. Workspace configurations are
        /// matched by Name: new ones are appended with a free UID, and existing ones take the
        /// source's Display and myWorkspace attributes. Workspaces are then matched by UID:
        /// existing ones are merged through WorkspaceSub, and new ones get a free UID and a unique
        /// name.
        /// </summary>
        private void WorkspaceRootProc(string src, string trg)
        {
            bModDoc = false;

            string fileN = "WorkspaceRoot.cui";
            src = Path.Combine(src, fileN);
            trg = Path.Combine(trg, fileN);
            if (!File.Exists(src) || !File.Exists(trg))
            {
                txLog += string.Format(" Missing {0}\r\n", fileN);
                return;
            }

            try
            {
                XmlDocument sdoc = new XmlDocument();
                sdoc.Load(src);
                XmlDocument tdoc = new XmlDocument();
                tdoc.Load(trg);

                List<string> uids = new List<string>();
                List<string> allT = new List<string>();
                // uids and allT are filled in the same order, so an index in one matches the same
                // configuration in the other.
                foreach (XmlElement tgrp in tdoc.GetElementsByTagName("WorkspaceConfig"))
                {
                    uids.Add(tgrp.GetAttribute("UID"));
                    allT.Add(tgrp.GetElementsByTagName("Name").Item(0).InnerText);
                }
                foreach (XmlElement sgrp in sdoc.GetElementsByTagName("WorkspaceConfig"))
                {
                    string sname = sgrp.GetElementsByTagName("Name").Item(0).InnerText;
                    // Configuration names are compared exactly and case-sensitively.
                    if (!allT.Contains(sname))
                    {
                        XmlElement tgrp = (XmlElement)tdoc.ImportNode(sgrp, true);
                        string org = tgrp.GetAttribute("UID");
                        string trial = org;
                        int cnt = 0;
                        while (uids.Contains(trial))
                        {
                            trial = string.Format("{0}{1:X}", org, cnt);
                            cnt++;
                        }
                        tgrp.SetAttribute("UID", trial);
                        tdoc.GetElementsByTagName("WorkspaceConfigRoot").Item(0).AppendChild(tgrp);
                        bModDoc = true;
                    }
                    else
                    {
                        // The name's index in allT gives the UID of the matching target
                        // configuration.
                        string ouid = uids[allT.IndexOf(sname)];
                        string match = string.Format("//WorkspaceConfig[@UID='{0}']", ouid);
                        XmlElement oel = ((XmlElement)tdoc.SelectSingleNode(match));
                        if (oel != null)
                        {
                            string disp = sgrp.GetAttribute("Display");
                            string cur = sgrp.GetAttribute("myWorkspace");
                            // The source's Display and myWorkspace values override the target's.
                            // Even identical files therefore end in a save here.
                            oel.SetAttribute("Display", disp);
                            oel.SetAttribute("myWorkspace", cur);
                            bModDoc = true;
                        }
                    }
                }

                uids.Clear();
                allT.Clear();
                foreach (XmlElement tgrp in tdoc.GetElementsByTagName("Workspace"))
                {
                    uids.Add(tgrp.GetAttribute("UID"));
                    allT.Add(tgrp.GetElementsByTagName("Name").Item(0).InnerText);
                }
                foreach (XmlElement sgrp in sdoc.GetElementsByTagName("Workspace"))
                {
                    string uid = sgrp.GetAttribute("UID");
                    // Workspaces are matched by UID, not by name as the configurations above are.
                    if (uids.Contains(uid))
                    {
                        string match = string.Format("//Workspace[@UID='{0}']", uid);
                        XmlElement udGroup = ((XmlElement)tdoc.SelectSingleNode(match));
                        WorkspaceSub(sgrp, udGroup);
                    }
                    else
                    {
                        XmlElement tgrp = (XmlElement)tdoc.ImportNode(sgrp, true);
                        string org = tgrp.GetAttribute("UID");
                        string trial = org;
                        int cnt = 0;
                        while (uids.Contains(trial))
                        {
                            trial = string.Format("{0}{1:X}", org, cnt);
                            cnt++;
                        }
                        tgrp.SetAttribute("UID", trial);

                        org = tgrp.GetElementsByTagName("Name").Item(0).InnerText;
                        trial = org;
                        cnt = 0;
                        // Name collision: for the name Drawing the trials are Drawing plus the
                        // fixed copy suffix, then that suffix followed by 2, then 3, and so on
                        // until the name is unused.
                        while (allT.Contains(trial))
                        {
                            if (cnt == 0)
                            {
                                trial = string.Format("{0} ～ コピー", org);
                            }
                            else
                            {
                                trial = string.Format("{0} ～ コピー{1}", org, cnt + 1);
                            }
                            cnt++;
                        }
                        tgrp.GetElementsByTagName("Name").Item(0).InnerText = trial;

                        // New workspaces are appended directly under the document root.
                        tdoc.DocumentElement.AppendChild(tgrp);
                        bModDoc = true;
                    }

                }
                if (bModDoc)
                {
                    saveCUIXML(tdoc, trg);
                }
            }
            catch (Exception ex)
            {
                txLog += ex.Message + "\r\n";
            }
        }

        /// <summary>
        /// Adds Default content-type entries for file extensions the target lacks, comparing the
        /// Extension attribute case-sensitively.
        /// </summary>
        private void Content_TypesProc(string src, string trg)
        {
            bModDoc = false;

            string fileN = "[Content_Types].xml";
            src = Path.Combine(src, fileN);
            trg = Path.Combine(trg, fileN);
            if (!File.Exists(src) || !File.Exists(trg))
            {
                txLog += string.Format(" Missing {0}\r\n", fileN);
                return;
            }

            if (FileCompare(src, trg))
            {
                txLog += string.Format(" Skip {0}\r\n", fileN);
                return;
            }

            try
            {
                XmlDocument sdoc = new XmlDocument();
                sdoc.Load(src);
                XmlDocument tdoc = new XmlDocument();
                tdoc.Load(trg);

                foreach (XmlElement sel in sdoc.GetElementsByTagName("Default"))
                {
                    bool done = false;
                    string selExt = sel.GetAttribute("Extension");
                    foreach (XmlElement tel in tdoc.GetElementsByTagName("Default"))
                    {
                        // One match is enough; the inner loop breaks at the first target entry
                        // with that extension.
                        if (selExt == tel.GetAttribute("Extension"))
                        {
                            done = true;
                            break;
                        }
                    }
                    if (!done)
                    {
                        // ImportNode with deep false copies the element and its attributes but no
                        // children, which is all a Default entry carries.
                        XmlNode node = tdoc.ImportNode(sel, false);
                        tdoc.DocumentElement.AppendChild(node);
                        bModDoc = true;
                    }
                }
                if (bModDoc)
                {
                    saveCUIXML(tdoc, trg);
                }
            }
            catch (Exception ex)
            {
                txLog += ex.Message + "\r\n";
            }
        }

        /// <summary>
        /// Sets every PartData_Modified attribute in the target package info to the current
        /// last-write time of the named part file. The info file's own entry gets the current time.
        /// It has no identical-file skip and saves whenever any PartData entry exists.
        /// </summary>
        private void Menu_Package_InfoProc(string src, string trg)
        {
            bModDoc = false;

            string fileN = "Menu_Package_Info.xml";
            src = Path.Combine(src, fileN);
            trg = Path.Combine(trg, fileN);
            if (!File.Exists(src) || !File.Exists(trg))
            {
                txLog += string.Format(" Missing {0}\r\n", fileN);
                return;
            }

            try
            {
                // The local zone's standard offset is combined with each file time to build the
                // stamp.
                TimeZoneInfo tz = TimeZoneInfo.Local;
                XmlDocument tdoc = new XmlDocument();
                tdoc.Load(trg);

                foreach (XmlElement tel in tdoc.DocumentElement.GetElementsByTagName("PartData"))
                {
                    fileN = tel.GetAttribute("PartData_Name");
                    // The first character of PartData_Name is dropped and the rest is combined
                    // with the extracted folder; a name /Header.cui looks up <folder>\Header.cui.
                    fileN = Path.Combine(Path.GetDirectoryName(trg), fileN.Substring(1));
                    DateTimeOffset dto = new DateTimeOffset(File.GetLastWriteTime(fileN), tz.BaseUtcOffset);
                    // The package info file is being rewritten right now, so its stamp is the
                    // current moment rather than its old write time.
                    if( fileN.Contains("Menu_Package_Info.xml"))
                    {
                        dto = DateTimeOffset.Now;
                    }
                    string ymd = string.Format("{0:O}", dto);
                    tel.SetAttribute("PartData_Modified", ymd);
                    bModDoc = true;
                }
                if (bModDoc)
                {
                    saveCUIXML(tdoc, trg);
                }
            }
            catch (Exception ex)
            {
                txLog += ex.Message + "\r\n";
            }
        }
        #endregion

        #region merge gtc (Tool Palette) file

        /// <summary>
        /// Merges a palette catalog file in four steps. Target palettes with EOL=TRUE are reset to
        /// FALSE. Source palettes are matched by ID and appended, or merged item by item. Source
        /// catalogs are matched by ID and appended, or replaced when they differ. The source's
        /// active catalog is copied when the target's is empty. The closing log line is written
        /// however the try block ends.
        /// </summary>
        public void mergeGtc(string src, string trg)
        {
            if (!File.Exists(src))
            {
                txLog += string.Format("Missing {0}, skip\r\n", src);
                return;
            }

            if (!File.Exists(trg))
            {
                FileSystem.CopyFile(src, trg);
                txLog += string.Format("Copy {0} to {1}\r\n", src, trg);
                return;
            }

            // Identical files are left alone, including the EOL reset.
            if (FileCompare(src, trg))
            {
                txLog += string.Format(" Skip {0}\r\n", Path.GetFileName(trg));
                return;
            }

            try
            {
                bModDoc = false;

                XmlDocument sdoc = new XmlDocument();
                sdoc.Load(src);
                XmlDocument tdoc = new XmlDocument();
                tdoc.Load(trg);

                XmlElement sgrp = sdoc.SelectSingleNode("//Palettes") as XmlElement;
                XmlElement tgrp = tdoc.SelectSingleNode("//Palettes") as XmlElement;
                if (tgrp != null && sgrp != null)
                {
                    // The EOL reset applies to every target palette, whether or not the source has
                    // it.
                    foreach (XmlElement tt in tgrp.SelectNodes("Item[@TYPE=\"Palette\"]"))
                    {
                        if (tt.GetAttribute("EOL") == "TRUE")
                        {
                            tt.SetAttribute("EOL", "FALSE");
                            string name = tt.SelectSingleNode("Name").InnerText;
                            txLog += string.Format("  Target palette {0} set EOL=FALSE\r\n", name);
                            bModDoc = true;
                        }
                    }

                    foreach (XmlElement st in sgrp.SelectNodes("Item[@TYPE=\"Palette\"]"))
                    {
                        string uid = st.SelectSingleNode("ID").InnerText;
                        string name = st.SelectSingleNode("Name").InnerText;
                        // Finds an ID element at any depth under any palette item in the target.
                        // The parent of the match is then treated as the target palette.
                        string match = string.Format("//Item[@TYPE=\"Palette\"]//ID[text()=\"{0}\"]", uid);
                        XmlElement tt = tdoc.DocumentElement.SelectSingleNode(match) as XmlElement;
                        if (tt == null)
                        {
                            tt = tdoc.ImportNode(st, true) as XmlElement;
                            tgrp.AppendChild(tt);
                            txLog += string.Format("  Append Palette {0}\r\n", name);
                            bModDoc = true;
                        }
                        else
                        {
                            // "Item" is parent node
                            tt = tt.ParentNode as XmlElement;
                            // Each source palette item is matched by its ID text, and a target
                            // item that differs in serialized XML is replaced by the source item.
                            foreach (XmlElement su in st.SelectNodes("Item"))
                            {
                                uid = su.SelectSingleNode("ID").InnerText;
                                string subn = su.SelectSingleNode("Name").InnerText;
                                // The query begins with //, so although it runs on the palette
                                // element it searches the whole target document for an item with
                                // that ID.
                                match = string.Format("//Item/ID[text()=\"{0}\"]", uid);
                                XmlElement tu = tt.SelectSingleNode(match) as XmlElement;
                                if (tu == null)
                                {
                                    tu = tdoc.ImportNode(su, true) as XmlElement;
                                    tt.AppendChild(tu);
                                    txLog += string.Format("  Append Item {0} of Palette {1}\r\n", subn, name);
                                    bModDoc = true;
                                }
                                else
                                {
                                    tu = tu.ParentNode as XmlElement;
                                    // The exact serialized comparison means any difference
                                    // replaces the whole item.
                                    if (su.OuterXml != tu.OuterXml)
                                    {
                                        XmlElement tel = tdoc.ImportNode(su, true) as XmlElement;
                                        tt.ReplaceChild(tel, tu);
                                        txLog += string.Format("  Replace Item {0} of Palette {1}\r\n", subn, name);
                                        bModDoc = true;
                                    }
                                }
                            }                            
                        }
                    }
                }

                sgrp = sdoc.SelectSingleNode("//Catalog") as XmlElement;
                tgrp = tdoc.SelectSingleNode("//Catalog") as XmlElement;

                if (tgrp != null && sgrp != null)
                {
                    foreach (XmlElement st in sgrp.SelectNodes("Item[@TYPE=\"Catalog\"]"))
                    {
                        string uid = st.SelectSingleNode("ID").InnerText;
                        string name = st.SelectSingleNode("Name").InnerText;
                        // Catalogs are matched the same way by an ID anywhere under a catalog
                        // item.
                        string match = string.Format("//Item[@TYPE=\"Catalog\"]//ID[text()=\"{0}\"]", uid);
                        XmlElement tt = tdoc.DocumentElement.SelectSingleNode(match) as XmlElement;
                        if (tt == null)
                        {
                            tt = tdoc.ImportNode(st, true) as XmlElement;
                            tgrp.AppendChild(tt);
                            txLog += string.Format("  Append Catalog {0}\r\n", name);
                            bModDoc = true;
                        }
                        else
                        {
                            tt = tt.ParentNode as XmlElement;
                            // The whole target catalog is replaced when its serialized XML differs
                            // from the source's.
                            if (st.OuterXml != tt.OuterXml)
                            {
                                XmlElement tel = tdoc.ImportNode(st, true) as XmlElement;
                                tgrp.ReplaceChild(tel, tt);
                                txLog += string.Format("  Replace Catalog {0}\r\n", name);
                                bModDoc = true;
                            }
                        }
                    }
                }
                
                XmlElement src_active = sdoc.DocumentElement.SelectSingleNode("//ActiveCatalog") as XmlElement;
                XmlElement trg_active = tdoc.DocumentElement.SelectSingleNode("//ActiveCatalog") as XmlElement;
                // The active catalog is only filled in, never overwritten: the source value is
                // used when the target's is empty. Both documents need an ActiveCatalog element.
                if (src_active.InnerText != "" && trg_active.InnerText == "")
                {
                    trg_active.InnerText = src_active.InnerText;
                    txLog += "  Update Active Catalog\r\n";
                    bModDoc = true;
                }

                if (bModDoc)
                {
                    saveCUIXML(tdoc, trg);
                }
            }
            catch (Exception ex)
            {
                txLog += ex.Message + "\r\n";
            }
            txLog += string.Format("Merge {0} and {1}, Done.\r\n", src, trg);
        }
        #endregion

        public bool bMechLib { get; set; }
        /// <summary>
        /// Name/value pairs written to catalogue.xml on export: the fixed product and profile
        /// entries, then one SourceN entry per copied folder and one FileN entry per copied file.
        /// On import it is rebuilt from the catalogue.
        /// </summary>
        private List<ItemSet> ItemList { get; set; }
        /// <summary>
        /// The loaded catalogue.xml. copyRelatedFiles2 walks its SourceN and FileN settings to put
        /// files back.
        /// </summary>
        private XmlDocument catalogue { get; set; }
        /// <summary>
        /// The archived registry export currentUser.xml. importProfiles loads it, and the target
        /// importSettings overload loads it again.
        /// </summary>
        private XmlDocument curDoc { get; set; }
        /// <summary>
        /// Ordered regex pattern and replacement pairs built by createModList. updateDirectory
        /// applies them in this order to every path entry.
        /// </summary>
        private List<ItemSet> modList { get; set; }
        /// <summary>
        /// Name of the workspace flagged current in the target before the import.
        /// getCurrentWorkspace captures it and setCurrentWorkspace writes it back; empty means
        /// nothing to restore.
        /// </summary>
        private string wscurrent { get; set; } = "";
        #region DLL functions
        //dll関数
        [System.Runtime.InteropServices.DllImport("kernel32.dll",CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern uint GetShortPathName(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)] string lpszLongPath,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)] StringBuilder lpszShortPath,
            uint cchBuffer);

        /// <summary>
        /// Win32 INI reader used by updateVariables. It copies the value for a section and key into
        /// the buffer, or the given default when the value is missing.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern uint GetPrivateProfileString(
            string lpAppName, // セクション名
            string lpKeyName, // キー名
            string lpDefault, // 初期値
            StringBuilder lpReturnedString, // 格納するバッファ
            uint nSize, // バッファのサイズ
            string lpFileName);    // iniファイル名

        /// <summary>
        /// Win32 INI writer used by updateVariables. A null key deletes the whole section, and a
        /// null value deletes the key.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern int WritePrivateProfileString(
            string lpApplicationName, // セクション名
            string lpKeyName, // キー名
            string lpstring, // 格納する文字列
            string lpFileName);    // iniファイル名
        #endregion

        #region zip functions
        /// <summary>
        /// Builds a zip at filename from everything under path by passing an add command line to
        /// the native archiver DLL. The 1 KB output text and the return code are discarded. The
        /// merge and export code calls System.IO.Compression.ZipFile directly rather than this
        /// method.
        /// </summary>
        public void CreateFromDirectory(string path, string filename)
        {
            // The trailing \* adds the folder's contents rather than the folder itself, so entries
            // are relative to path.
            string arg = string.Format("a -tzip \"{0}\" \"{1}\\*\"", filename, path);
            StringBuilder stringBuilder = new StringBuilder(1024);
            SevenZip(IntPtr.Zero, arg, stringBuilder, 1024U);
        }

        /// <summary>
        /// Extracts the zip into path with the native archiver's extract command, keeping folder
        /// structure. Output and return code are ignored.
        /// </summary>
        public void ExtractToDirectory(string filename, string path)
        {
            string arg = string.Format("x -tzip \"{0}\" -o\"{1}\" -r", filename, path);
            StringBuilder stringBuilder = new StringBuilder(1024);
            SevenZip(IntPtr.Zero, arg, stringBuilder, 1024U);
        }
        #endregion

        #region misc. subroutine

        /// <summary>
        /// Deletes a folder tree that may contain read-only entries. It clears the read-only flag
        /// on each file, recurses into each subfolder, clears the flag on the folder itself and
        /// deletes it. Nothing happens when the folder does not exist. Each recursive call already
        /// deletes its own subfolder, so the final Delete(true) only has this folder's files left.
        /// </summary>
        public void DeleteReadOnlyDirectory(DirectoryInfo dirInfo)
        {
            // 存在確認
            if (dirInfo.Exists)
            {
                // ファイルごとの処理
                foreach (FileInfo fileInfo in dirInfo.GetFiles())
                {
                    // 読み取り専用属性を解除
                    if ((fileInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        // 読み取り専用属性を解除
                        fileInfo.Attributes = FileAttributes.Normal;
                    }
                }

                // ディレクトリごとの再起処理
                foreach (DirectoryInfo dirProcess in dirInfo.GetDirectories())
                {
                    // 再起呼出
                    DeleteReadOnlyDirectory(dirProcess);
                }

                // カレントフォルダの読み取り専用を解除
                if ((dirInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    // 読み取り専用属性を解除
                    dirInfo.Attributes = FileAttributes.Directory;
                }

                // カレントフォルダの削除
                dirInfo.Delete(true);
            }
        }
        #endregion

        /// <summary>
        /// Lists the installed products whose settings can be exported. It reads the vendor key
        /// under HKLM, and in a 64-bit process the WOW6432Node view as well. A product is listed
        /// only when its Setup key has a path value, its name maps to a registry root, the current
        /// user has a Profiles key for it and its roaming data folder exists. Each ItemSet pairs a
        /// display name with the executable path.
        /// </summary>
        public List<ItemSet> searchSettings()
        {
            bool b64Bit = System.Environment.Is64BitOperatingSystem;
            bool b64Proc = System.Environment.Is64BitProcess;
            List<ItemSet> itemList = new List<ItemSet>();
            for (int i = 0; i < 2; i++)
            {
                // In a 32-bit process Windows redirects this path to the WOW6432Node view, so the
                // single pass there sees 32-bit installs and labels them (32bit).
                RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\GaltaTro");
                if (i == 1)
                {
                    key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\GaltaTro");
                }
                if (key != null)
                {
                    foreach (string name in key.GetSubKeyNames())
                    {
                        // Only the first pass of a 64-bit process reads the native 64-bit view.
                        // Every other pass is labelled 32-bit.
                        string disp = name + " (32bit)";
                        if (b64Proc && i == 0)
                        {
                            disp = name + " (64bit)";
                        }

                        string kname = Combine(name, "Setup");
                        RegistryKey kItem = key.OpenSubKey(kname);
                        if (kItem != null)
                        {
                            string path = kItem.GetValue("path") as string;
                            if (path != null)
                            {
                                string exe = Path.Combine(path, "gcad.exe");
                                // Product names containing MECH keep the executable one folder
                                // deeper, in a subfolder of the install path.
                                if (name.Contains("MECH"))
                                {
                                    exe = Path.Combine(path, "IJCAD", "gcad.exe");
                                }

                                // getRegistryRoot logs and returns empty for names it cannot
                                // parse, so such products are left out of the list.
                                string root = getRegistryRoot(name);
                                if (root != "")
                                {
                                    // root is a full HKEY_CURRENT_USER path, and the text after
                                    // its first backslash is the subkey name that
                                    // Registry.CurrentUser expects.
                                    RegistryKey lowEntry = Registry.CurrentUser.OpenSubKey(root.Substring(root.IndexOf("\\") + 1) + "\\Profiles");
                                    if (lowEntry != null)
                                    {
                                        // The roaming data folder mirrors the registry path from
                                        // the vendor segment on. For example
                                        // HKEY_CURRENT_USER\Software\V\P Professional\R19\ja-JP
                                        // maps to <AppData>\V\P Professional\R19\ja-JP.
                                        path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), root.Substring(root.IndexOf("GaltaTro")));
                                        if (Directory.Exists(path))
                                        {
                                            itemList.Add(new ItemSet(disp, exe));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // A 32-bit process stops after one pass because the view it read was already the
                // 32-bit one.
                if (!b64Proc)
                {
                    break;
                }
            }
            return itemList;
        }

        /// <summary>
        /// Returns the profile names under the product's Profiles key and sets cur to that key's
        /// default value, the current profile's name. Both stay empty when the display name cannot
        /// be parsed or the key is missing.
        /// </summary>
        public List<string> getProfile2(string source, ref string cur)
        {
            List<string> profiles = new List<string>();
            cur = "";
            string root = getRegistryRoot(source);
            if (root != "")
            {
                RegistryKey key = Registry.CurrentUser.OpenSubKey(root.Substring(root.IndexOf("\\") + 1) + "\\Profiles");
                if (key != null)
                {
                    cur = key.GetValue("") as string;
                    profiles.AddRange(key.GetSubKeyNames());
                }
            }
            return profiles;
        }

        /// <summary>
        /// Maps a display name made of space-separated words to the product's HKCU registry root.
        /// Word 1 is the release year, word 2 the edition with a qualifier in word 3 for PLUS and
        /// electrical editions, and the language word follows. For P 2019 MECH PLUS JPN (64bit) the
        /// result ends in &lt;prefix&gt; Mechanical PLUS\R19\ja-JP. Unknown words log a STOP line
        /// and return an empty string.
        /// </summary>
        private string getRegistryRoot(string source)
        {
            string[] arg = source.ToUpper().Split(' ');
            // The input is upper-cased first, so every comparison below uses upper-case words. An
            // ELE name whose next word is none of LT, STD or PRO keeps this Professional default.
            string reg_prod = "Professional";
            int i = 2;
            if (arg[i] == "PRO")
            {
                reg_prod = "Professional";
            }
            else if (arg[i] == "STD")
            {
                reg_prod = "Standard";
            }
            else if (arg[i] == "LT")
            {
                reg_prod = "LT";
            }
            else if (arg[i] == "MECH")
            { 
                reg_prod = "Mechanical";
                if (arg[i + 1] == "PLUS")
                {
                    reg_prod = "Mechanical PLUS";
                }
            }
            else if (arg[i] == "ARCH")
            {
                reg_prod = "Arch";
                if (arg[i + 1] == "PLUS")
                {
                    reg_prod = "Arch PLUS";
                }
            }
            else if (arg[i] == "CIVIL")
            {
                reg_prod = "Civil";
            }
            else if (arg[i] == "ELE")
            {
                // Electrical editions take their level from the following word, for example ELE
                // STD gives Electrical STD.
                if (arg[i + 1] == "LT")
                {
                    reg_prod = "Electrical LT";
                }
                else if (arg[i + 1] == "STD")
                {
                    reg_prod = "Electrical STD";
                }
                else if (arg[i + 1] == "PRO")
                {
                    reg_prod = "Electrical PRO";
                }
            }
            else
            {
                txLog = txLog + source + " is unknown product name. STOP\r\n";
                return "";
            }

            int j = 1;
            // Releases up to 2017 use a .0 version key, and later ones do not, for example 2017
            // gives R17.0 and 2019 gives R19.
            string reg_ver = "R18";
            if (arg[j] == "2014")
            {
                reg_ver = "R14.0";
            }
            else if (arg[j] == "2015")
            {
                reg_ver = "R15.0";
            }
            else if (arg[j] == "2016")
            {
                reg_ver = "R16.0";
            }
            else if (arg[j] == "2017")
            {
                reg_ver = "R17.0";
            }
            else if (arg[j] == "2018")
            {
                reg_ver = "R18";
            }
            else if (arg[j] == "2019")
            {
                reg_ver = "R19";
            }
            else if (arg[j] == "2020")
            {
                reg_ver = "R20";
            }
            else if (arg[j] == "2021")
            {
                reg_ver = "R21";
            }
            else if (arg[j] == "2022")
            {
                reg_ver = "R22";
            }
            else if (arg[j] == "2023")
            {
                reg_ver = "R23";
            }
            else
            {
                txLog = txLog + source + " is unknown product version. STOP\r\n";
                return "";
            }

            string reg_lang = "ja-JP";
            int k = 3;
            // Electrical and PLUS editions use two words, which moves the language word from index
            // 3 to index 4.
            if (reg_prod.StartsWith("Electrical"))
            {
                k = 4;
            }
            if (reg_prod.Contains("PLUS"))
            {
                k = 4;
            }
            if (arg[k] == "JPN")
            {
                reg_lang = "ja-JP";
            }
            else if (arg[k] == "ENG" || arg[k] == "ENU")
            {
                reg_lang = "en-US";
            }
            else
            {
                txLog = txLog + source + " is unknown language environment. STOP\r\n";
                return "";
            }
            // ENG and ENU both map to en-US.
            return string.Format(@"HKEY_CURRENT_USER\Software\GaltaTro\IJCAD {0}\{1}\{2}", reg_prod, reg_ver, reg_lang);
        }
        #region get UserData directory
        /// <summary>
        /// Maps a registry root to its roaming data folder: the path from the vendor segment on is
        /// placed under ApplicationData. The input must contain the vendor segment.
        /// </summary>
        private string getUserDataRoot(string source)
        {
            int i = source.IndexOf("GaltaTro");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), source.Substring(i));
        }
        #endregion

        /// <summary>
        /// Returns the first backslash-separated segment of the path that starts with the product
        /// prefix followed by a space, ignoring case, or an empty string if there is none.
        /// </summary>
        private string getProductName(string path)
        {
            string parent = "";
            string[] names = path.Split(new char[] { '\\' });
            foreach (string p1 in names)
            {
                if (p1.StartsWith("IJCAD ", StringComparison.CurrentCultureIgnoreCase))
                {
                    parent = p1;
                    break;
                }
            }
            return parent;
        }

        /// <summary>
        /// Exports a fixed registry path to a fixed file through exportRegistry.
        /// </summary>
        public void test()
        {
            string regpath = @"HKEY_CURRENT_USER\Software\GaltaTro\IJCAD Mechanical\R18\ja-JP\Profiles\IJCADMech2018Pro\Toolbars";
            string fn = @"c:\temp\test.xml";
            exportRegistry(regpath, fn);
        }

        #region IJCAD 2019 update
        /// <summary>
        /// Reads the default value of the product's Profiles key, which names the current profile.
        /// It returns an empty string when the key is missing, and the "" default passed to
        /// GetValue covers an unset value.
        /// </summary>
        private string getCurrentProfile(string regpath)
        {
            string profile = "";

            string reroot = Combine(regpath.Substring(regpath.IndexOf("\\") + 1), "Profiles");
            RegistryKey key = Registry.CurrentUser.OpenSubKey(reroot);
            if (key != null)
            {
                // RegistryValueOptions.None expands environment variables in an expandable value;
                // profile names normally contain none.
                profile = key.GetValue("", "", RegistryValueOptions.None) as string;
                key.Close();

            }
            return profile;
        }

        /// <summary>
        /// Stores the captured workspace name as WorkspaceNameAtProfileSave in the given profile.
        /// Nothing happens when no workspace was captured or the profile key is missing.
        /// </summary>
        private void setLastWorkspace(string regpath, string cprofile)
        {
            if( wscurrent =="" )
            {
                return;
            }
            string reroot = Combine(regpath.Substring(regpath.IndexOf("\\") + 1), "Profiles", cprofile);
            RegistryKey key = Registry.CurrentUser.OpenSubKey(reroot, true);
            if (key != null)
            {
                key.SetValue("WorkspaceNameAtProfileSave", wscurrent, RegistryValueKind.String);
                key.Close();
            }
        }

        /// <summary>
        /// Joins fragments with backslashes after splitting each fragment on backslashes, so
        /// Combine(@"a\b", "c") gives a\b\c. Unlike Path.Combine, a fragment starting with a
        /// backslash does not discard the earlier ones: Combine("a", @"\c") leaves an empty segment
        /// and gives a\\c.
        /// </summary>
        private string Combine(params string[] param)
        {
            List<string> cmb = new List<string>();
            foreach (string item in param)
            {
                cmb.AddRange(item.Split('\\'));
            }
            return string.Join(@"\", cmb.ToArray());
        }

        /// <summary>
        /// Reads the MenuFile value of the profile's General Configuration key. It returns an empty
        /// string when the key is missing and null when the value is missing, and File.Exists
        /// returns false for both.
        /// </summary>
        private string getMenuFile(string regpath, string cprofile)
        {
            string menufile = "";
            string reroot = Combine(regpath.Substring(regpath.IndexOf('\\') + 1), "Profiles", cprofile, "General Configuration");
            RegistryKey key = Registry.CurrentUser.OpenSubKey(reroot);
            if (key != null)
            {
                menufile = key.GetValue("MenuFile") as string;
                key.Close();
            }
            return menufile;
        }
        
        /// <summary>
        /// Captures into wscurrent the name of the workspace flagged myWorkspace=true in the
        /// profile's menu archive, but only when keepWorkspace is set. An empty profile means the
        /// current one. It extracts the archive into ITempPath\MenuFile, so ITempPath must already
        /// be set by an earlier call in the import sequence.
        /// </summary>
        private void getCurrentWorkspace(string regpath, string profile)
        {
            wscurrent = "";
            if (!settings.keepWorkspace)
            {
                return;
            }

            // An empty profile name falls back to the current profile. If that is empty too,
            // nothing is captured.
            if (profile == "")
            {
                profile = getCurrentProfile(regpath);
                if (profile == "")
                {
                    return;
                }
            }

            string cn = getMenuFile(regpath, profile);
            if (!File.Exists(cn))
            {
                return;
            }

            // Extraction goes into the working folder. setCurrentWorkspace wipes this same folder
            // before extracting again.
            string cnpath = Path.Combine(ITempPath, "MenuFile");
            ZipFile.ExtractToDirectory(cn, cnpath);

            XmlDocument wsdoc = new XmlDocument();
            wsdoc.Load(Path.Combine(cnpath, "WorkspaceRoot.cui"));
            // Only the first configuration flagged as current is used, and its Name child supplies
            // the workspace name.
            XmlElement curWS = (XmlElement)wsdoc.SelectSingleNode("//WorkspaceConfig[@myWorkspace='true']");
            if (curWS == null)
            {
                return;
            }

            XmlElement chWS = (XmlElement)curWS.SelectSingleNode("Name");
            if (chWS == null)
            {
                return;
            }
            wscurrent = chWS.InnerText;
        }

        /// <summary>
        /// Makes profile the current one by writing the Profiles default value. Without
        /// keepWorkspace it copies the profile's WorkspaceNameAtProfileSave into Config\WSCURRENT
        /// when the two differ. With keepWorkspace it records the captured name in the profile,
        /// re-extracts the menu archive, flags only that workspace as myWorkspace and rebuilds the
        /// archive.
        /// </summary>
        private void setCurrentWorkspace(string regpath, string profile)
        {
            string reroot = Combine(regpath.Substring(regpath.IndexOf("\\") + 1), "Profiles");
            RegistryKey key = Registry.CurrentUser.OpenSubKey(reroot, true);
            if (key != null)
            {
                key.SetValue("", profile, RegistryValueKind.String);
                key.Close();
            }

            // The branch without keepWorkspace returns at its end, so the captured wscurrent is
            // only applied when keepWorkspace is set.
            if (!settings.keepWorkspace)
            {
                string rn = Combine(regpath.Substring(regpath.IndexOf("\\") + 1), "Profiles", profile);
                RegistryKey pkey = Registry.CurrentUser.OpenSubKey(rn);
                // The "" defaults mean a missing saved workspace skips the update, and a missing
                // WSCURRENT counts as different and gets written.
                string wsCurrent = (string)pkey.GetValue("WorkspaceNameAtProfileSave", "");
                if (wsCurrent != "")
                {
                    RegistryKey ckey = pkey.OpenSubKey("Config", true);
                    string chCurrent = (string)ckey.GetValue("WSCURRENT", "");
                    if (wsCurrent != chCurrent)
                    {
                        ckey.SetValue("WSCURRENT", wsCurrent);
                    }
                }
                return;
            }

            if (wscurrent == "")
            {
                return;
            }
            if (profile == "")
            {
                profile = getCurrentProfile(regpath);
                if (profile == "")
                {
                    return;
                }
            }
            string cn = getMenuFile(regpath, profile);
            if( !File.Exists(cn) )
            {
                return;
            }
            setLastWorkspace(regpath, profile);

            string cnpath = Path.Combine(ITempPath, "MenuFile");
            DirectoryInfo cusdir = new DirectoryInfo(cnpath);
            // The folder is wiped first because getCurrentWorkspace extracted into it, and
            // ZipFile.ExtractToDirectory does not overwrite existing files.
            DeleteReadOnlyDirectory(cusdir);
            ZipFile.ExtractToDirectory(cn, cnpath);

            XmlDocument wsdoc = new XmlDocument();
            string doc = Path.Combine(cnpath, "WorkspaceRoot.cui");
            wsdoc.Load(doc);
            foreach (XmlElement item in wsdoc.DocumentElement.GetElementsByTagName("WorkspaceConfig"))
            {
                XmlElement wsName = (XmlElement)item.SelectSingleNode("Name");
                if (wsName != null)
                {
                    // Exact, case-sensitive name match. If no configuration carries that name,
                    // every flag becomes false.
                    if (string.Compare(wscurrent, wsName.InnerText) == 0)
                    {
                        item.SetAttribute("myWorkspace", "true");
                    }
                    else
                    {
                        item.SetAttribute("myWorkspace", "false");
                    }
                }
            }
            saveCUIXML(wsdoc, doc);
            // The archive is deleted and rebuilt because ZipFile.CreateFromDirectory refuses an
            // existing destination file.
            File.Delete(cn);
            ZipFile.CreateFromDirectory(cnpath, cn);
            txLog += string.Format("WSCURRENT set to {0}\r\n", wscurrent);
        }
        #endregion

        /// <summary>
        /// Writes the registry subtree at source as XML into filename, wrapped in a registry
        /// element, through the RegistryXML writer. Nothing is written when the key does not exist.
        /// importProfiles and overwriteRegistry expect the nesting to run hive, Software, vendor,
        /// edition, version, language, and they walk it through FirstChild.
        /// </summary>
        private void exportRegistry(string source, string filename)
        {
            if (xmlRegistry.keyExists(source))
            {
                xmlWriter xmlOut = new xmlWriter();
                xmlRegistry xmlData = new xmlRegistry();

                xmlOut.open(filename);
                xmlElement xmlTag = new xmlElement("registry");
                xmlTag.write(xmlOut, 1, false, true);

                xmlData.saveAsXml(xmlOut, false, source, "");
                xmlTag.writeClosingTag(xmlOut, -1, false, true);

                xmlOut.close();
            }
        }

        /// <summary>
        /// Writes ItemList as catalogue.xml: a registry root holding one setting element per entry,
        /// with name and value attributes. The archive-reading importSettings overload and
        /// copyRelatedFiles2 read that layout back.
        /// </summary>
        private void exportCatalogue(string path)
        {
            XmlDocument tdoc = new XmlDocument();
            XmlDeclaration dcl = tdoc.CreateXmlDeclaration("1.0", "UTF-8", null);
            // DocumentElement is still null here, so InsertBefore with a null reference appends
            // the declaration as the first node.
            XmlElement root = tdoc.DocumentElement;
            tdoc.InsertBefore(dcl, root);

            XmlElement reg = tdoc.CreateElement("registry");
            tdoc.AppendChild(reg);

            foreach (ItemSet item in ItemList)
            {
                XmlElement sgrp = tdoc.CreateElement("setting");
                sgrp.SetAttribute("name", item.ItemDisp);
                sgrp.SetAttribute("value", item.ItemValue);
                reg.AppendChild(sgrp);
            }

            string fn = Path.Combine(path, "catalogue.xml");
            saveCUIXML(tdoc, fn);
        }

        //compare two file contents 
        private bool FileCompare(string file1, string file2)
        {
            // Compares two files byte by byte. Equal path strings count as equal without opening
            // the files, and different lengths count as different. Otherwise bytes are read in
            // step until a mismatch or the end of both files. Both files must exist because the
            // streams are opened before the try, and any read error leaves the result false.
            if (file1 == file2)
            {
                return true;
            }

            FileStream fs1 = new FileStream(file1, FileMode.Open, FileAccess.Read);
            FileStream fs2 = new FileStream(file2, FileMode.Open, FileAccess.Read);
            int file1byte;
            int file2byte;
            bool same = false;

            try
            {
                if (fs1.Length == fs2.Length)
                {
                    do
                    {
                        // FileStream buffers internally, so reading one byte at a time does not
                        // cost a system call per byte.
                        file1byte = fs1.ReadByte();
                        file2byte = fs2.ReadByte();
                    }
                    while ((file1byte == file2byte) && (file1byte != -1));

                    // The loop only ends with equal bytes when both reads returned -1 together,
                    // meaning every byte matched.
                    if (file1byte == file2byte)
                    {
                        same = true;
                    }
                }
            }
            catch
            {
            }
            finally
            {
                fs1.Close();
                fs2.Close();
            }
            return same;
        }

        // resolve environment variable for text
        private string resolveEnvArgs(string path, bool f32bit)
        {
            // Expands placeholders in a path. %INSTALLDIR% becomes the source install folder, the
            // Program Files variable name is switched to the 32-bit or 64-bit form according to
            // f32bit, and every remaining %NAME% pair is replaced by that environment variable's
            // value.
            int i;
            if (Regex.IsMatch(path, @"%INSTALLDIR%.*", RegexOptions.IgnoreCase))
            {
                // For MECH products the folder one level above IExePath is used.
                string program_dir = IExePath;
                if (IProduct.Contains("MECH"))
                {
                    program_dir = Path.GetDirectoryName(IExePath);
                }
                path = Regex.Replace(path, @"%INSTALLDIR%", program_dir, RegexOptions.IgnoreCase);
            }
            // All Program Files spellings are matched ignoring case. The variable name is only
            // switched here and is expanded by the loop below.
            if (f32bit)
            {
                path = Regex.Replace(path, @"%PROGRAMFILES%", @"%PROGRAMFILES(X86)%", RegexOptions.IgnoreCase);
            }
            else
            {
                path = Regex.Replace(path, @"%PROGRAMFILES\(X86\)%", @"%PROGRAMFILES%", RegexOptions.IgnoreCase);
            }

            // The scan restarts at i after each replacement, so the next search begins inside the
            // inserted value. For C:\%A%\%B% with A=x, the path becomes C:\x\%B% and the next pair
            // found is %B%. A lone % with no closing partner ends the scan.
            for (i = path.IndexOf("%"); i >= 0; i = path.IndexOf("%", i))
            {
                int j = path.IndexOf("%", i + 1);
                if (j >= 0)
                {
                    try
                    {
                        // An undefined variable yields null, and String.Replace with null removes
                        // every occurrence of that placeholder.
                        string user = Environment.GetEnvironmentVariable(path.Substring(i + 1, j - i - 1));
                        path = path.Replace(path.Substring(i, j - i + 1), user);
                    }
                    catch (Exception)
                    {
                        i = j + 1;
                    }
                }
                else
                {
                    break;
                }
            }
            return path;
        }

        /// <summary>
        /// Tells whether a file is excluded by removeList. An entry matches the full resolved path,
        /// ignoring case. An entry without any backslash also matches by file name alone, so
        /// foo.lsp excludes that name in every folder.
        /// </summary>
        private bool checkRemoveList(string file)
        {
            bool result = false;
            foreach (var item in settings.removeList)
            {
                string name = resolveEnvArgs(item, false);
                if (string.Compare(file, name, true) == 0)
                {
                    result = true;
                    break;
                }
                // Entries that contain a folder part must match the full path exactly. Only bare
                // names match anywhere.
                if (name.IndexOf(@"\") < 0)
                {
                    if( string.Compare(Path.GetFileName(file), name, true) == 0)
                    {
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Tells whether a folder lies under any removeList entry, by a case-insensitive prefix
        /// test on the resolved entry text. With the default Program Files entry every folder under
        /// Program Files matches. The test works on text, not on whole path segments.
        /// </summary>
        private bool checkRemoveList2(string path)
        {
            bool result = false;
            foreach (var item in settings.removeList)
            {
                string name = resolveEnvArgs(item, false);
                if (path.StartsWith(name, StringComparison.CurrentCultureIgnoreCase))
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Copies the files the archive will carry into path. In backup mode only the roaming data
        /// folder goes to UserData. Otherwise the data folder goes to UserData minus removeList
        /// matches and files identical to the install's cache copy. Unless ijcadDir is set, each
        /// profile's existing support folders outside the data folder go to SourceN folders. Each
        /// existing folder in addList goes to a SourceN folder and each existing file to Files, and
        /// every SourceN and FileN is recorded in ItemList.
        /// </summary>
        private void copyRelatedFiles(string exepath, string rootname, string path)
        {
            //add userdata folder, support folder under exe folder
            string root = getUserDataRoot(rootname);
            IExePath = Path.GetDirectoryName(exepath);
            string userdata = Path.Combine(IExePath, "UserDataCache");
            List<string> udlist = new List<string>();
            // For an executable path containing that one install folder name, the Civil part of
            // the data root is replaced by LT.
            if (exepath.IndexOf("IJCAD Civil 2018 x64") >= 0)
            {
                root = root.Replace("IJCAD Civil","IJCAD LT");
            }

            //バックアップモード
            if (settings.modeBackup) {
                // %USERPROFILE%\AppData\Roaming\Galtatro\IJCAD xxxx¥appRev
                if (Directory.Exists(root))
                {
                    // udlist tracks every folder already exported, starting with the data root, so
                    // later loops skip duplicates and number their SourceN entries after it.
                    udlist.Add(root);
                    // add to source directory
                    string[] filenames = Directory.GetFiles(root, "*", System.IO.SearchOption.AllDirectories);
                    // len strips the root and one separator from each file path, leaving the
                    // relative subpath used under UserData.
                    int len = root.Length + 1;
                    foreach (string file in filenames)
                    {
                        //スキップしたい条件はここに追記
                        if (string.Compare(Path.GetExtension(file), ".lnk", true) == 0 ||
                            string.Compare(Path.GetFileName(file),"~$GcTpCatalog.gtc", true) ==0 ) 
                        {
                            continue;
                        }

                        string subpath = file.Substring(len);
                        string tofile = Path.Combine(path, "UserData", subpath);
                        FileSystem.CopyFile(file, tofile);
                    }
                }
                return;
            }

            //転写モード
            if (Directory.Exists(root))
            {
                udlist.Add(root);
                // add to target directory
                string[] filenames = Directory.GetFiles(root, "*", System.IO.SearchOption.AllDirectories);
                int len = root.Length + 1;
                foreach (string file in filenames)
                {
                    //スキップしたい条件はここに追記
                    if (string.Compare(Path.GetExtension(file), ".lnk", true) == 0 ||
                        string.Compare(Path.GetFileName(file), "~$GcTpCatalog.gtc", true) == 0) 
                    {
                        continue;
                    }

                    string subpath = file.Substring(len);
                    string tofile = Path.Combine(path, "UserData", subpath);

                    //除外リストにあったら書かない
                    string orgFile = Path.Combine(userdata, subpath);
                    // The removeList test and the identical-file test use the install's
                    // UserDataCache copy of the same relative path. Only files that were added or
                    // changed relative to that copy are exported.
                    if (checkRemoveList(orgFile))
                    {
                        continue;
                    }

                    // A file identical to the cache copy is skipped; a file without a cache copy
                    // is always exported.
                    if (File.Exists(orgFile) && FileCompare(orgFile, file))
                    {
                        continue;
                    }

                    FileSystem.CopyFile(file, tofile);
                }
            }

            //support directories of IJCAD
            if (!settings.ijcadDir)
            {
                // Every profile of the product is scanned, not only the current one.
                RegistryKey plkey = Registry.CurrentUser.OpenSubKey(rootname.Substring(rootname.IndexOf("\\") + 1) + "\\Profiles");
                if (plkey != null)
                {
                    foreach (string iname in plkey.GetSubKeyNames())
                    {
                        //プロファイル
                        RegistryKey pkey = plkey.OpenSubKey(iname + "\\General");
                        if (pkey != null)
                        {
                            txLog = txLog + string.Format("Writing Profile {0}\r\n", iname);

                            // GCAD holds the profile's support folders separated by semicolons.
                            // GetValue returns it with environment variables expanded.
                            string[] path1 = ((string)pkey.GetValue("GCAD")).Split(';');
                            foreach (string fn in path1)
                            {
                                if (Directory.Exists(fn))
                                {
                                    // Folders under the data root are already covered by UserData.
                                    // udlist keeps a folder listed by several profiles from being
                                    // exported twice.
                                    if (!fn.StartsWith(root, StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        if (!checkRemoveList2(fn))
                                        {
                                            if (!udlist.Contains(fn))
                                            {
                                                udlist.Add(fn);
                                                // The id number is the folder's position in udlist.
                                                // When the data root exists it is entry 1, so the
                                                // first extra folder becomes Source2.
                                                string id = "Source" + Convert.ToString(udlist.Count);
                                                ItemSet itemset = new ItemSet(id, fn);
                                                ItemList.Add(itemset);
                                                string[] filenames = Directory.GetFiles(fn, "*", System.IO.SearchOption.AllDirectories);
                                                int len = fn.Length + 1;
                                                string id1 = Path.Combine(path, id);
                                                txLog = txLog + string.Format("Copying {0} files from {1}\r\n", filenames.Length, fn);
                                                foreach (string file in filenames)
                                                {
                                                    // Support folder files are filtered only by
                                                    // checkRemoveList, so shortcuts and the ~$ catalog
                                                    // file are copied here, unlike in the other loops.
                                                    if (checkRemoveList(file))
                                                    {
                                                        continue;
                                                    }
                                                    string subpath = file.Substring(len);
                                                    string tofile = Path.Combine(id1, subpath);
                                                    FileSystem.CopyFile(file, tofile);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // user selected directories
            foreach (string item in settings.addList)
            {
                string fn = resolveEnvArgs(item, false);
                // addList entries can be folders or files. This loop handles existing folders, and
                // the loop after the clear handles existing files.
                if (Directory.Exists(fn))
                {
                    if (!fn.StartsWith(root, StringComparison.CurrentCultureIgnoreCase))
                    {
                        if (!udlist.Contains(fn))
                        {
                            udlist.Add(fn);
                            string id = "Source" + Convert.ToString(udlist.Count);
                            ItemSet itemset = new ItemSet(id, fn);
                            ItemList.Add(itemset);
                            int len = fn.Length + 1;
                            string[] filenames = Directory.GetFiles(fn, "*", System.IO.SearchOption.AllDirectories);
                            string id1 = Path.Combine(path, id);
                            txLog = txLog + string.Format("Copying {0} files from {1}\r\n", filenames.Length, fn);
                            foreach (string file in filenames)
                            {
                                if (string.Compare(Path.GetExtension(file), ".lnk", true) == 0 ||
                                    string.Compare(Path.GetFileName(file),"~$GcTpCatalog.gtc", true) ==0 ) 
                                {
                                    txLog += string.Format(" Skip {0}\r\n", Path.GetFileName(file));
                                    continue;
                                }
                                string subpath = file.Substring(len);
                                string tofile = Path.Combine(id1, subpath);
                                FileSystem.CopyFile(file, tofile);
                            }
                        }
                    }
                }
            }

            // udlist is cleared so file numbering starts again at File1, independent of the folder
            // entries.
            udlist.Clear();

            // user selected files
            foreach (string item in settings.addList)
            {
                string fn = resolveEnvArgs(item, false);
                if (File.Exists(fn))
                {
                    if (!udlist.Contains(fn))
                    {
                        udlist.Add(fn);
                        // The catalogue keeps the unresolved entry text, so copyRelatedFiles2
                        // resolves the environment variables for the importing user.
                        ItemSet itemset = new ItemSet("File" + Convert.ToString(udlist.Count), item);
                        ItemList.Add(itemset);
                        // Files are stored flat under Files by file name alone.
                        string tofile = Path.Combine(path, "Files", Path.GetFileName(fn));
                        FileSystem.CopyFile(fn, tofile);
                    }
                }
            }
        }
        
        #region Export Settings
        /// <summary>
        /// Exports a product's settings to an archive. It clears the working folder, copies the
        /// variable mapping file, writes the registry subtree to currentUser.xml, records the
        /// product and user profile entries, copies the related files, writes catalogue.xml and
        /// zips the folder to filename, replacing any existing file. It returns 0 in every case,
        /// including the early return for an unknown product.
        /// </summary>
        public int exportSettings(string source, string exepath, string filename)
        {
            int result = 0;
            txLog = txLog + "Start export settings...\r\n";
            ITempPath = Path.Combine(Path.GetTempPath(), "IJMigrationTool");
            txLog += string.Format("Clear working directory {0}\r\n", ITempPath);
            DirectoryInfo dirInfo = new DirectoryInfo(ITempPath);
            DeleteReadOnlyDirectory(dirInfo);
            Directory.CreateDirectory(ITempPath);

            //マッピング変数定義ファイルを一時フォルダにコピー
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // A mapping file whose name includes the source display name takes precedence over the
            // generic variables.xml. Either way it is stored as variables.xml.
            var path = Path.Combine(dir, string.Format("variables - {0}.xml",source) );
            if (!File.Exists(path))
            {
                path = Path.Combine(dir, "variables.xml");
            }
            FileSystem.CopyFile(path, Path.Combine(ITempPath, "variables.xml"));

            //設定保存ファイルを一時フォルダに作成
            string fn = Path.Combine(ITempPath, "currentUser.xml");
            txLog += string.Format("Export registry settings into currentUser.xml\r\n");
            string root = getRegistryRoot(source);
            if (root == "")
            {
                return result;
            }
            exportRegistry(root, fn);

            //短縮ディレクトリ取得用
            string userprofile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The 8.3 short form of the profile folder is recorded too, because createModList
            // rewrites both the short and the long form on import.
            string shortpath = GetShortPath(userprofile);

            // Readers look entries up by name, so this order carries no meaning.
            ItemList = new List<ItemSet>
            {
                new ItemSet("source", source),
                new ItemSet("exepath", exepath),
                new ItemSet("rootname", root),
                new ItemSet("longProfile",userprofile),
                new ItemSet("shortProfile",shortpath),
            };
            IProduct = source;
            // IProduct must be set before copying, because resolveEnvArgs reads it when an addList
            // entry uses %INSTALLDIR%.
            copyRelatedFiles(exepath, root, ITempPath);
            exportCatalogue(ITempPath);

            txLog += string.Format("Create archive file {0}\r\n", Path.GetFileName(filename));
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }
            ZipFile.CreateFromDirectory(ITempPath, filename);
            return result;
        }
        #endregion
        #region Import Settings
        /// <summary>
        /// Extracts an archive into the working folder, loads catalogue.xml into ItemList and the
        /// I-prefixed fields, and sets cur to the archived product's display name. It returns the
        /// entries from src whose display name matches the archived product with any release year
        /// and, for names of five or more words, any trailing word.
        /// </summary>
        public List<ItemSet> importSettings(string filename, List<ItemSet> src, ref string cur)
        {
            txLog = txLog + "Start load archive file...\r\n";
            ITempPath = Path.Combine(Path.GetTempPath(), "IJMigrationTool");

            //作業ディレクトリの初期化
            txLog += string.Format("Clear working directory {0}\r\n", ITempPath);
            DirectoryInfo dirInfo = new DirectoryInfo(ITempPath);
            DeleteReadOnlyDirectory(dirInfo);

            //アーカイブファイルの解凍
            txLog += string.Format("Extract from {0} to {1}\r\n", filename, ITempPath);
            // The folder was just deleted, and extraction recreates it.
            ZipFile.ExtractToDirectory(filename, ITempPath);

            //カタログの読み込み
            catalogue = new XmlDocument();
            catalogue.Load(Path.Combine(ITempPath,"catalogue.xml"));
            ItemList = new List<ItemSet>();

            // Later entries with the same name overwrite the field. SourceN and FileN entries only
            // go to ItemList.
            foreach (XmlElement item in catalogue.GetElementsByTagName("setting"))
            {
                string key = item.GetAttribute("name");
                string value = item.GetAttribute("value");
                ItemList.Add(new ItemSet(key, value));
                if (key == "source")
                {
                    IProduct = value;
                    cur = value;
                }
                if (key == "exepath")
                {
                    IExePath = value;
                }
                if (key == "rootname")
                {
                    IRegPath = value;
                }
                if (key == "longProfile")
                {
                    ILongProfile = value;
                }
                if (key == "shortProfile")
                {
                    IShortProfile = value;
                }
            }
            txLog += string.Format("Product={0}\r\nExePath={1}\r\nRegPath={2}\r\n", IProduct, IExePath, IRegPath);

            //プロダクト名でふるい分け
            string[] pname = IProduct.Split(' ');
            // The year word becomes a four-digit pattern. For P 2019 PRO JPN (64bit) the pattern
            // becomes P \d\d\d\d PRO JPN .*, which matches that edition and language for any year
            // and bitness.
            pname[1] = @"\d\d\d\d";
            // With PLUS the edition takes two words and the bitness word moves to index 5. Names
            // of four words or fewer keep every other word fixed.
            if (pname.Length >= 5)
            {
                if (IProduct.Contains("PLUS"))
                {
                    pname[5] = ".*";
                }
                else
                {
                    pname[4] = ".*";
                }
            }

            // The other words are used unescaped as regex text, and IsMatch also accepts a match
            // inside a longer name.
            Regex reg = new Regex(string.Join(" ",pname));
            List<ItemSet> list2 = new List<ItemSet>();
            foreach (ItemSet item in src)
            {
                if (reg.IsMatch(item.ItemDisp))
                {
                    list2.Add(item);
                }
            }

            return list2;
        }

        /// <summary>
        /// Reads the archived Profiles key from currentUser.xml: k elements give the profile names,
        /// and the v element named (Default) gives the current profile in cur. The six FirstChild
        /// steps descend to the saved language key along the same path overwriteRegistry walks. Any
        /// error is logged, and the names collected so far are returned.
        /// </summary>
        public List<string> importProfiles(string file, ref string cur)
        {
            List<string> profiles = new List<string>();
            try
            {
                curDoc = new XmlDocument();
                curDoc.Load(Path.Combine(ITempPath,"currentUser.xml"));
                //the saved key, as overwriteRegistry walks to it
                foreach (XmlElement g0 in curDoc.DocumentElement.FirstChild.FirstChild.FirstChild.FirstChild.FirstChild.FirstChild.ChildNodes)
                {
                    // The Profiles key is found by name, ignoring case, among the language key's
                    // children, and the loop stops after it.
                    if (string.Compare(g0.GetAttribute("name"), "Profiles", true) == 0)
                    {
                        foreach (XmlElement g1 in g0.ChildNodes)
                        {
                            if (g1.Name == "v" && g1.GetAttribute("name") == "(Default)")
                            {
                                cur = g1.GetAttribute("value");
                            }
                            else if (g1.Name == "k")
                            {
                                profiles.Add(g1.GetAttribute("name"));
                            }
                        }
                        break;
                    }
                }
            }
            catch (Exception excptn)
            {
                txLog += string.Format("Error in currentUser.xml\r\n{0}\r\n", excptn.Message);
            }
            return profiles;
        }

        /// <summary>
        /// Parses a hex dump of two-digit bytes separated by single characters, for example
        /// 0a,ff,10, into a byte array. The count is (length + 1) / 3, so those 8 characters give 3
        /// bytes, and nBuf returns the count. An empty string yields one zero byte with nBuf set to
        /// 0.
        /// </summary>
        private byte[] toByteArray(string strValue, ref int nBuf)
        {
            byte[] result = null;

            if (strValue.Length == 0)
            {
                result = new byte[1];
                result[0] = 0;
                nBuf = 0;
            }
            else
            {
                // The + 1 accounts for the missing separator after the last byte.
                int iLen = (strValue.Length + 1) / 3;
                nBuf = iLen;

                byte[] Ary = new byte[iLen];
                if (Ary != null)
                {
                    int index = 0;
                    string strRegValue;

                    for (int i = 0; i < iLen; i++)
                    {
                        //HEX表示の文字列から，"0x"変換して
                        strRegValue = strValue.Substring(index, 2);

                        //byte配列にセットする．
                        Ary[i] = Convert.ToByte(strRegValue, 16);
                        index += 3;
                    }
                    result = Ary;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the 8.3 short form of an existing path through GetShortPathName with a
        /// 1024-character buffer, and throws when the call reports failure. A path without a short
        /// name comes back in its long form.
        /// </summary>
        public static string GetShortPath(string path)
        {
            //短縮名を取得する StringBuilderオブジェクトを用意する
            StringBuilder buf = new StringBuilder(1024);

            //GetShortPathNameを呼び出す
            //フォルダ名だけでも取得できる
            //※このファイルを実行しているドライブがNTFSかどうかを確認はされない。 
            if (GetShortPathName(path, buf, (uint)buf.Capacity) == 0)
            {
                throw new Exception("短いファイル名の取得に失敗しました。");
            }
            return buf.ToString();
        }

        /// <summary>
        /// Builds the ordered path rewrites for an import. Program Files names are switched to
        /// match the target's bitness. The install folder segment is renamed when source and target
        /// differ, and so is the product part of the registry root, which is also the data folder
        /// suffix. When the current user's profile folder differs from the archived one, both its
        /// short and long forms are replaced.
        /// </summary>
        private void createModList(string target, string exepath, string regpath)
        {
            modList = new List<ItemSet>();
            //ディレクトリ情報の再構成
            //x64 in WOW64 & x86 in x64
            bool b64bit = Environment.Is64BitOperatingSystem;
            bool f32bit = target.Contains("(32bit)");
            // A 32-bit target on a 64-bit Windows gets the (x86) names. Every other combination
            // gets the plain names.
            if (b64bit & f32bit)
            {
                modList.Add(new ItemSet(Regex.Escape(@"%ProgramFiles%"), @"%ProgramFiles(x86)%"));
                modList.Add(new ItemSet(Regex.Escape(@"\Program Files\"), @"\Program Files (x86)\"));
            }
            else
            {
                modList.Add(new ItemSet(Regex.Escape(@"%ProgramFiles(x86)%"), @"%ProgramFiles%"));
                modList.Add(new ItemSet(Regex.Escape(@"\Program Files (x86)\"), @"\Program Files\"));
            }

            //変更前と変更後でプロダクトフォルダ名が違ったら
            string pname1 = getProductName(IExePath);
            string pname2 = getProductName(exepath);
            if (string.Compare(pname1, pname2, true) != 0)
            {
                modList.Add(new ItemSet(pname1, pname2));
            }

            // UserData直下のディレクトリ名
            string path1 = IRegPath.Substring(IRegPath.IndexOf("IJCAD"));
            string path2 = regpath.Substring(regpath.IndexOf("IJCAD"));
            if (string.Compare(path1, path2, true) != 0)
            {
                modList.Add(new ItemSet(Regex.Escape(path1), path2));
            }

            //ユーザープロファイルフォルダの名前取得
            string longprofile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string shortprofile = GetShortPath(longprofile);
            //移行ユーザー名が異なったら、文字列を置換する記載を追加する。
            if (string.Compare(longprofile, ILongProfile, true) != 0)
            {
                // The drive part is blanked so the patterns match on any drive, and a trailing
                // backslash is added: C:\Users\abc becomes \Users\abc\, which no longer matches
                // inside \Users\abcd\.
                string[] paths = longprofile.Split('\\');
                paths[0] = "";
                longprofile = string.Join(@"\", paths) + @"\";
                paths = shortprofile.Split('\\');
                paths[0] = "";
                shortprofile = string.Join(@"\", paths) + @"\";
                paths = IShortProfile.Split('\\');
                paths[0] = "";
                string s1 = string.Join(@"\", paths) + @"\";
                paths = ILongProfile.Split('\\');
                paths[0] = "";
                string s2=string.Join(@"\", paths) + @"\";
                // The short form is rewritten before the long form, and both patterns are escaped
                // so they match literally.
                modList.Add(new ItemSet(Regex.Escape(s1), shortprofile));
                modList.Add(new ItemSet(Regex.Escape(s2), longprofile));
            }
        }

        /// <summary>
        /// Applies every modList rewrite to each semicolon-separated entry of a path list and joins
        /// them again. The input is returned unchanged when no list was built. Replacement ignores
        /// case; with the pair \Users\old\ to \Users\new\, C:\Users\old\a;D:\x becomes
        /// C:\Users\new\a;D:\x.
        /// </summary>
        private string updateDirectory(string src)
        {
            if( modList == null)
            {
                return src;
            }

            string temp = "";
            string result = "";
            string[] dirs = src.Split(';');
            for (int i = 0; i < dirs.Length; i++)
            {
                temp = dirs[i];
                foreach (ItemSet item in modList)
                {
                    temp = Regex.Replace(temp, item.ItemDisp, item.ItemValue, RegexOptions.IgnoreCase);
                }
                result += temp;
                if (i + 1 < dirs.Length)
                {
                    result += ";";
                }

            }
            // The log line is skipped when the result differs from the input only in letter case.
            if (string.Compare(src, result, true) != 0)
            {
                txLog += string.Format("Rename path {0} -> {1}\r\n", src, result);
            }
            return result;
        }

        // overwrite registry
        private bool overwriteRegistry(string name, XmlElement src, RegistryKey trg)
        {
            // Recursively writes an exported XML key into trg: k children become subkeys and v
            // children values. At the Profiles level only the subkey named IProfile is copied, and
            // it is written under OProfile. String values containing a backslash go through
            // updateDirectory, DWORDs are parsed from hex text, and binaries are written unless
            // listed in removeBinValue outside backup mode.
            foreach (XmlElement trg2 in src)
            {
                if (trg2.Name == "k")
                {
                    string vkey1 = trg2.GetAttribute("name");
                    RegistryKey rk1;
                    // name follows the XML path as a registry path string, so it equals ORegPath
                    // exactly when trg is the Profiles key.
                    if (string.Compare(ORegPath, name, true) == 0)
                    {
                        if (string.Compare(vkey1, IProfile, true) == 0)
                        {
                            //プロファイル変更
                            txLog = txLog + string.Format("Read Profile {0}\r\n", vkey1);
                        }
                        else
                        {
                            txLog = txLog + string.Format("Skip Profile {0}\r\n", vkey1);
                            continue;
                        }
                        // CreateSubKey opens the key when it exists, so the archived values are
                        // merged over an existing target profile rather than replacing it.
                        rk1 = trg.CreateSubKey(OProfile);
                    }
                    else
                    {
                        rk1 = trg.CreateSubKey(vkey1);
                    }
                    
                    if (rk1 != null)
                    {
                        overwriteRegistry(name + "\\" + vkey1, trg2, rk1);
                    }
                }
                else if (trg2.Name == "v")
                {
                    string vname = trg2.GetAttribute("name");
                    string value = trg2.GetAttribute("value");
                    string vtype = trg2.GetAttribute("type");
                    if (vname == "(Default)")
                    {
                        vname = "";
                    }

                    // Values without a type attribute are written as plain strings.
                    if (vtype == "")
                    {
                        if (value.IndexOf(@"\") >= 0)
                        {
                            value = updateDirectory(value);
                        }
                        trg.SetValue(vname, value, RegistryValueKind.String);
                    }
                    else if (vtype == "REG_EXPAND_SZ")
                    {
                        if (value.IndexOf(@"\") >= 0)
                        {
                            value = updateDirectory(value);
                        }
                        trg.SetValue(vname, value, RegistryValueKind.ExpandString);
                    }
                    else if (vtype == "REG_DWORD")
                    {
                        // The hex digits before the first space are parsed as a 32-bit integer.
                        int n = Convert.ToInt32(value.Substring(0, value.IndexOf(' ')), 16);
                        trg.SetValue(vname, n, RegistryValueKind.DWord);
                    }
                    else if (vtype == "REG_BINARY")
                    {
                        int count = 0;
                        byte[] dt = toByteArray(value, ref count);
                        // Binary values named in removeBinValue are dropped on a migration but
                        // still restored in backup mode.
                        if (!settings.modeBackup && settings.removeBinValue.Contains(vname))
                        {
                            txLog += string.Format("Find {0} in remove list\r\n", vname);
                        }
                        else
                        {
                            trg.SetValue(vname, dt, RegistryValueKind.Binary);
                        }

                    }
                    else
                    {
                        txLog += string.Format("MissingType  {0} {1} = {2}\r\n", vname, vtype, value);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// With checkSup set, removes from the target profile's GCAD support list every entry whose
        /// expanded path is not an existing folder. The survivors keep their unexpanded text. It
        /// returns false in every case.
        /// </summary>
        private bool checkSupportDirectory(RegistryKey par)
        {
            bool result = false;
            if (settings.checkSup)
            {
                //プロファイルにあるSupportDirectoryが存在するかを確認して削除する
                RegistryKey key = par.OpenSubKey(@"Profiles\" + OProfile + @"\General", true);
                if (key != null)
                {
                    // re1 keeps %VAR% placeholders for writing back, and change is the expanded
                    // form used for the existence test. Both are split on semicolons and paired by
                    // index.
                    string re1 = key.GetValue("GCAD", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                    string change = key.GetValue("GCAD") as string;
                    string[] re2 = re1.Split(';');
                    string[] ch2 = change.Split(';');
                    List<string> re3 = new List<string>();
                    for (int i = 0; i < ch2.Length; i++)
                    {
                        if (Directory.Exists(ch2[i]))
                        {
                            re3.Add(re2[i]);
                        }
                    }
                    // The surviving entries are written back unexpanded as an expandable string,
                    // so environment variables in them still work.
                    re1 = string.Join(";", re3);
                    key.SetValue("GCAD", re1, RegistryValueKind.ExpandString);
                    key.Close();
                    txLog += string.Format(" Set GCAD={0}\r\n", re1);

                }
            }
            return result;
        }

        // registry maintenance
        private bool overwriteRegistry(string regpath)
        {
            // Imports the archived registry into the target product root. It points ORegPath at
            // the target's Profiles path, opens the root writable, steps the saved XML down to the
            // language key and overwrites recursively, then prunes missing support folders. It
            // returns false in every case.
            ORegPath = regpath + "\\Profiles";
            RegistryKey parent = Registry.CurrentUser.OpenSubKey(regpath.Substring(regpath.IndexOf("\\") + 1), true);

            // The six FirstChild steps below follow the nesting exportRegistry produced, one
            // element per key level.
            XmlElement src = curDoc.DocumentElement;
            src = src.FirstChild as XmlElement;   //HKEY_CURRENT_USER
            src = src.FirstChild as XmlElement;   //Software
            src = src.FirstChild as XmlElement;   //GaltaTro
            src = src.FirstChild as XmlElement;   //IJCAD <edition>
            src = src.FirstChild as XmlElement;   //<Rnn>
            src = src.FirstChild as XmlElement;   //<lang>, the saved key

            overwriteRegistry(regpath, src, parent);

            // Pruning runs after the overwrite, so it checks the rewritten support paths of
            // OProfile.
            checkSupportDirectory(parent);
            return false;
        }
        //Backup file if new version file comes
        private void createBackup(string target)
        {
            // With makeBak set, copies target to the first free name among target.bk0, target.bk1
            // and so on, before the caller overwrites or merges it.
            if (settings.makeBak)
            {
                string bak = "";
                int cout = 0;
                while (true)
                {
                    bak = string.Format("{0}.bk{1}", target, cout);
                    if (!File.Exists(bak))
                    {
                        break;
                    }
                    cout++;
                }
                txLog += string.Format(" Copy {0} => {1}\r\n", Path.GetFileName(target), Path.GetFileName(bak));
                File.Copy(target, bak);
            }
        }

        /// <summary>
        /// Copies the archived files back to the target. UserData goes to the target's roaming data
        /// folder, each SourceN folder to its recorded path, and each FileN to its resolved
        /// original path. Identical files are skipped and differing ones backed up first, and with
        /// bMerge customization archives and palette catalogs are merged instead of overwritten.
        /// Returns 4 if any copy threw, else 0.
        /// </summary>
        private int copyRelatedFiles2(string rootname, bool bMerge)
        {
            int result = 0;
            string root = getRegistryRoot(rootname);
            if (root == "")
            {
                return result;
            }
            // The target data folder comes from the target's registry root, so version and
            // language changes land in the right folder.
            string userdata = getUserDataRoot(root);

            // 対象先へコピー移行

            string srcpath = Path.Combine(ITempPath, "UserData");
            if (Directory.Exists(srcpath))
            {
                string srcpar = "";
                string[] srcfile = Directory.GetFiles(srcpath, "*", System.IO.SearchOption.AllDirectories);
                int len = srcpath.Length + 1;
                foreach (string sfile in srcfile)
                {
                    if (string.Compare(Path.GetExtension(sfile), ".lnk", true) == 0 ||
                        string.Compare(Path.GetFileName(sfile),"~$GcTpCatalog.gtc", true) ==0 ) 
                    {
                        txLog += string.Format(" Skip {0}\r\n", Path.GetFileName(sfile));
                        continue;
                    }
                    string subpath = sfile.Substring(len);
                    string tfile = Path.Combine(userdata, subpath);
                    string tpar = Path.GetDirectoryName(tfile);

                    // A CD line is logged whenever the destination folder changes between
                    // consecutive files.
                    if (string.Compare(srcpar, tpar, true) != 0)
                    {
                        srcpar = tpar;
                        txLog += string.Format("CD {0}\r\n", tpar);
                    }

                    // Backups are made only for existing files that differ.
                    if (File.Exists(tfile))
                    {
                        if (FileCompare(sfile, tfile))
                        {
                            txLog += string.Format(" Skip {0}\r\n", Path.GetFileName(tfile));
                            continue;
                        }
                        createBackup(tfile);
                    }

                    // In merge mode an existing target is merged. When the target does not exist,
                    // mergeCuix and mergeGtc copy the source instead, and merge errors only reach
                    // txLog, never result.
                    if (bMerge && string.Compare(Path.GetExtension(tfile), ".cuix", true) == 0)
                    {
                        txLog += string.Format(" Merge {0}\r\n", Path.GetFileName(tfile));
                        mergeCuix(sfile, tfile);
                    }
                    else if (bMerge && string.Compare(Path.GetExtension(tfile), ".gtc", true) == 0)
                    {
                        txLog += string.Format(" Merge {0}\r\n", Path.GetFileName(tfile));
                        mergeGtc(sfile, tfile);
                    }
                    else
                    {
                        txLog += string.Format(" Copy {0}\r\n", Path.GetFileName(tfile));
                        try
                        {
                            FileSystem.CopyFile(sfile, tfile, true);
                            // After the main customization archive is copied, its creation, write
                            // and access times are set to the current time.
                            if (tfile.ToLower().Contains("gcad.cuix"))
                            {
                                updateFileStamp(tfile);
                            }
                        }
                        catch (Exception ex)
                        {
                            txLog += string.Format(" *ERROR* {0}\r\n", ex.Message);
                            result = 4;
                        }
                    }
                }
            }

            // Each SourceN folder returns to the exact path recorded at export, with no modList
            // rewrite applied to that path.
            foreach (XmlElement item in catalogue.GetElementsByTagName("setting"))
            {
                string name = item.GetAttribute("name");
                string value = item.GetAttribute("value");

                if (name.StartsWith("Source"))
                {
                    txLog += string.Format("Copying files from {0} to {1}\r\n", name, value);
                    srcpath = Path.Combine(ITempPath, name);
                    if (Directory.Exists(srcpath))
                    {
                        string srcpar = "";
                        string[] srcfile = Directory.GetFiles(srcpath, "*", System.IO.SearchOption.AllDirectories);
                        int len = srcpath.Length + 1;
                        foreach (string sfile in srcfile)
                        {
                            if (string.Compare(Path.GetExtension(sfile), ".lnk", true) == 0 ||
                                string.Compare(Path.GetFileName(sfile), "~$GcTpCatalog.gtc", true) == 0)  
                            {
                                txLog += string.Format(" Skip {0}\r\n", Path.GetFileName(sfile));
                                continue;
                            }
                            string subpath = sfile.Substring(len);
                            // Files inside a SourceN folder keep their relative path below the
                            // recorded folder.
                            string tfile = Path.Combine(value, subpath);
                            string tpar = Path.GetDirectoryName(tfile);

                            if (string.Compare(srcpar, tpar, true) != 0)
                            {
                                srcpar = tpar;
                                txLog += string.Format("CD {0}\r\n", tpar);
                            }

                            if (File.Exists(tfile))
                            {
                                if (FileCompare(sfile, tfile))
                                {
                                    txLog += string.Format(" Skip {0}\r\n", Path.GetFileName(tfile));
                                    continue;
                                }
                                createBackup(tfile);
                            }
                            if (bMerge && string.Compare(Path.GetExtension(tfile), ".CUIX", true) == 0)
                            {
                                txLog += string.Format(" Merge {0}\r\n", Path.GetFileName(tfile));
                                mergeCuix(sfile, tfile);
                            }
                            else if (bMerge && string.Compare(Path.GetExtension(tfile), ".gtc", true) == 0)
                            {
                                txLog += string.Format(" Merge {0}\r\n", Path.GetFileName(tfile));
                                mergeGtc(sfile, tfile);
                            }
                            else
                            {
                                txLog += string.Format(" Copy {0}\r\n", Path.GetFileName(tfile));
                                try
                                {
                                    FileSystem.CopyFile(sfile, tfile, true);
                                }
                                catch (Exception ex)
                                {
                                    txLog += string.Format(" *ERROR* {0}\r\n", ex.Message);
                                    result = 4;
                                }
                            }
                        }
                    }
                }
                // FileN values hold the unresolved addList text, which is resolved here for the
                // importing user. The archived copy is looked up by file name under Files.
                if (name.StartsWith("File"))
                {
                    string srcfile = Path.Combine(ITempPath, "Files", Path.GetFileName(value));
                    string tfile = resolveEnvArgs(value, false);
                    if (File.Exists(tfile))
                    {
                        if (FileCompare(srcfile, tfile))
                        {
                            txLog += string.Format(" Skip {0}\r\n", Path.GetFileName(tfile));
                            continue;
                        }
                        createBackup(tfile);
                    }

                    txLog += string.Format("Copy {0} to {1}\r\n", srcfile, tfile);
                    try
                    {
                        // The target is deleted before copying, and File.Delete does nothing when
                        // the file is absent.
                        File.Delete(tfile);
                        FileSystem.CopyFile(srcfile, tfile, true);
                    }
                    catch (Exception ex)
                    {
                        txLog += string.Format(" *ERROR* {0}\r\n", ex.Message);
                        result = 4;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Maps a registry path to a release year by the R number it contains, for example R14.0
        /// gives 2014. Later checks win when several match, and 0 means none matched.
        /// </summary>
        private int getVersion(string regpath)
        {
            int ver = 0;
            if (regpath.Contains("R14"))
            {
                ver = 2014;
            }
            if (regpath.Contains("R15"))
            {
                ver = 2015;
            }
            if (regpath.Contains("R16"))
            {
                ver = 2016;
            }
            if (regpath.Contains("R17"))
            {
                ver = 2017;
            }
            if (regpath.Contains("R18"))
            {
                ver = 2018;
            }
            if (regpath.Contains("R19"))
            {
                ver = 2019;
            }
            if (regpath.Contains("R20"))
            {
                ver = 2020;
            }
            if (regpath.Contains("R21"))
            {
                ver = 2021;
            }
            if (regpath.Contains("R22"))
            {
                ver = 2022;
            }
            if (regpath.Contains("R23"))
            {
                ver = 2023;
            }
            return ver;
        }
        /// <summary>
        /// Adjusts the target profile's DefaultFormatForSave when the migration crosses release
        /// 2018, or release 2021 for mechanical targets, by mapping specific codes in the direction
        /// of the crossing. For a source before 2018 and a target of 2018 or later, 62 becomes 66.
        /// ORegPath must still end in Profiles here, because the key path is built as
        /// Profiles\OProfile\General.
        /// </summary>
        private void updateDefaultFormatForSave()
        {
            int sver = getVersion(IRegPath);
            int tver = getVersion(ORegPath);
            bool bmech = ORegPath.Contains("Mechanical");

            string rn = Combine(ORegPath.Substring(ORegPath.IndexOf(@"\") + 1), OProfile, "General");
            RegistryKey key = Registry.CurrentUser.OpenSubKey(rn, true);
            // A missing value converts to 0, which matches no mapping and is left as it is.
            int org = Convert.ToInt32(key.GetValue("DefaultFormatForSave"));
            int chg = org;
            // Only a crossing changes anything. A migration within the same side of 2018 keeps the
            // code unchanged.
            if( sver < 2018 && tver >=2018)
            {
                if( org == 62)
                {
                    chg = 66;
                }
                else if( org == 63)
                {
                    chg = 67;
                }
            }
            if (sver >=2018 && tver <2018)
            {
                if(org == 66)
                {
                    chg = 62;
                }
                else if( org == 67)
                {
                    chg = 63;
                }
            }
            // Mechanical targets also shift their own codes across 2021. For example, from 2020 to
            // 2021 the code 2060 becomes 3060, and in the opposite direction 3060 becomes 2060.
            if( bmech)
            {
                if (sver < 2021 && tver >= 2021)
                {
                    switch (org)
                    {
                        case 1060:
                            chg = 2060;
                            break;
                        case 2060:
                            chg = 3060;
                            break;
                        case 3060:
                            chg = 4060;
                            break;
                        case 1062:
                            chg = 1066;
                            break;
                    }
                }
                if (sver >= 2021 && tver < 2021)
                {
                    switch (org)
                    {
                        case 1064:
                            chg = 1060;
                            break;
                        case 1066:
                            chg = 1062;
                            break;
                        case 2060:
                            chg = 1060;
                            break;
                        case 3060:
                            chg = 2060;
                            break;
                        case 4060:
                            chg = 3060;
                            break;
                    }
                }
            }
            // The value is written only when it changed, and both cases are logged.
            if (chg != org)
            {
                key.SetValue("DefaultFormatForSave", chg);
                txLog += string.Format("Update DefaultFormatForSave old={0} new={1}\r\n", org, chg);
            }
            else
            {
                txLog += string.Format("Skip DefaultFormatForSave\r\n");
            }
            key.Close();
        }
        // import the registry settings
        public int importSettings(string target, string exepath, string iProfile, string oProfile)
        {
            // Imports the extracted archive into a target product and profile. It needs ITempPath
            // and the I-prefixed fields set by the archive-reading overload. Current loaders and
            // workspace are captured first, then path rewrites are built, the target profile is
            // backed up or created, the archived registry and files are written, and save format,
            // variables, toolbars, workspace and loaders are fixed up. Returns 0, or 4 when a file
            // copy failed.
            int result = 0;
            txLog += string.Format("Start import settings {0:G}\r\n", System.DateTime.Now);
            string root = getRegistryRoot(target);
            if (root == "")
            {
                return result;
            }
            IProfile = iProfile;
            OProfile = oProfile;

            txLog += string.Format("Target={0}\r\nExePath={1}\r\nRegPath={2}\r\niProfile={3}\r\noProfile={4}\r\n", target, exepath, root, IProfile, OProfile);
            // The target's LOADER values are captured before the overwrite, so
            // updateDemandLoadInfo can put back those whose file still exists.
            getDemandLoadInfo(root);
            // The current workspace is read before the menu files are replaced.
            getCurrentWorkspace(root, oProfile);
            createModList(target, exepath, root);
            ITempPath = Path.Combine(Path.GetTempPath(), "IJMigrationTool");
            catalogue = new XmlDocument();
            catalogue.Load(Path.Combine(ITempPath, "catalogue.xml"));
            curDoc = new XmlDocument();
            curDoc.Load(Path.Combine(ITempPath, "currentUser.xml"));

            // プロファイルのバックアップと移動先プロファイルの生成
            root = root.Substring(root.IndexOf(@"\") + 1) + @"\Profiles";
            if (settings.makeBak)
            {
                RegistryKey rpkey = Registry.CurrentUser.OpenSubKey(root, true);
                RegistryKey tkey = rpkey.OpenSubKey(oProfile, false);
                RegistryUtilities reu = new RegistryUtilities();
                if (tkey != null)
                {
                    string backup = "";
                    int nn = 0;
                    // Probes oProfile.bk0, .bk1 and so on; the loop ends with backup naming the
                    // first one that does not exist.
                    while (tkey != null)
                    {
                        backup = string.Format("{0}.bk{1}", oProfile, nn);
                        tkey = rpkey.OpenSubKey(backup);
                        nn++;
                    }
                    txLog += string.Format("Create backup profile {0}\r\n", backup);
                    reu.CopyKey(rpkey, oProfile, backup);
                }
                else
                {
                    // 移行先Profileが存在しない場合、現在のプロファイル・デフォルトからバックアップを取る
                    string cn = rpkey.GetValue("") as string;
                    // An empty default value means the current profile is the one stored under the
                    // fixed unnamed-profile key.
                    if(cn.Length == 0)
                    {
                        cn = "<<Unnamed Profile>>";
                    }
                    txLog += string.Format("Create base profile from {0}\r\n", cn);
                    // A missing target profile is first created as a copy of the current profile,
                    // so the archived values are merged over a complete profile.
                    reu.CopyKey(rpkey, cn, oProfile);
                }
            }

            // レジストリ上書き
            root = getRegistryRoot(target);
            if (root == "")
            {
                return result;
            }
            // The registry is written before the files, so copyRelatedFiles2 and the fix-ups after
            // it see the imported settings.
            overwriteRegistry(root);
            result = copyRelatedFiles2(target, settings.cuixMerge);

            //HEAD*Profile*General ChangeDefaultFormatForSave 
            updateDefaultFormatForSave();
            // ORegPath goes back to the product root here because updateVariables and every later
            // step build their paths from the root.
            ORegPath = root;
            updateVariables();

            upgradeToolbarSettings();
            setCurrentWorkspace(root, oProfile);
            // Captured loaders are restored first. updateDemandLoadInfo2 then creates or removes
            // its two fixed entries, so its values win for those keys.
            updateDemandLoadInfo(root);
            updateDemandLoadInfo2(root, exepath);

            txLog += string.Format("Finish import settings {0:G}\r\n", System.DateTime.Now);
            return result;
        }
        #endregion

        #region Restore Settings
        /// <summary>
        /// Applies one mapping entry to a registry key. Action del deletes the value, and action
        /// update takes the existing string value instead of the entry's and rewrites its paths.
        /// Otherwise the entry's value is written. REG_DWORD values here are decimal text, unlike
        /// the hex text of the registry export.
        /// </summary>
        private void updateRegistryKey(RegistryKey trg, XmlElement item)
        {
            string action = item.GetAttribute("action");
            string vname = item.GetAttribute("name");
            string value = item.GetAttribute("value");
            string vtype = item.GetAttribute("type");
            if (vname == "(Default)")
            {
                vname = "";
            }
            // DeleteValue without throwOnMissing false throws when the value is absent.
            if (action == "del")
            {
                trg.DeleteValue(vname);
                return;
            }
            // DoNotExpandEnvironmentNames keeps %VAR% placeholders in the old value, so rewriting
            // it does not turn them into expanded paths.
            object old = trg.GetValue(vname, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            // For string types, update means "rewrite what is already there". A missing old value
            // converts to an empty string.
            if (action == "update")
            {
                if (vtype == "" || vtype == "REG_SZ" || vtype == "REG_EXPAND_SZ")
                {
                    value = Convert.ToString(old);
                }
            }

            if (vtype == "" || vtype == "REG_SZ")
            {
                if (value.IndexOf(@"\") >= 0)
                {
                    value = updateDirectory(value);
                }
                trg.SetValue(vname, value, RegistryValueKind.String);
            }
            else if (vtype == "REG_EXPAND_SZ")
            {
                if (value.IndexOf(@"\") >= 0)
                {
                    value = updateDirectory(value);
                }
                trg.SetValue(vname, value, RegistryValueKind.ExpandString);
            }
            else if (vtype == "REG_DWORD")
            {
                // The value is parsed as a decimal integer.
                int n = Convert.ToInt32(value, 10);
                trg.SetValue(vname, n, RegistryValueKind.DWord);
            }
            else if (vtype == "REG_BINARY")
            {
                int count = 0;
                byte[] newdt = toByteArray(value, ref count);

                byte[] olddt = old as byte[];
                // A shorter new binary is only logged; it is written anyway.
                if (olddt != null && newdt.Length < olddt.Length)
                {
                    txLog += string.Format("Size unmatch {0} old {1} > new {2}\r\n", vname, olddt.Length, newdt.Length);
                }

                trg.SetValue(vname, newdt, RegistryValueKind.Binary);
            }
            else
            {
                txLog += string.Format("MissingType  {0} {1} = {2}\r\n", vname, vtype, value);
            }
        }

        /// <summary>
        /// Recursively rewrites, through updateDirectory, every string and expandable string
        /// containing a backslash under key, keeping each value's kind. Each key is closed after
        /// its subkeys.
        /// </summary>
        private void updateRegistryPath(RegistryKey key)
        {
            foreach (string vname in key.GetValueNames())
            {
                RegistryValueKind vtype = key.GetValueKind(vname);
                if (vtype == RegistryValueKind.String || vtype == RegistryValueKind.ExpandString)
                {
                    string value = Convert.ToString(key.GetValue(vname, null, RegistryValueOptions.DoNotExpandEnvironmentNames));
                    if (value.Contains(@"\"))
                    {
                        string value2 = updateDirectory(value);
                        if (value != value2)
                        {
                            key.SetValue(vname, value2, vtype);
                        }
                    }
                }
            }
            // Subkeys are opened writable so their values can be rewritten, and each recursive
            // call closes its own key.
            foreach (string subkey in key.GetSubKeyNames())
            {
                updateRegistryPath(key.OpenSubKey(subkey, true));
            }
            key.Close();
        }

        /// <summary>
        /// Applies variables.xml to the target. ini entries write or update a key in an INI file
        /// under the roaming data folder when that file exists. reg entries starting with a
        /// backslash apply under the product root, and the others under the profile named by
        /// OProfile, or under every profile when OProfile is empty.
        /// </summary>
        private void updateVariables()
        {
            string root = getUserDataRoot(ORegPath);
            string mapVars = Path.Combine(ITempPath, "variables.xml");
            if( !File.Exists(mapVars))
            {
                return;
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(mapVars);

            // INI entries whose file does not exist under the data folder are skipped.
            foreach( XmlElement item in doc.DocumentElement.SelectNodes("v[@kind=\"ini\"]"))
            {
                string path = Path.Combine(root, item.GetAttribute("file"));
                if( File.Exists(path))
                {
                    string app = item.GetAttribute("application");
                    string key = item.GetAttribute("key");
                    // Empty attributes become null: a null key makes WritePrivateProfileString
                    // delete the whole section, and a null value deletes the key.
                    if( key== "")
                    {
                        key = null;
                    }
                    string value = item.GetAttribute("value");
                    if (value == "")
                    {
                        value = null;
                    }
                    // Update reads the current INI value, up to 511 characters, and writes it back
                    // with its paths rewritten.
                    if (item.GetAttribute("action") == "update")
                    {
                        StringBuilder sb = new StringBuilder(512);
                        GetPrivateProfileString(app, key, "", sb, 512, path);
                        value = sb.ToString();
                        value = updateDirectory(value);
                    }

                    WritePrivateProfileString(app, key, value, path);
                }
            }
            foreach (XmlElement item in doc.DocumentElement.SelectNodes("v[@kind=\"reg\"]"))
            {
                string key = item.GetAttribute("key");
                // A leading backslash marks a key relative to the product root. CreateSubKey
                // creates it when it is missing.
                if (key.StartsWith(@"\")) 
                {
                    // in config
                    string rn = Combine(ORegPath.Substring(ORegPath.IndexOf('\\') + 1), key.Substring(1));
                    RegistryKey rk = Registry.CurrentUser.CreateSubKey(rn);
                    updateRegistryKey(rk, item);
                    rk.Close();
                }
                else
                {
                    // in profile
                    string rn = Combine(ORegPath.Substring(ORegPath.IndexOf('\\') + 1), "Profiles");
                    RegistryKey pkey = Registry.CurrentUser.OpenSubKey(rn,true);
                    string[] profs = pkey.GetSubKeyNames();
                    foreach (string p in profs)
                    {
                        // With an empty OProfile every profile receives the entry.
                        if ( OProfile == p || OProfile == "")
                        {
                            RegistryKey cfg2 = pkey.CreateSubKey(p + @"\" + key);
                            updateRegistryKey(cfg2, item);
                            cfg2.Close();
                        }
                    }
                    pkey.Close();
                }
            }
        }

        /// <summary>
        /// Moves toolbar layout values between two storage places when the migration crosses from
        /// 2018 or earlier to 2019 or later, or back. Upgrading copies the values of the Toolbars
        /// subkey named after the profile's saved workspace up into Toolbars. Downgrading moves the
        /// values of Toolbars into that workspace subkey and deletes them from Toolbars. Profiles
        /// without a saved workspace are skipped, and any error is logged and ends the step.
        /// </summary>
        private void upgradeToolbarSettings()
        {
            try
            {
                List<string> profiles = new List<string>();
                if (OProfile == "")
                {
                    string rootPath = Combine(ORegPath.Substring(ORegPath.IndexOf(@"\") + 1), "Profiles");
                    RegistryKey key = Registry.CurrentUser.OpenSubKey(rootPath);
                    profiles.AddRange(key.GetSubKeyNames());
                    key.Close();
                }
                else
                {
                    profiles.Add(OProfile);
                }
                int src_ver = getVersion(IRegPath);
                int trg_ver = getVersion(ORegPath);

                // 移行先の場合
                if (src_ver <= 2018 && trg_ver >= 2019)
                {
                    // Each profile's saved workspace name selects which Toolbars subkey is
                    // involved.
                    foreach (string profile in profiles)
                    {
                        string subp = Combine(ORegPath.Substring(ORegPath.IndexOf(@"\") + 1), "Profiles", profile);

                        RegistryKey tepkey = Registry.CurrentUser.OpenSubKey(subp);
                        string currentWS = (string)tepkey.GetValue("WorkspaceNameAtProfileSave", "");
                        if (currentWS != "")
                        {
                            RegistryKey trg_toolbar = tepkey.OpenSubKey("Toolbars", true);
                            List<string> existing_ws = new List<string>(trg_toolbar.GetSubKeyNames());
                            // If no subkey has the workspace's name, nothing is copied for that
                            // profile.
                            if (existing_ws.Contains(currentWS))
                            {
                                RegistryKey existing_wsrev = trg_toolbar.OpenSubKey(currentWS);
                                foreach (string item in existing_wsrev.GetValueNames())
                                {
                                    string gval = (string)existing_wsrev.GetValue(item);
                                    trg_toolbar.SetValue(item, gval);
                                }
                                existing_wsrev.Close();
                            }
                            trg_toolbar.Close();
                        }
                        tepkey.Close();
                    }
                    txLog += string.Format("Update toolbar settings  from {0} to {1}\r\n", src_ver, trg_ver);
                }
                //移行先の場合
                else if (src_ver >= 2019 && trg_ver <= 2018)
                {
                    foreach (string profile in profiles)
                    {
                        string subp = Combine(ORegPath.Substring(ORegPath.IndexOf(@"\") + 1), "Profiles", profile);
                        RegistryKey tepkey = Registry.CurrentUser.OpenSubKey(subp);
                        string currentWS = (string)tepkey.GetValue("WorkspaceNameAtProfileSave", "");
                        if (currentWS != "")
                        {
                            RegistryKey toolm = tepkey.OpenSubKey("Toolbars", true);
                            List<string> existing_wsm = new List<string>(toolm.GetSubKeyNames());
                            RegistryKey toolrev = toolm.OpenSubKey(currentWS, true);
                            // Every value directly under Toolbars is moved into the workspace
                            // subkey, then deleted from Toolbars.
                            foreach (string name in toolm.GetValueNames())
                            {
                                string gval = (string)toolm.GetValue(name);
                                toolrev.SetValue(name, gval);
                                toolm.DeleteValue(name);
                            }
                            toolrev.Close();
                            toolm.Close();
                        }
                        tepkey.Close();
                    }
                    txLog += string.Format("Update toolbar settings  from {0} to {1}\r\n", src_ver, trg_ver);
                }
                else
                {
                    txLog += string.Format("Skip toolbar update  from {0} to {1}\r\n", src_ver, trg_ver);
                }
            }
            catch (Exception ex)
            {
                txLog += ex.Message + "\r\n";
            }
        }

        // SetLastModified, SetLastWrite and ChangeCreationTime
        private void updateFileStamp(string path)
        {
            // All three times are set from one captured instant so they agree exactly.
            System.DateTime org = DateTime.UtcNow;
            File.SetCreationTime(path, org);
            File.SetLastWriteTime(path, org);
            File.SetLastAccessTime(path, org);
            txLog += string.Format("UpdateTime  {0} {1:O}\r\n", Path.GetFileName(path), org);
        }

        /// <summary>
        /// Restores the archive onto the product it came from. It captures the current workspace,
        /// builds path rewrites with the archived product as target, and deletes the whole product
        /// registry subtree before loading currentUser.xml back. It then rewrites paths in the
        /// loaded registry, replaces the data folder with UserData and reruns the variable,
        /// toolbar, loader and workspace fix-ups for all profiles. Returns 4 if a copy threw, else
        /// 0.
        /// </summary>
        public int restoreSettings()
        {
            int result = 0;
            txLog = txLog + string.Format("Start restore settings {0:G}\r\n", System.DateTime.Now);

            //マイワークスペースの記録　branch
            getCurrentWorkspace(IRegPath, "");
            //対象への書き込みパスを修正
            createModList(IProduct, IExePath, IRegPath);

            // registry settings..
            string reroot = IRegPath.Substring(IRegPath.IndexOf(@"\") + 1);
            // Source and target are the same product here, so only the Program Files and user
            // profile rules in modList can apply.
            if (Registry.CurrentUser.OpenSubKey(reroot) != null)
            {
                // The subtree is deleted first, so keys missing from the archive do not survive
                // the restore.
                Registry.CurrentUser.DeleteSubKeyTree(reroot);
            }

            string fn = Path.Combine(ITempPath, "currentUser.xml");
            xmlReader doc = new xmlReader();
            xmlRegistry xreg = new xmlRegistry();

            // The loaded XML recreates the registry exactly as it was exported, with the exporting
            // user's paths.
            xreg.loadAsXml(doc, fn);
            ORegPath = IRegPath;

            // The freshly loaded values are rewritten in place for the current paths and user.
            updateRegistryPath(Registry.CurrentUser.OpenSubKey(ORegPath.Substring(ORegPath.IndexOf("\\")+1), true));

            // UserDataディレクトリの再構成
            string path = getUserDataRoot(IRegPath);
            string datapath = Path.Combine(ITempPath, "UserData");
            DirectoryInfo dirInfo = new DirectoryInfo(path);
            // The whole data folder is deleted before copying, so files that are not in the
            // archive do not remain.
            DeleteReadOnlyDirectory(dirInfo);

            string[] sfiles = Directory.GetFiles(datapath, "*", System.IO.SearchOption.AllDirectories);
            int len = datapath.Length + 1;
            // Each failed copy is logged with its target path, and the loop continues with the
            // next file.
            foreach (string file in sfiles)
            {
                string subpath = file.Substring(len);
                string tofile = Path.Combine(path, subpath);
                try
                {
                    if (File.Exists(tofile))
                    {
                        File.Delete(tofile);
                    }
                    FileSystem.CopyFile(file, tofile);

                    if (tofile.ToLower().Contains("gcad.cuix"))
                    {
                        updateFileStamp(tofile);
                    }
                }
                catch (Exception ex)
                {
                    txLog += string.Format("*ERROR* File {0} Message {1}\r\n", tofile, ex.Message);
                    result = 4;
                }
            }
            ORegPath = IRegPath;
            // An empty OProfile makes updateVariables and upgradeToolbarSettings apply to every
            // profile.
            OProfile = "";
            updateVariables();
            upgradeToolbarSettings();
            updateDemandLoadInfo2(IRegPath, IExePath);
            // The workspace is reapplied to whichever profile the loaded registry marks as
            // current.
            setCurrentWorkspace(IRegPath, getCurrentProfile(IRegPath));

            txLog += string.Format("Finish restore settings {0:G}\r\n", System.DateTime.Now);
            return result;
        }
        #endregion

        /// <summary>
        /// Upper-cased application subkey name mapped to its LOADER value, captured from the target
        /// before the import.
        /// </summary>
        private Dictionary<string, string> appDic { get; set; }
        /// <summary>
        /// Records the LOADER value of every subkey under the product's Applications key. A missing
        /// key leaves the dictionary empty.
        /// </summary>
        public void getDemandLoadInfo(string regpath)
        {
            appDic = new Dictionary<string, string>();
            string root = Combine(regpath.Substring(regpath.IndexOf("\\") + 1), "Applications");
            RegistryKey appkey = Registry.CurrentUser.OpenSubKey(root);
            if (appkey != null)
            {
                foreach (string akey in appkey.GetSubKeyNames())
                {
                    RegistryKey rk = appkey.OpenSubKey(akey);
                    string val = rk.GetValue("LOADER") as string;
                    appDic[akey.ToUpper()] = val;
                    rk.Close();
                }
                appkey.Close();
            }
        }

        /// <summary>
        /// After the import, puts back the captured LOADER of each application whose loader
        /// changed, if the captured file still exists after environment variables are expanded.
        /// Applications that were not captured keep their imported values. The Applications key is
        /// opened read-only and each subkey writable.
        /// </summary>
        public void updateDemandLoadInfo(string regpath)
        {
            string root = Combine(regpath.Substring(regpath.IndexOf("\\") + 1), "Applications");
            RegistryKey appkey = Registry.CurrentUser.OpenSubKey(root);
            if (appkey != null)
            {
                foreach (string akey in appkey.GetSubKeyNames())
                {
                    RegistryKey rk = appkey.OpenSubKey(akey, true);
                    string val = rk.GetValue("LOADER") as string;
                    string find = akey.ToUpper();
                    if (appDic.ContainsKey(find))
                    {
                        string left = appDic[find];
                        if (string.Compare(val, left, true) != 0)
                        {
                            // A captured loader whose file is gone is not restored, so the
                            // imported path stays.
                            if (File.Exists(Environment.ExpandEnvironmentVariables(left)))
                            {
                                rk.SetValue("LOADER", left);
                                txLog += string.Format("Demand loader changed {0}\r\n", left);
                            }
                        }
                    }
                    rk.Close();
                }
                appkey.Close();
            }
        }

        /// <summary>
        /// Creates or removes two demand-load application entries, depending on files found near
        /// the executable. The first entry's assembly is searched in three places under the
        /// executable's folder; if found, the entry's LOADER points at it, otherwise the entry is
        /// deleted. The second entry is handled the same way for an assembly under the Support
        /// folder next to the install folder.
        /// </summary>
        private void updateDemandLoadInfo2(string regpath, string exepath)
        {
            // 2019 preview
            int mver = 0;
            string lnk = "";
            // exepath without its file name is the install folder, which Combine joins with the
            // relative parts.
            lnk = Combine(exepath.Substring(0, exepath.LastIndexOf('\\')), "Plus", "dotNet", "ScriptGenerator", "ScriptGeneratorWPF.dll");
            if (File.Exists(lnk))
            {
                mver = 19;
            }
            else
            {
                lnk = Combine(exepath.Substring(0, exepath.LastIndexOf('\\')), "Plus", "dotNet", "ScriptGeneratorWPF.dll");
                if (File.Exists(lnk))
                {
                    mver = 19;
                }
                else
                {

                    // Finding the assembly only under UserDataCache sets mver to 18, which
                    // triggers the copy into the data folder below.
                    lnk = Combine(exepath.Substring(0, exepath.LastIndexOf('\\')), "UserDataCache", "Support", "ScriptGeneratorWPF.dll");
                    if (File.Exists(lnk))
                    {
                        mver = 18;
                    }
                }
            }
            
            string root = Combine(regpath.Substring(regpath.IndexOf("\\") + 1), "Applications");
            RegistryKey appkey = Registry.CurrentUser.CreateSubKey(root);
            if (appkey != null)
            {
                // DeleteSubKeyTree with throwOnMissing false tolerates an absent entry.
                if (mver == 0)
                {
                    appkey.DeleteSubKeyTree("ScriptGenerator", false);
                }
                else
                {
                    RegistryKey rk = appkey.CreateSubKey("ScriptGenerator");
                    rk.SetValue("MANAGED", 1, RegistryValueKind.DWord);
                    rk.SetValue("LOADER", lnk, RegistryValueKind.String);
                    rk.SetValue("LOADCTRLS", 2, RegistryValueKind.DWord);
                    rk.SetValue("DESCRIPTION", "DemandLoadScriptGenerator", RegistryValueKind.String);
                    rk.Close();
                }
                appkey.Close();
            }
            //SG if mver = 18 then copy AvalonEdit dll from Support to userdata/support

            string root2 = getUserDataRoot(regpath);
            string path = Combine(root2, "Support", "ScriptGeneratorWPF.dll");
            // With mver 18 the assembly and its companion editor assembly are copied into the data
            // folder's Support folder, overwriting earlier copies. In every other case any such
            // copies are deleted.
            if (mver == 18)
            {
                FileSystem.CopyFile(lnk, path, true);
                lnk = Combine(exepath.Substring(0, exepath.LastIndexOf('\\')), "UserDataCache", "Support", "ICSharpCode.AvalonEdit.dll");
                path = Combine(root2, "Support", "ICSharpCode.AvalonEdit.dll");
                FileSystem.CopyFile(lnk, path, true);
            }
            else
            {
                // Stale copies are removed so the data folder does not keep an assembly the
                // install no longer supplies there.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                path = Combine(root2, "Support", "ICSharpCode.AvalonEdit.dll");
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            // 2018以前は userdata/support/GMSteel/StandardContent.dll
            // 2019以降は 各サポート/GMSteel/StandardContent.dll
            // 上書きの場合はアプリケーションに明示的にパスの書き記載
            lnk = exepath.Substring(0, exepath.LastIndexOf('\\'));
            // This looks one level above the executable's folder: for X:\A\B\prog.exe it checks
            // X:\A\Support\GMSteel\StandardContents.dll.
            lnk = Combine(lnk.Substring(0, lnk.LastIndexOf('\\')), "Support", "GMSteel", "StandardContents.dll");
            if( File.Exists(lnk))
            {
                mver = 18;
            }
            else
            {
                mver = 0;
            }
            // mver is reused here only as a found flag for the second entry.
            appkey = Registry.CurrentUser.CreateSubKey(root);
            if (appkey != null)
            {
                if (mver == 0)
                {
                    appkey.DeleteSubKeyTree("GMsteel", false);
                }
                else
                {
                    RegistryKey rk = appkey.CreateSubKey("GMsteel");
                    rk.SetValue("MANAGED", 1, RegistryValueKind.DWord);
                    rk.SetValue("LOADER", lnk, RegistryValueKind.String);
                    rk.SetValue("LOADCTRLS", 2, RegistryValueKind.DWord);
                    rk.SetValue("DESCRIPTION", "DemandLoadGMSteel", RegistryValueKind.String);
                    rk.Close();
                }
                appkey.Close();
            }
        }
        /// <summary>
        /// Saves txLog to a file in the temp folder whose name carries the date and time to the
        /// second. It is written with Encoding.Default, and the path is returned.
        /// </summary>
        public string writeLogFile()
        {
            // hh is the hour on a 12-hour clock.
            string fn = Path.Combine(Path.GetTempPath(), "IJMigration." + DateTime.Now.ToString("yyyyMMddhhmmss") + ".log");
            StreamWriter sw = new StreamWriter(fn, false, System.Text.Encoding.Default);
            sw.Write(txLog);
            sw.Close();
            return fn;
        }
    } //class
} //namespace
