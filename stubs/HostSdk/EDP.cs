// Stand-in for the CAD host's SDK, namespace EDP: the design project, read from a project file of this
// stand-in's own XML format (see README): parameters, variants, configurations, documents and, inside the
// schematic documents, components; output jobs and generated documents. Save writes the whole file back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace EDP
{
    public interface IParameter
    {
        string DM_Name();
        string DM_Value();
        void DM_SetValue(string value);
    }

    public interface IConfiguration
    {
        string DM_Name();
    }

    public interface IVaultConfiguration : IConfiguration
    {
        string DM_Variant();
        string DM_State();
    }

    public interface IProjectVariant
    {
        string DM_Name();
        string DM_Description();
    }

    public interface IDocument
    {
        string DM_DocumentKind();
        string DM_FullPath();
        void DM_LoadDocument();
        string DM_GetItemRevisionGUID();
    }

    public interface IProject
    {
        int DM_ParameterCount();
        IParameter DM_Parameters(int index);
        void DM_AddParameter(string name, string value);
        int DM_ConfigurationCount();
        IConfiguration DM_Configurations(int index);
        int DM_ProjectVariantCount();
        IProjectVariant DM_ProjectVariants(int index);
        int DM_LogicalDocumentCount();
        int DM_GeneratedDocumentCount();
        string DM_ProjectFileName();
        string DM_ProjectFullPath();
    }

    public interface IWSM_OutputJobDocument
    {
        string GetState_VariantName();
        int GetState_OutputMediumCount();
        int GetState_MediumOutputersCount(IOutputMedium medium);
    }

    public interface IOutputMedium
    {
        string GetState_OutputPath();
        string GetState_TypeString();
    }

    public interface IOutputer
    {
        string DM_GetDocumentPath();
        string DM_GetState_VariantName();
        string DM_ViewName();
        string DM_LongDescriptorString();
        string DM_ShortDescriptorString();
        string DM_GetDocumentKind();
        string DM_GeneratorName();
        void DM_Generate_Report(ref string report, ref string report2);
        void DM_Generate_OutputFiles(ref string result);
    }

    public static class IWSM_OutputJobDocumentHelper
    {
        public static IOutputMedium GetState_OutputMedium(IWSM_OutputJobDocument doc, int index)
        {
            return ((OutputJob)doc).Media[index];
        }

        public static IOutputer GetState_MediumOutputer(IWSM_OutputJobDocument doc, IOutputMedium medium, int index)
        {
            return ((OutputMedium)medium).Outputers[index];
        }
    }

    public static class IProjectHelper
    {
        public static IConfiguration DM_Configurations(IProject project, int index) { return project.DM_Configurations(index); }
        public static IProjectVariant DM_ProjectVariants(IProject project, int index) { return project.DM_ProjectVariants(index); }
        public static IDocument DM_LogicalDocuments(IProject project, int index) { return ((Project)project).Documents[index]; }

        public static IDocument DM_GetDocumentFromPath(IProject project, string path)
        {
            return ((Project)project).Documents.FirstOrDefault(d => string.Equals(d.DM_FullPath(), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));
        }

        public static IDocument DM_GeneratedDocuments(IProject project, int index)
        {
            return ((Project)project).GeneratedDocuments[index];
        }
    }

    /// <summary>
    /// One project file. Every object reads and writes its own element of the file's document.
    /// </summary>
    public class Project : IProject
    {
        private readonly string fullPath;
        private readonly XmlDocument xml = new XmlDocument();
        internal readonly List<Document> Documents;
        internal readonly List<Document> GeneratedDocuments;

        public Project(string projectFile)
        {
            fullPath = Path.GetFullPath(projectFile);
            xml.Load(fullPath);
            Documents = Elements("Document").Select(e => new Document(this, e)).ToList();
            GeneratedDocuments = Elements("GeneratedDocument").Select(e => new Document(this, e)).ToList();
        }

        private List<XmlElement> Elements(string name)
        {
            return xml.DocumentElement.ChildNodes.OfType<XmlElement>().Where(e => e.Name == name).ToList();
        }

        internal string Folder { get { return Path.GetDirectoryName(fullPath); } }

        public void Save() { xml.Save(fullPath); }

        public int DM_ParameterCount() { return Elements("Parameter").Count; }
        public IParameter DM_Parameters(int index) { return new Parameter(Elements("Parameter")[index]); }

        public void DM_AddParameter(string name, string value)
        {
            XmlElement e = xml.CreateElement("Parameter");
            e.SetAttribute("Name", name);
            e.SetAttribute("Value", value);
            List<XmlElement> parameters = Elements("Parameter");
            if (parameters.Count > 0) xml.DocumentElement.InsertAfter(e, parameters.Last());
            else xml.DocumentElement.PrependChild(e);
        }

        public int DM_ConfigurationCount() { return Elements("Configuration").Count; }
        public IConfiguration DM_Configurations(int index) { return new Configuration(Elements("Configuration")[index]); }
        public int DM_ProjectVariantCount() { return Elements("Variant").Count; }
        public IProjectVariant DM_ProjectVariants(int index) { return new Variant(Elements("Variant")[index]); }
        public int DM_LogicalDocumentCount() { return Documents.Count; }
        public int DM_GeneratedDocumentCount() { return GeneratedDocuments.Count; }
        public string DM_ProjectFileName() { return Path.GetFileName(fullPath); }
        public string DM_ProjectFullPath() { return fullPath; }
    }

    internal class Parameter : IParameter
    {
        private readonly XmlElement element;
        public Parameter(XmlElement element) { this.element = element; }
        public string DM_Name() { return element.GetAttribute("Name"); }
        public string DM_Value() { return element.GetAttribute("Value"); }
        public void DM_SetValue(string value) { element.SetAttribute("Value", value); }
    }

    internal class Configuration : IVaultConfiguration
    {
        private readonly XmlElement element;
        public Configuration(XmlElement element) { this.element = element; }
        public string DM_Name() { return element.GetAttribute("Name"); }
        /// <summary>A configuration without a variant names none, as the host does.</summary>
        public string DM_Variant() { return element.HasAttribute("Variant") ? element.GetAttribute("Variant") : "[No Variations]"; }
        public string DM_State() { return element.GetAttribute("State"); }
    }

    internal class Variant : IProjectVariant
    {
        private readonly XmlElement element;
        public Variant(XmlElement element) { this.element = element; }
        public string DM_Name() { return element.GetAttribute("Name"); }
        public string DM_Description() { return element.HasAttribute("Description") ? element.GetAttribute("Description") : DM_Name(); }
    }

    internal class Document : IDocument
    {
        internal readonly Project Project;
        internal readonly XmlElement Element;
        public Document(Project project, XmlElement element) { Project = project; Element = element; }
        public string DM_DocumentKind() { return Element.GetAttribute("Kind"); }
        public string DM_FullPath() { return Path.GetFullPath(Path.Combine(Project.Folder, Element.GetAttribute("Path"))); }
        public string DM_GetItemRevisionGUID() { return Element.GetAttribute("ItemRevisionGUID"); }

        /// <summary>Loading a schematic document starts the schematic server and opens the sheet in it.</summary>
        public void DM_LoadDocument()
        {
            // Only schematic documents are loaded by this stub, and any other kind returns without
            // effect, while the host loads a document of any kind.
            if (DM_DocumentKind() != "SCH") return;
            if (SCH.GlobalVars.SchServer == null) SCH.GlobalVars.SchServer = new SCH.SchServer();
            ((SCH.SchServer)SCH.GlobalVars.SchServer).Open(DM_FullPath(), Element);
        }
    }

    /// <summary>
    /// An output job document: its variant and its output media, each with an output path and the
    /// outputers that write into it. Paths are relative to the project file.
    /// </summary>
    internal class OutputJob : IWSM_OutputJobDocument, DXP.IServerDocument
    {
        private readonly XmlElement element;
        internal readonly List<OutputMedium> Media;

        public OutputJob(Document document)
        {
            element = document.Element;
            Media = element.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "OutputMedium").Select(e => new OutputMedium(e, document.Project.Folder)).ToList();
        }

        public string GetState_VariantName() { return element.GetAttribute("Variant"); }
        public int GetState_OutputMediumCount() { return Media.Count; }
        public int GetState_MediumOutputersCount(IOutputMedium medium) { return ((OutputMedium)medium).Outputers.Count; }
    }

    internal class OutputMedium : IOutputMedium
    {
        private readonly XmlElement element;
        private readonly string folder;
        internal readonly List<Outputer> Outputers;

        public OutputMedium(XmlElement element, string folder)
        {
            this.element = element;
            this.folder = folder;
            Outputers = element.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "Outputer").Select(e => new Outputer(e, folder)).ToList();
        }

        public string GetState_OutputPath() { return Path.GetFullPath(Path.Combine(folder, element.GetAttribute("Path"))); }
        public string GetState_TypeString() { return element.GetAttribute("Type"); }
    }

    /// <summary>
    /// The stand-in generates nothing: an outputer's outputs are the files already in its medium's
    /// output path.
    /// </summary>
    internal class Outputer : IOutputer
    {
        private readonly XmlElement element;
        private readonly string folder;

        public Outputer(XmlElement element, string folder)
        {
            this.element = element;
            this.folder = folder;
        }

        public string DM_GetDocumentPath() { return Path.GetFullPath(Path.Combine(folder, element.GetAttribute("Document"))); }
        public string DM_GetState_VariantName() { return element.GetAttribute("Variant"); }
        public string DM_ViewName() { return element.GetAttribute("ViewName"); }
        public string DM_LongDescriptorString() { return element.GetAttribute("Description"); }
        public string DM_ShortDescriptorString() { return element.GetAttribute("ViewName"); }
        public string DM_GetDocumentKind() { return element.GetAttribute("Kind"); }
        public string DM_GeneratorName() { return element.GetAttribute("Generator"); }
        public void DM_Generate_Report(ref string report, ref string report2) { }
        public void DM_Generate_OutputFiles(ref string result) { }
    }
}
