/*
 * Stand-in for the outside RegistryXML library, which no package registry serves. It holds only
 * what migrationImp calls: saving a registry key with its whole tree as XML and loading such a
 * file back into the registry, through Microsoft.Win32.Registry.
 *
 * Format: one <k name="..."> per part of the saved key's path, from the hive down, then that
 * key's values (<v name value type/>, the default value named "(Default)", REG_SZ without a type)
 * followed by its subkeys, each again as <k>.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Microsoft.Win32;

namespace RegistryXML
{
    /// <summary>
    /// Writes the text of an XML file and keeps the indentation level of the elements written.
    /// </summary>
    public class xmlWriter
    {
        private StreamWriter writer;
        private int level;

        public void open(string fileName)
        {
            writer = new StreamWriter(fileName, false, new UTF8Encoding(false));
            writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n");
            level = 0;
        }

        public void close()
        {
            writer.Close();
        }

        /// <summary>
        /// Writes text, indented to the current level unless inline, and moves the level by
        /// levelBefore before and levelAfter after it.
        /// </summary>
        internal void write(string text, int levelBefore, int levelAfter, bool inline, bool newLine)
        {
            level += levelBefore;
            if (!inline)
            {
                writer.Write(new string('\t', Math.Max(level, 0)));
            }
            writer.Write(text);
            if (newLine)
            {
                writer.Write("\r\n");
            }
            level += levelAfter;
        }
    }

    /// <summary>
    /// One element: its name and attributes. An empty element is written as &lt;name .../&gt;.
    /// </summary>
    public class xmlElement
    {
        private readonly string name;
        private readonly StringBuilder attributes = new StringBuilder();

        public bool empty { get; set; }

        public xmlElement(string name)
        {
            this.name = name;
        }

        public xmlElement attribute(string attributeName, string value)
        {
            attributes.AppendFormat(" {0}=\"{1}\"", attributeName, escape(value));
            return this;
        }

        /// <summary>
        /// Writes the opening tag, then moves the writer's indentation level by levelChange.
        /// </summary>
        public void write(xmlWriter writer, int levelChange, bool inline, bool newLine)
        {
            writer.write("<" + name + attributes + (empty ? "/>" : ">"), 0, levelChange, inline, newLine);
        }

        /// <summary>
        /// Moves the writer's indentation level by levelChange, then writes the closing tag.
        /// </summary>
        public void writeClosingTag(xmlWriter writer, int levelChange, bool inline, bool newLine)
        {
            writer.write("</" + name + ">", levelChange, 0, inline, newLine);
        }

        private static string escape(string value)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '&': sb.Append("&amp;"); break;
                    case '<': sb.Append("&lt;"); break;
                    case '>': sb.Append("&gt;"); break;
                    case '"': sb.Append("&quot;"); break;
                    case '\t':
                    case '\n':
                    case '\r': sb.AppendFormat("&#x{0:X};", (int)c); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Reads a file that xmlRegistry.saveAsXml wrote.
    /// </summary>
    public class xmlReader
    {
        public XmlDocument load(string fileName)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(fileName);
            return doc;
        }
    }

    public class xmlRegistry
    {
        /// <summary>
        /// Whether a key given by its full path, such as HKEY_CURRENT_USER\Software\..., exists.
        /// </summary>
        public static bool keyExists(string keyPath)
        {
            using (RegistryKey key = openKey(keyPath, false))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Writes the key at keyPath as one &lt;k&gt; per part of its path, then its values and,
        /// unless valuesOnly, its subkeys. A valueName that is not empty writes only that value.
        /// </summary>
        public void saveAsXml(xmlWriter writer, bool valuesOnly, string keyPath, string valueName)
        {
            string[] parts = keyPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            List<xmlElement> path = new List<xmlElement>();
            foreach (string part in parts)
            {
                xmlElement k = new xmlElement("k").attribute("name", part);
                k.write(writer, 1, false, true);
                path.Add(k);
            }
            using (RegistryKey key = openKey(keyPath, false))
            {
                saveKey(writer, key, valuesOnly, valueName);
            }
            for (int i = path.Count - 1; i >= 0; i--)
            {
                path[i].writeClosingTag(writer, -1, false, true);
            }
        }

        private void saveKey(xmlWriter writer, RegistryKey key, bool valuesOnly, string valueName)
        {
            foreach (string name in key.GetValueNames())
            {
                if (valueName != "" && string.Compare(name, valueName, true) != 0)
                {
                    continue;
                }
                xmlElement v = new xmlElement("v") { empty = true };
                v.attribute("name", name == "" ? "(Default)" : name);
                object value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                switch (key.GetValueKind(name))
                {
                    case RegistryValueKind.ExpandString:
                        v.attribute("value", (string)value).attribute("type", "REG_EXPAND_SZ");
                        break;
                    case RegistryValueKind.DWord:
                        int n = Convert.ToInt32(value);
                        v.attribute("value", string.Format("0x{0:x8} ({1})", n, (uint)n)).attribute("type", "REG_DWORD");
                        break;
                    case RegistryValueKind.QWord:
                        long q = Convert.ToInt64(value);
                        v.attribute("value", string.Format("0x{0:x16} ({1})", q, (ulong)q)).attribute("type", "REG_QWORD");
                        break;
                    case RegistryValueKind.Binary:
                        v.attribute("value", BitConverter.ToString((byte[])value).Replace('-', ' ').ToLower()).attribute("type", "REG_BINARY");
                        break;
                    case RegistryValueKind.MultiString:
                        v.attribute("value", string.Join("\n", (string[])value)).attribute("type", "REG_MULTI_SZ");
                        break;
                    default:
                        v.attribute("value", Convert.ToString(value));
                        break;
                }
                v.write(writer, 0, false, true);
            }
            if (valuesOnly)
            {
                return;
            }
            foreach (string name in key.GetSubKeyNames())
            {
                xmlElement k = new xmlElement("k").attribute("name", name);
                k.write(writer, 1, false, true);
                using (RegistryKey sub = key.OpenSubKey(name))
                {
                    saveKey(writer, sub, false, valueName);
                }
                k.writeClosingTag(writer, -1, false, true);
            }
        }

        /// <summary>
        /// Writes every key and value of the file back to the registry under its full path.
        /// </summary>
        public void loadAsXml(xmlReader reader, string fileName)
        {
            XmlDocument doc = reader.load(fileName);
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                XmlElement hive = node as XmlElement;
                if (hive != null && hive.Name == "k")
                {
                    using (RegistryKey key = openKey(hive.GetAttribute("name"), true))
                    {
                        loadKey(hive, key);
                    }
                }
            }
        }

        private void loadKey(XmlElement element, RegistryKey key)
        {
            foreach (XmlNode node in element.ChildNodes)
            {
                XmlElement item = node as XmlElement;
                if (item == null)
                {
                    continue;
                }
                string name = item.GetAttribute("name");
                if (item.Name == "k")
                {
                    using (RegistryKey sub = key.CreateSubKey(name))
                    {
                        loadKey(item, sub);
                    }
                }
                else if (item.Name == "v")
                {
                    if (name == "(Default)")
                    {
                        name = "";
                    }
                    string value = item.GetAttribute("value");
                    switch (item.GetAttribute("type"))
                    {
                        case "REG_EXPAND_SZ":
                            key.SetValue(name, value, RegistryValueKind.ExpandString);
                            break;
                        case "REG_DWORD":
                            key.SetValue(name, (int)Convert.ToUInt32(value.Substring(0, value.IndexOf(' ')), 16), RegistryValueKind.DWord);
                            break;
                        case "REG_QWORD":
                            key.SetValue(name, (long)Convert.ToUInt64(value.Substring(0, value.IndexOf(' ')), 16), RegistryValueKind.QWord);
                            break;
                        case "REG_BINARY":
                            string[] hex = value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            key.SetValue(name, Array.ConvertAll(hex, h => Convert.ToByte(h, 16)), RegistryValueKind.Binary);
                            break;
                        case "REG_MULTI_SZ":
                            key.SetValue(name, value.Split('\n'), RegistryValueKind.MultiString);
                            break;
                        default:
                            key.SetValue(name, value, RegistryValueKind.String);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Opens a key by its full path; the first part names the hive (HKEY_CURRENT_USER, ...).
        /// With create, missing keys are made.
        /// </summary>
        private static RegistryKey openKey(string keyPath, bool create)
        {
            int i = keyPath.IndexOf('\\');
            string hiveName = i < 0 ? keyPath : keyPath.Substring(0, i);
            RegistryHive hive = (RegistryHive)Enum.Parse(typeof(RegistryHive), hiveName.Replace("HKEY_", "").Replace("_", ""), true);
            RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
            if (i < 0)
            {
                return baseKey;
            }
            string subKey = keyPath.Substring(i + 1);
            return create ? baseKey.CreateSubKey(subKey) : baseKey.OpenSubKey(subKey);
        }
    }
}
