using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IJMigrationTool.Tests
{
    /// <summary>
    /// Two installations made by the IJCAD stand-in, in the run's own HOME; the LocalMachine keys
    /// they add are shared between runs and removed afterwards.
    /// </summary>
    public class Installations : IDisposable
    {
        // as List prints them: Mono's registry keeps key names in lower case
        public const string V2019 = "ijcad 2019 pro jpn (64bit)";
        public const string V2020 = "ijcad 2020 pro jpn (64bit)";
        public const string V2017 = "ijcad 2017 pro jpn (64bit)";
        public const string Std2020 = "ijcad 2020 std jpn (64bit)";

        static readonly string[] products = { "IJCAD 2019 PRO JPN", "IJCAD 2020 PRO JPN", "IJCAD 2017 PRO JPN", "IJCAD 2020 STD JPN" };

        public static string UserData(string release)
        {
            // as the program forms it, backslashes and all
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"GaltaTro\IJCAD Professional\" + release + @"\ja-JP");
        }

        public Installations()
        {
            Install(products[0], @"IJCAD Professional\R19\ja-JP", "<<Unnamed Profile>>", "Second");
            Install(products[1], @"IJCAD Professional\R20\ja-JP", "<<Unnamed Profile>>");
            Install(products[2], @"IJCAD Professional\R17.0\ja-JP", "<<Unnamed Profile>>");
            Install(products[3], @"IJCAD Standard\R20\ja-JP", "<<Unnamed Profile>>");
        }

        /// <summary>
        /// Sets a value under CurrentUser\Software\GaltaTro and writes it out at once, for the
        /// program's next run to read.
        /// </summary>
        public static void SetValue(string key, string name, object value, RegistryValueKind kind)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\GaltaTro\" + key))
            {
                k.SetValue(name, value, kind);
                k.Flush();
            }
        }

        /// <summary>
        /// Exports an application with the program and returns the archive's registry document.
        /// </summary>
        public static XmlDocument Export(string application, string archive)
        {
            Assert.Equal(0, Tool.Run(out string output, "Export", application, archive));
            return ReadXml(archive, "currentUser.xml");
        }

        public static void Install(params string[] args)
        {
            Assert.Equal(0, Tool.Exec("IJCAD.exe", out string output, args));
        }

        public void Dispose()
        {
            foreach (string product in products)
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\GaltaTro\" + product, false);
            }
        }

        /// <summary>
        /// An entry of an archive as a document, or null where the archive has no such entry.
        /// </summary>
        public static XmlDocument ReadXml(string archive, string entry)
        {
            using (ZipArchive zip = ZipFile.OpenRead(archive))
            {
                ZipArchiveEntry e = zip.GetEntry(entry);
                if (e == null)
                {
                    return null;
                }
                XmlDocument doc = new XmlDocument();
                using (Stream s = e.Open())
                {
                    doc.Load(s);
                }
                return doc;
            }
        }

        public static string[] Entries(string archive)
        {
            using (ZipArchive zip = ZipFile.OpenRead(archive))
            {
                return zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToArray();
            }
        }

        /// <summary>
        /// The v element of a saved key, found by its path of k names below the document element,
        /// without regard to case.
        /// </summary>
        public static XmlElement Value(XmlDocument doc, string keyPath, string name)
        {
            XmlElement k = doc.DocumentElement;
            foreach (string part in keyPath.Split('\\'))
            {
                k = k?.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.Name == "k" && string.Equals(e.GetAttribute("name"), part, StringComparison.OrdinalIgnoreCase));
            }
            return k?.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.Name == "v" && e.GetAttribute("name") == name);
        }
    }

    [CollectionDefinition("installations")]
    public class InstallationsCollection : ICollectionFixture<Installations>
    {
    }
}
