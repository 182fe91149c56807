/*
 * Stand-in for IJCAD, the CAD system whose settings the tool moves. It is not the program itself:
 * it makes a plain installation of one product for the tool to read and write.
 *
 *   mono IJCAD.exe <product> <registry root> <profile>...
 *   mono IJCAD.exe "IJCAD 2019 PRO JPN" "IJCAD Professional\R19\ja-JP" "<<Unnamed Profile>>"
 *
 * HKLM  SOFTWARE\GaltaTro\<product>\Setup            path = C:\Program Files\GaltaTro\<product>\
 * HKCU  Software\GaltaTro\<root>\Profiles            (default) = the first profile, as its key is named
 *       ...\Profiles\<profile>\General               GCAD (REG_EXPAND_SZ) = the user data Support folder,
 *                                                     DefaultFormatForSave (REG_DWORD)
 *       ...\Profiles\<profile>\Config                FrameState (REG_BINARY)
 * ApplicationData\GaltaTro\<root>\Support            gcad.pgp, gcad.lsp
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace IJCAD
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("IJCAD.exe <product> <registry root> <profile>...");
                return 1;
            }
            string product = args[0];
            string root = args[1];

            using (RegistryKey setup = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GaltaTro\" + product + @"\Setup"))
            {
                setup.SetValue("path", @"C:\Program Files\GaltaTro\" + product + @"\");
            }

            // formed as the tool's getUserDataRoot forms it, so that its path rewriting applies
            string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"GaltaTro\" + root);
            string support = userData + @"\Support";
            Directory.CreateDirectory(support);
            File.WriteAllText(support + @"\gcad.pgp", "; command aliases of " + product + "\r\nL, *LINE\r\nC, *CIRCLE\r\n");
            File.WriteAllText(support + @"\gcad.lsp", "(princ \"" + product + "\")\r\n");

            // releases before 2018 save in the older drawing format
            string release = root.Split('\\')[1];
            int format = string.CompareOrdinal(release, "R18") < 0 ? 62 : 66;
            using (RegistryKey profiles = Registry.CurrentUser.CreateSubKey(@"Software\GaltaTro\" + root + @"\Profiles"))
            {
                for (int i = 2; i < args.Length; i++)
                {
                    using (RegistryKey general = profiles.CreateSubKey(args[i] + @"\General"))
                    {
                        general.SetValue("GCAD", support, RegistryValueKind.ExpandString);
                        general.SetValue("DefaultFormatForSave", format, RegistryValueKind.DWord);
                    }
                    using (RegistryKey config = profiles.CreateSubKey(args[i] + @"\Config"))
                    {
                        config.SetValue("FrameState", new byte[] { 1, 0, 0x2c, 0xff }, RegistryValueKind.Binary);
                    }
                }
                // the current profile, named as the registry stores its key (Mono's in lower case)
                profiles.SetValue("", Array.Find(profiles.GetSubKeyNames(), n => string.Equals(n, args[2], StringComparison.OrdinalIgnoreCase)));
            }
            Console.WriteLine("{0} installed: {1}", product, userData);
            return 0;
        }
    }
}
