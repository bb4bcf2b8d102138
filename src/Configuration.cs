using System;
using System.IO;
using System.Xml;

namespace WelneZo
{
    /// <summary>
    /// The login settings (server URL, database and user name), kept in the user's application data
    /// folder. They are read on first use, so an unreadable file throws from the getters, not from the
    /// constructor.
    /// </summary>
    class Configuration
    {
        private string innovatorURL = "";
        private string innovatorDatabaseName = "";
        private string innovatorUserName = "";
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
        }

        private static string Read(XmlDocument doc, string name)
        {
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
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            doc.Save(FilePath);
        }
    }
}
