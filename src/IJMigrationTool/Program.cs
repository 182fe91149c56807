/*
 * Runs a settings migration tool either as a Windows Forms window or as a console command. With no
 * arguments it opens Form1. With arguments it attaches to the parent console and dispatches on the
 * first argument to Export, Import, List, Backup or Restore, each built on one shared migrationImp
 * instance. Most commands look up the named application in the list from searchSettings to find
 * the value passed on to the export or import call. The process exit code reports the outcome.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;

namespace IJMigrationTool
{
    /// <summary>
    /// Pairs a display name with a value. Main matches ItemDisp case-insensitively against the
    /// application argument and forwards the matching ItemValue as the application's file argument.
    /// </summary>
    public class ItemSet
    {
        public string ItemDisp { get; set; }
        public string ItemValue { get; set; }

        public ItemSet(string text, string value)
        {
            ItemDisp = text;
            ItemValue = value;
        }
    }

    static class Program
    {
        /// <summary>
        /// Main attaches to the parent's console in command mode, so that the output of this
        /// window program reaches it, and frees it before it returns.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern bool AttachConsole(int processId);

        [DllImport("Kernel32.dll")]
        public static extern bool FreeConsole();

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Exit code: 0 for success, 1 when a command has too few arguments, 2 when an
            // application, file or profile check fails. Otherwise it is the value returned by the
            // migrationImp call.
            int result = 0;
            // Any argument at all, even an unknown one, selects console mode instead of the
            // window.
            if (args.Length == 0)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Form1());
            }
            else
            {
                // The -1 argument asks Windows to attach to the parent process's console. The
                // returned bool is not checked.
                AttachConsole(-1);
                migrationImp miginp = new migrationImp();
                // Settings are loaded once before dispatch, so every command branch works on the
                // same miginp state, including settings.modeBackup.
                miginp.loadIJMigSettings();


                // Commands are compared ignoring case, so "export" and "EXPORT" both select this
                // branch.
                if (String.Compare(args[0], "Export", true) == 0)
                {
                    // Needs the command, the application name and a path. Arguments past the third
                    // are ignored.
                    if (args.Length >= 3)
                    {
                        var Appl = args[1];
                        string AppFile = "";
                        var fpath = args[2];

                        List<ItemSet> items = miginp.searchSettings();
                        // Linear scan where the first case-insensitive match wins. If nothing
                        // matches, AppFile stays "" and the NoApplication message is printed with
                        // exit code 2.
                        for (int i = 0; i < items.Count; i++)
                        {
                            ItemSet item = items[i];
                            if (String.Compare(item.ItemDisp, Appl, true) == 0)
                            {
                                AppFile = item.ItemValue;
                                break;
                            }
                        }

                        if (AppFile != "")
                        {
                            result = miginp.exportSettings(Appl, AppFile, fpath);
                        }
                        else
                        {
                            Console.WriteLine(string.Format(Properties.Resources.NoApplication, Appl));
                            result = 2;
                        }
                    }
                    else
                    {
                        Console.WriteLine(Properties.Resources.ExportUsage);
                        result = 1;
                    }
                }
                else if (String.Compare(args[0], "Import", true) == 0)
                {
                    // Needs the application name, a file path, spath and regKey after the command
                    // word.
                    if(args.Length >= 5)
                    {
                        var Appl = args[1];
                        string AppFile = "";
                        var fpath = args[2];
                        var spath = args[3];
                        var regKey = args[4];

                        // The file is checked before searchSettings runs, so a missing file gives
                        // exit code 2 without searching.
                        if (File.Exists(fpath))
                        {
                            List<ItemSet> items = miginp.searchSettings();
                            if (items.Count > 0)
                            {
                                string checkIjVer = "";
                                // The application is looked up in the list returned here, not in
                                // the items passed in. A name found by searchSettings but absent
                                // from this result still ends in NoApplication.
                                List<ItemSet> items2 = miginp.importSettings(fpath, items, ref checkIjVer);

                                for (int i = 0; i < items2.Count; i++)
                                {
                                    ItemSet item = items2[i];
                                    if (String.Compare(item.ItemDisp, Appl, true) == 0)
                                    {
                                        AppFile = item.ItemValue;
                                        break;
                                    }
                                }

                                if (AppFile != "")
                                {
                                    // Both values must be non-empty. An argument given as "" on
                                    // the command line has Length 0 and lands in WrongProfileName.
                                    if (spath.Length > 0 && regKey.Length > 0)
                                    {
                                        result = miginp.importSettings(Appl, AppFile, spath, regKey);
                                    }
                                    else
                                    {
                                        Console.WriteLine(string.Format(Properties.Resources.WrongProfileName, spath, regKey));
                                        result = 2;
                                    }
                                }
                                else
                                {
                                    Console.WriteLine(string.Format(Properties.Resources.NoApplication, Appl));
                                    result = 2;
                                }
                            }
                            else
                            {
                                Console.WriteLine(string.Format(Properties.Resources.NoProgram));
                                result = 2;
                            }
                        }
                        else
                        {
                            Console.WriteLine(string.Format(Properties.Resources.NoFile, fpath));
                            result = 2;
                        }
                    }
                    else
                    {
                        Console.WriteLine(Properties.Resources.ImportUsage);
                        result = 1;
                    }
                    // The log is written for every Import outcome, including the usage error.
                    miginp.writeLogFile();
                }
                else if (String.Compare(args[0], "List", true) == 0)
                {
                    // Prints one display name per line. result stays 0 even when the list is
                    // empty.
                    List<ItemSet> items = miginp.searchSettings();
                    for (int i = 0; i < items.Count; i++)
                    {
                        ItemSet item = items[i];
                        Console.WriteLine(item.ItemDisp);
                    }
                }
                else if (String.Compare(args[0], "Backup", true) == 0)
                {
                    if (args.Length >= 3)
                    {
                        var Appl = args[1];
                        string AppFile = "";
                        var fpath = args[2];

                        List<ItemSet> items = miginp.searchSettings();
                        for (int i = 0; i < items.Count; i++)
                        {
                            ItemSet item = items[i];
                            if (String.Compare(item.ItemDisp, Appl, true) == 0)
                            {
                                AppFile = item.ItemValue;
                                break;
                            }
                        }

                        if (AppFile != "")
                        {
                            // Backup reuses the export path and differs only by this flag being
                            // set before exportSettings runs.
                            miginp.settings.modeBackup = true;
                            result = miginp.exportSettings(Appl, AppFile, fpath);
                        }
                        else
                        {
                            Console.WriteLine(string.Format(Properties.Resources.NoApplication, Appl));
                            result = 2;
                        }
                    }
                    else
                    {
                        Console.WriteLine(Properties.Resources.BackupUsage);
                        result = 1;
                    }
                }
                else if (String.Compare(args[0], "Restore", true) == 0)
                {
                    // Restore takes only the file path and no application name.
                    if (args.Length >= 2)
                    {
                        var fpath = args[1];
                        if (File.Exists(fpath))
                        {
                            List<ItemSet> items = miginp.searchSettings();
                            if (items.Count > 0)
                            {
                                string checkIjVer = "";
                                // Its returned list is not used. The call runs before
                                // restoreSettings, which takes no arguments and so depends on the
                                // state miginp holds after this call.
                                miginp.importSettings(fpath, items, ref checkIjVer);
                                miginp.settings.modeBackup = true;

                                result = miginp.restoreSettings();

                                // The flag is cleared again after restoring, so writeLogFile below
                                // runs with modeBackup off.
                                miginp.settings.modeBackup = false;
                            }
                            else
                            {
                                Console.WriteLine(string.Format(Properties.Resources.NoProgram));
                                result = 2;
                            }
                        }
                        else
                        {
                            Console.WriteLine(string.Format(Properties.Resources.NoFile, fpath));
                            result = 2;
                        }
                    }
                    else
                    {
                        Console.WriteLine(Properties.Resources.RestoreUsage);
                        result = 1;
                    }
                    miginp.writeLogFile();
                }
                else
                {
                    // Any other command, including "Help", prints the combined usage text and
                    // leaves the exit code at 0.
                    Console.Write(string.Format("IJMigrationTool.exe\n\t{0}\n\t{1}\n\t{2}\n\t{3}\n\tList\n\tHelp\n",
                        Properties.Resources.ExportUsage,
                        Properties.Resources.ImportUsage,
                        Properties.Resources.BackupUsage,
                        Properties.Resources.RestoreUsage
                    ));
                }
                // Detaches from the console in every command branch before Main returns.
                FreeConsole();
            }
            // The window path always returns 0, because result is only changed in the command
            // branches.
            return result;
        }
    }
}
