using System.Collections.Generic;
using System.Linq;

namespace WelneZo.PLM_Structure
{
    /// <summary>
    /// A node of the structure whose link data is one entry of a project parameter, found by its
    /// "type" sub-parameter and, for nodes that share a type, by its index among them. Like
    /// SchematicPart it goes through the project cache, so FlushParams keeps the changes.
    /// </summary>
    internal abstract class ProjectLinkedItem : PLMItem
    {
        protected readonly ProjectCADDoc project;
        private readonly string paramName;
        private readonly int index;

        /// <summary>
        /// A negative index means the only entry of its type.
        /// </summary>
        protected ProjectLinkedItem(ProjectCADDoc prj, string paramName, int index, string itemType)
        {
            project = prj;
            this.paramName = paramName;
            this.index = index;
            ArasItem = Utils.InnovatorInst.newItem(itemType, "add");
        }

        /// <summary>
        /// The lookup key, static in each node class, as ProjectCADDoc's and SchematicPart's are.
        /// </summary>
        protected abstract string Type { get; set; }

        private string GetParam()
        {
            return (index < 0) ? project.ECAD_GetParam(paramName, Type) : project.ECAD_GetParam(paramName, Type, index);
        }

        private void UpdateParam(string value)
        {
            if (index < 0) project.ECAD_UpdateParam(paramName, Type, value);
            else project.ECAD_UpdateParam(paramName, Type, index, value);
        }

        protected string GetSubParam(string subParamName)
        {
            return Utils.GetSubParam(GetParam(), subParamName);
        }

        protected void PutSubParam(string subParamName, string value)
        {
            UpdateParam(Utils.PutSubParam(GetParam(), subParamName, value));
        }

        public string ECAD_RelItemConfigId
        {
            get { return GetSubParam("id"); }
            set { PutSubParam("id", value); }
        }

        // Same order as ProjectCADDoc.ECAD_RelType: update under the old key, rename the matching
        // entries, then switch the key.
        public string ECAD_RelType
        {
            get { return GetSubParam("type"); }
            set
            {
                PutSubParam("type", value);
                project.ECAD_UpdateAllSubParams(paramName, "type", Type, value);
                Type = value;
            }
        }

        public string ECAD_RelVariant
        {
            get { return GetSubParam("variant"); }
            set { PutSubParam("variant", value); }
        }
    }

    /// <summary>
    /// A design document of the project, kept in the project's PLM_document parameter.
    /// </summary>
    internal abstract class ECADDocument : ProjectLinkedItem, CADDoc
    {
        public List<GeneratedFile> GeneratedFiles = new List<GeneratedFile>();
        public List<ZipFiles> ZipFiles = new List<ZipFiles>();

        protected ECADDocument(ProjectCADDoc prj, int index) : base(prj, "PLM_document", index, "CAD")
        {
        }

        public string ECAD_RelConfig
        {
            get { return GetSubParam("configuration"); }
            set { PutSubParam("configuration", value); }
        }

        /// <summary>
        /// The project configuration that the stored configuration names; null when none does.
        /// </summary>
        public ProjectConfiguration ECAD_RelatedProjectConfig
        {
            get { return project.ProjectConfigList.FirstOrDefault(c => c.Name == ECAD_RelConfig); }
            set { ECAD_RelConfig = (value == null) ? "" : value.Name; }
        }
    }
}
