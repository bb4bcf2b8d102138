/*
 * Keeps the login and vault settings in an XML file, Configuration.xml under a WelneZo folder in
 * the user's application data folder, one child element of the root per setting. Every getter and
 * setter goes through EnsureLoaded, so the file is read once, on first access. Load marks the
 * object loaded before reading, so a file that fails to parse is not read again and the values
 * stay empty. Save reads the values through the getters, so a Save with no earlier access still
 * keeps the file's values.
 */
using System;
using System.IO;
using System.Xml;

namespace WelneZo
{
    /// <summary>
    /// The login settings (server URL, database and user name) and the vault's user name and
    /// password, kept in the user's application data folder. They are read on first use, so an
    /// unreadable file throws from the getters, not from the constructor.
    /// </summary>
    class Configuration
    {
        private string innovatorURL = "";
        private string innovatorDatabaseName = "";
        private string innovatorUserName = "";
        private string vaultUserName = "";
        private string vaultPassword = "";
        private bool loaded = false;

        private static string FilePath
        {
            get
            {
                string folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(Path.Combine(folder, "WelneZo"), "Configuration.xml");
            }
        }

        public string InnovatorURL
        {
            get { EnsureLoaded(); return innovatorURL; }
            // Loading first matters here: otherwise a later first read would overwrite the value
            // just set with the file's value.
            set { EnsureLoaded(); innovatorURL = value; }
        }

        public string InnovatorDatabaseName
        {
            get { EnsureLoaded(); return innovatorDatabaseName; }
            set { EnsureLoaded(); innovatorDatabaseName = value; }
        }

        public string InnovatorUserName
        {
            get { EnsureLoaded(); return innovatorUserName; }
            set { EnsureLoaded(); innovatorUserName = value; }
        }

        public string VaultUserName
        {
            get { EnsureLoaded(); return vaultUserName; }
        }

        public string VaultPassword
        {
            get { EnsureLoaded(); return vaultPassword; }
        }

        private void EnsureLoaded()
        {
            if (!loaded)
            {
                Load();
            }
        }

        /// <summary>
        /// A missing file leaves empty values.
        /// </summary>
        public void Load()
        {
            loaded = true;
            if (!File.Exists(FilePath))
            {
                return;
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(FilePath);
            innovatorURL = Read(doc, "InnovatorURL");
            innovatorDatabaseName = Read(doc, "InnovatorDatabaseName");
            innovatorUserName = Read(doc, "InnovatorUserName");
            vaultUserName = Read(doc, "VaultUserName");
            vaultPassword = Read(doc, "VaultPassword");
        }

        private static string Read(XmlDocument doc, string name)
        {
            // The element is looked up among the root's children by name; a missing element reads
            // as an empty string.
            XmlNode node = doc.DocumentElement.SelectSingleNode(name);
            return (node == null) ? "" : node.InnerText;
        }

        public void Save()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("Configuration");
            doc.AppendChild(root);
            root.AppendChild(doc.CreateElement("InnovatorURL")).InnerText = InnovatorURL;
            root.AppendChild(doc.CreateElement("InnovatorDatabaseName")).InnerText = InnovatorDatabaseName;
            root.AppendChild(doc.CreateElement("InnovatorUserName")).InnerText = InnovatorUserName;
            root.AppendChild(doc.CreateElement("VaultUserName")).InnerText = VaultUserName;
            root.AppendChild(doc.CreateElement("VaultPassword")).InnerText = VaultPassword;
            // The WelneZo folder may not exist before the first save; creating a folder that
            // already exists does nothing.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            doc.Save(FilePath);
        }
    }
}
