/*
 * Connects an EDP project to Aras items and keeps PLM link data in the project's own parameters,
 * whose values hold named sub-parameters read and written through Utils.GetSubParam and
 * Utils.PutSubParam. ProjectCADDoc copies the project parameters into a private cache when it is
 * built. The ECAD_GetParam and ECAD_UpdateParam families and the ECAD_Rel properties read and edit
 * only that cache, and FlushParams writes it back and asks the workspace to save the project. The
 * methods ending in 2 skip the cache and work on the live project parameters. SchematicPart stores
 * its link data in the cache of the ProjectCADDoc it is given.
 */
namespace WelneZo.PLM_Structure
{
    using System;
    using System.Collections.Generic;
    using EDP;

    /// <summary>
    /// Entries named PLM_document are picked by the static type field, which every instance shares,
    /// so setting ECAD_RelType on one document changes which entry every other ProjectCADDoc
    /// addresses.
    /// </summary>
    internal class ProjectCADDoc : PLMItem, CADDoc
    {
        /// <summary>
        /// Makes a new CAD item with action add through Utils.InnovatorInst.newItem. AltProject
        /// must be set before CacheParams, because the cache is read from it.
        /// </summary>
        public ProjectCADDoc(EDP.IProject prj)
        {
            AltProject = prj;
            ArasItem = Utils.InnovatorInst.newItem("CAD", "add");
            CacheParams();
        }
        public ProjectCADDoc(EDP.IProject prj, Aras.IOM.Item arasItem)
        {
            AltProject = prj;
            ArasItem = arasItem;
            CacheParams();
        }
        // members of CADDoc
        public System.Collections.Generic.List<AssemblyCADDoc> AssemblyCADDocList = new System.Collections.Generic.List<AssemblyCADDoc>();
        public System.Collections.Generic.List<ProjectConfiguration> ProjectConfigList = new System.Collections.Generic.List<ProjectConfiguration>();
        public System.Collections.Generic.List<GeneratedFile> GeneratedFiles = new System.Collections.Generic.List<GeneratedFile>();
        public System.Collections.Generic.List<ECADFile> CadFiles = new System.Collections.Generic.List<ECADFile>();
        public System.Collections.Generic.List<ZipFiles> ZipFiles = new System.Collections.Generic.List<ZipFiles>();
        public EDP.IProject AltProject { get; set; }
        public SchematicCADDoc SchematicCADDoc { get; set; }
        public PCBCADDoc       PCBCADDoc { get; set; }
        public FabricationCADDoc FabricationCADDoc { get; set; }

        public string ECAD_VaulItemName {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public string ECAD_Description {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }
        // ------------------------------
        class ParamData
        {
            /// <summary>
            /// Name and Value are copied from one project parameter when the cache is built.
            /// AltParam is the project parameter they came from. It stays null for entries added by
            /// ECAD_UpdateParam until FlushParams creates them on the project.
            /// </summary>
            public string Name;
            public string Value;
            public EDP.IParameter AltParam;
        }
        /// <summary>
        /// Entries keep the project's parameter order, followed by entries appended by updates, and
        /// several entries can share a name; the indexed getters and setters count matches in this
        /// order.
        /// </summary>
        private List<ParamData> parametersCache;

        public void CacheParams()
        {
            // A fresh list replaces the old one, so cached edits not yet flushed are discarded.
            parametersCache = new List<ParamData>();

            int nParams = AltProject.DM_ParameterCount();
            for (int i = 0; i < nParams; i++)
            {
                EDP.IParameter param = AltProject.DM_Parameters(i);
                string name = param.DM_Name();
                string val = param.DM_Value();
                ParamData pd = new ParamData();
                pd.Name = name;
                pd.Value = val;
                pd.AltParam = param;
                parametersCache.Add(pd);
            }
        }

        /// <summary>
        /// Writes every cached entry, changed or not: existing parameters get the cached value and
        /// new ones are added to the project.
        /// </summary>
        public void FlushParams()
        {
            foreach (ParamData pd in parametersCache)
            {
                // if parameter exists on project, change its value
                // else add it
                if (pd.AltParam != null) pd.AltParam.DM_SetValue(pd.Value);
                else
                {
                    AltProject.DM_AddParameter(pd.Name, pd.Value);
                    // The added parameter is taken to be the last one, and binding AltParam to it
                    // makes a second flush set the value instead of adding the parameter again.
                    int nParams = AltProject.DM_ParameterCount() - 1;
                    pd.AltParam = AltProject.DM_Parameters(nParams);
                }
            }

            // After writing, the project is saved by sending WorkspaceManager:SaveObject through
            // the DXP message router, with ObjectKind set to Project in the parameter string.
            string parameters = "";
            DXP.Utils.SetParamterValue(ref parameters, "ObjectKind", "Project");
            DXP.Utils.MessageRouterSendCommandToModule("WorkspaceManager:SaveObject", ref parameters, null);
        }

        /// <summary>
        /// Returns the value of the first cached entry named paramName that has no type
        /// sub-parameter or whose type equals the given type, or an empty string when none matches.
        /// Untyped entries match any type, so an untyped entry earlier in the cache hides a typed
        /// one after it.
        /// </summary>
        public string ECAD_GetParam(string paramName, string type)
        {
            foreach (ParamData pd in parametersCache)
            {
                if (paramName == pd.Name)
                {
                    // A null value ends the search at once with an empty string, even if a later
                    // entry of the same name would match.
                    if (pd.Value == null) return "";

                    string cacheType = Utils.GetSubParam(pd.Value, "type");
                    if (string.IsNullOrEmpty(cacheType)) return pd.Value;
                    if (cacheType == type) return pd.Value;
                }
            }
            return "";
        }
        /// <summary>
        /// Returns the index-th (zero-based) entry named paramName that is untyped or of the given
        /// type. Example: entries typed A, untyped and B, asked for type B at index 1. A is
        /// skipped, the untyped entry brings index to 0, and B brings it to -1 and is returned.
        /// </summary>
        public string ECAD_GetParam(string paramName, string type, int index)
        {
            foreach (ParamData pd in parametersCache)
            {
                if (paramName == pd.Name)
                {
                    if (pd.Value == null) return "";

                    string cacheType = Utils.GetSubParam(pd.Value, "type");
                    if (string.IsNullOrEmpty(cacheType)) index--;
                    else if (cacheType == type) index--;
                    if (index == -1) return pd.Value;
                }
            }
            return "";
        }
        /// <summary>
        /// Sets the first cached entry named paramName, whatever its type, or appends a new entry
        /// when none exists. Nothing reaches the project until FlushParams.
        /// </summary>
        public void ECAD_UpdateParam(string paramName, string value)
        {
            foreach (ParamData pd in parametersCache)
            {
                if (paramName == pd.Name)
                {
                    pd.Value = value;
                    return;
                }
            }
            ParamData newPd = new ParamData();
            newPd.Name = paramName;
            newPd.Value = value;
            parametersCache.Add(newPd);
        }
        /// <summary>
        /// Replaces the first cached entry of that name whose type sub-parameter equals type
        /// exactly. Untyped entries never match here, so a value read from an untyped entry is
        /// written back as a new typed entry.
        /// </summary>
        public void ECAD_UpdateParam(string paramName, string type, string value)
        {
            // A value whose type sub-parameter is empty gets the requested type put into it, so
            // the stored entry can later be found by type.
            if (Utils.GetSubParam(value, "type") == "") value = Utils.PutSubParam(value, "type", type);
            foreach (ParamData pd in parametersCache)
            {
                if (paramName == pd.Name)
                {
                    string cacheType = Utils.GetSubParam(pd.Value, "type");
                    if (cacheType == type)
                    {
                        pd.Value = value;
                        return;
                    }
                }
            }
            ParamData newPd = new ParamData();
            newPd.Name = paramName;
            newPd.Value = value;
            parametersCache.Add(newPd);
        }
        /// <summary>
        /// Replaces the index-th (zero-based) cached entry of that name whose type matches exactly,
        /// or appends one when there are fewer. Example: entries typed B, A and B at index 1. The
        /// first B brings index to 0, A is passed over, and the second B reaches -1 and is
        /// replaced.
        /// </summary>
        public void ECAD_UpdateParam(string paramName, string type, int index, string value)
        {
            if (Utils.GetSubParam(value, "type") == "") value = Utils.PutSubParam(value, "type", type);
            foreach (ParamData pd in parametersCache)
            {
                if (paramName == pd.Name)
                {
                    string cacheType = Utils.GetSubParam(pd.Value, "type");
                    if (cacheType == type) index--;
                    if (index == -1)
                    {
                        pd.Value = value;
                        return;
                    }
                }
            }
            ParamData newPd = new ParamData();
            newPd.Name = paramName;
            newPd.Value = value;
            parametersCache.Add(newPd);
        }
        /// <summary>
        /// Rewrites one sub-parameter in every cached entry named paramName where it equals
        /// curValue, keeping the other sub-parameters; equal old and new values return at once.
        /// </summary>
        public void ECAD_UpdateAllSubParams(string paramName, string subParamName, string curValue, string newValue)
        {
            if (curValue == newValue) return;
            foreach (ParamData pd in parametersCache)
            {
                if (paramName == pd.Name)
                {
                    if (Utils.GetSubParam(pd.Value, subParamName) == curValue) pd.Value = Utils.PutSubParam(pd.Value, subParamName, newValue);
                }
            }
        }

        // --------------
        public string ECAD_GetParam2(string paramName, string type)
        {
            // Same lookup as the cached two-argument ECAD_GetParam, but over live project
            // parameters, so it sees values set directly on the project and ignores unflushed
            // cache edits.
            int nParams = AltProject.DM_ParameterCount();
            for (int i = 0; i < nParams; i++)
            {
                EDP.IParameter param = AltProject.DM_Parameters(i);
                string name = param.DM_Name();

                if (paramName == name)
                {
                    string val = param.DM_Value();
                    if (val == null) return "";

                    string cacheType = Utils.GetSubParam(val, "type");
                    if (string.IsNullOrEmpty(cacheType)) return val;
                    if (cacheType == type) return val;
                }
            }
            return "";
        }
        public string ECAD_GetParam2(string paramName, string type, int index)
        {
            int nParams = AltProject.DM_ParameterCount();
            for (int i = 0; i < nParams; i++)
            {
                EDP.IParameter param = AltProject.DM_Parameters(i);
                string name = param.DM_Name();
                if (paramName == name)
                {
                    string val = param.DM_Value();

                    if (val == null) return "";

                    string cacheType = Utils.GetSubParam(val, "type");
                    if (string.IsNullOrEmpty(cacheType)) index--;
                    else if (cacheType == type) index--;
                    if (index == -1) return val;
                }
            }
            return "";
        }
        /// <summary>
        /// Writes straight to the project, setting the first parameter of that name or adding one.
        /// The cache is not updated, so a later FlushParams writes the cached value back over a
        /// parameter that was already cached.
        /// </summary>
        public void ECAD_UpdateParam2(string paramName, string value)
        {
            int nParams = AltProject.DM_ParameterCount();
            for (int i = 0; i < nParams; i++)
            {
                EDP.IParameter param = AltProject.DM_Parameters(i);
                string name = param.DM_Name();
                if (paramName == name)
                {
                    param.DM_SetValue(value);
                    return;
                }
            }
            AltProject.DM_AddParameter(paramName, value);
        }
        /// <summary>
        /// Matches name and exact type on the live parameters. When nothing matches, a new
        /// parameter is added to the project at once.
        /// </summary>
        public void ECAD_UpdateParam2(string paramName, string type, string value)
        {
            if (Utils.GetSubParam(value, "type") == "") value = Utils.PutSubParam(value, "type", type);

            int nParams = AltProject.DM_ParameterCount();
            for (int i = 0; i < nParams; i++)
            {
                EDP.IParameter param = AltProject.DM_Parameters(i);
                string name = param.DM_Name();
                string paramVal = param.DM_Value();
                if (paramVal == null) paramVal = "";
                string cacheType = Utils.GetSubParam(paramVal, "type");
                if (paramName == name && cacheType == type)
                {
                    param.DM_SetValue(value);
                    return;
                }
            }
            AltProject.DM_AddParameter(paramName, value);
        }
        /// <summary>
        /// Counts only live parameters with this name and exact type. When the loop ends before
        /// index reaches -1, a new parameter is added instead.
        /// </summary>
        public void ECAD_UpdateParam2(string paramName, string type, int index, string value)
        {
            if (Utils.GetSubParam(value, "type") == "") value = Utils.PutSubParam(value, "type", type);
            int nParams = AltProject.DM_ParameterCount();
            for (int i = 0; i < nParams; i++)
            {
                EDP.IParameter param = AltProject.DM_Parameters(i);
                string name = param.DM_Name();
                string paramVal = param.DM_Value();
                if (paramVal == null) paramVal = "";
                string cacheType = Utils.GetSubParam(paramVal, "type");
                if (paramName == name && cacheType == type) index--;
                if (index == -1)
                {
                    param.DM_SetValue(value);
                    return;
                }
            }
            AltProject.DM_AddParameter(paramName, value);
        }
        /// <summary>
        /// Each live parameter named paramName whose sub-parameter equals curValue is rewritten on
        /// the project directly, with the cache left as it was.
        /// </summary>
        public void ECAD_UpdateAllSubParams2(string paramName, string subParamName, string curValue, string newValue)
        {
            if (curValue == newValue) return;
            int nParams = AltProject.DM_ParameterCount();
            for (int i = 0; i < nParams; i++)
            {
                EDP.IParameter param = AltProject.DM_Parameters(i);
                string name = param.DM_Name();
                if (name != paramName) continue;

                string paramVal = param.DM_Value();
                if (Utils.GetSubParam(paramVal, subParamName) == curValue)
                {
                    paramVal = Utils.PutSubParam(paramVal, subParamName, newValue);
                    param.DM_SetValue(paramVal);
                }
            }
        }

        /// <summary>
        /// Several parameters may share this name; they are told apart by their type sub-parameter.
        /// </summary>
        private const string paramName = "PLM_document";

        /// <summary>
        /// The database link sits in its own PLM_database parameter. Reading with type "" returns
        /// only an entry whose type is empty, and writing takes the first entry of that name.
        /// </summary>
        public string ECAD_RelDataBase
        {
            get
            {
                string val = ECAD_GetParam("PLM_database", "");
                return val;
            }
            set
            {
                ECAD_UpdateParam("PLM_database", value);
            }
        }

        /// <summary>
        /// Picks which PLM_document entry the ECAD_Rel properties read and write. It starts as
        /// Electronic/Design and is changed only by the ECAD_RelType setter.
        /// </summary>
        private static string type = "Electronic/Design";

        public string ECAD_RelType
        {
            get
            {
                string val = ECAD_GetParam(paramName, type);
                string docTypeName = Utils.GetSubParam(val, "type");
                return docTypeName;
            }
            set
            {
                string val = ECAD_GetParam(paramName, type);
                val = Utils.PutSubParam(val, "type", value);
                ECAD_UpdateParam(paramName, type, val);
                // All entries of the old type are renamed before the static key moves. Updating
                // type first would pass the new value as both old and new, and the call would
                // return without renaming anything.
                ECAD_UpdateAllSubParams(paramName, "type", type, value);
                type = value;
            }
        }

        public ProjectConfiguration ECAD_RelatedProjectConfig { get; set; }

        /// <summary>
        /// Reads and writes the id sub-parameter inside the current PLM_document entry. The setter
        /// reads the whole value, replaces one field and stores it through the typed
        /// ECAD_UpdateParam, which creates a typed entry when none exists yet. The variant,
        /// configuration and relItemId properties below work the same way.
        /// </summary>
        public string ECAD_RelItemConfigId
        {
            get
            {
                string val = ECAD_GetParam(paramName, type);
                string id = Utils.GetSubParam(val, "id");
                return id;
            }
            set
            {
                string val = ECAD_GetParam(paramName, type);
                val = Utils.PutSubParam(val, "id", value);
                ECAD_UpdateParam(paramName, type, val);
            }
        }

        /// <summary>
        /// Uses the project's last configuration, at index count minus one.
        /// </summary>
        public string ECAD_CurConfiguration
        {
            get
            {
                int nConfigs = AltProject.DM_ConfigurationCount();
                EDP.IConfiguration config = AltProject.DM_Configurations(nConfigs - 1);
                string configName = config.DM_Name();

                return configName;
            }
        }

        /// <summary>
        /// Index 0 is the fixed Default Variant name, and index n maps to project variant n-1; for
        /// example, index 2 reads DM_ProjectVariants(1).
        /// </summary>
        public string ECAD_GetVariant(int index)
        {
            if (index == 0) return "Default Variant";

            EDP.IProjectVariant v = AltProject.DM_ProjectVariants(index-1);
            string variantName = v.DM_Name();
            return variantName;
        }

        public string ECAD_RelVariant
        {
            get
            {
                string val = ECAD_GetParam(paramName, type);
                string variantName = Utils.GetSubParam(val, "variant");
                return variantName;
            }
            set
            {
                string val = ECAD_GetParam(paramName, type);
                val = Utils.PutSubParam(val, "variant", value);
                ECAD_UpdateParam(paramName, type, val);
            }
        }

        public string ECAD_RelConfig
        {
            get
            {
                string val = ECAD_GetParam(paramName, type);
                string configName = Utils.GetSubParam(val, "configuration");
                return configName;
            }
            set
            {
                string val = ECAD_GetParam(paramName, type);
                val = Utils.PutSubParam(val, "configuration", value);
                ECAD_UpdateParam(paramName, type, val);
            }
        }

        public string ECAD_RelVaultItemId
        {
            get
            {
                string val = ECAD_GetParam(paramName, type);
                string id = Utils.GetSubParam(val, "relItemId");
                return id;
            }
            set
            {
                string val = ECAD_GetParam(paramName, type);
                val = Utils.PutSubParam(val, "relItemId", value);
                ECAD_UpdateParam(paramName, type, val);
            }
        }

        public bool Overwrite { get; set; }

    }

    /// <summary>
    /// Keeps its link data in PLM_bom entries of the owning ProjectCADDoc's cache, chosen by its
    /// own static type. Its edits reach the project only through that document's FlushParams.
    /// </summary>
    internal class SchematicPart : PLMItem
    {
        private ProjectCADDoc project;
        private const string paramName = "PLM_bom";
        private static string type = "Schematic";

        /// <summary>
        /// Makes a new Part item with action add. No parameters are cached here, because all reads
        /// go to prj, whose constructor already cached them.
        /// </summary>
        public SchematicPart(ProjectCADDoc prj)
        {
            project = prj;
            ArasItem = Utils.InnovatorInst.newItem("Part", "add");
        }

        public string ECAD_RelItemConfigId {
            get {
                string val = project.ECAD_GetParam(paramName, type);
                string id = Utils.GetSubParam(val, "id");
                return id;
            }
            set {
                string val = project.ECAD_GetParam(paramName, type);
                val = Utils.PutSubParam(val, "id", value);
                project.ECAD_UpdateParam(paramName, type, val);
            }
        }

        public string ECAD_RelType {
            get {
                string val = project.ECAD_GetParam(paramName, type);
                string name = Utils.GetSubParam(val, "type");
                return name;
            }
            set {
                string val = project.ECAD_GetParam(paramName, type);
                val = Utils.PutSubParam(val, "type", value);
                project.ECAD_UpdateParam(paramName, type, val);
                // As in ProjectCADDoc, every entry of the old type is renamed before the shared
                // static type moves to the new value.
                project.ECAD_UpdateAllSubParams(paramName, "type", type, value);
                type = value;
            }
        }
        
        public string ECAD_RelVariant {
            get {
                string val = project.ECAD_GetParam(paramName, type);
                string variantName = Utils.GetSubParam(val, "variant");
                return variantName;
            }
            set {
                string val = project.ECAD_GetParam(paramName, type);
                val = Utils.PutSubParam(val, "variant", value);
                project.ECAD_UpdateParam(paramName, type, val);
            }
        }
   }
}
