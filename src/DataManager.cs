/*
 * Links the design project open in the workspace to items on a PLM server reached through
 * Aras.IOM. CreatePLMStructure builds a tree of document and part wrappers: project, schematic,
 * PCB and fabrication documents, plus one assembly for the default variant and one for each
 * project variant. CollectBOMComponents then fills each assembly's ComponentPartDic from the
 * schematic documents. The remaining methods send AML requests and write the results back onto
 * that tree: attached server items, existence and BOM-match flags, new Part/Part BOM/BOM Instance
 * items, and lock actions. CheckBOMComponentsInPLM must run before CheckBOMStructrue, because the
 * second method reads the ExistInPLM flags set by the first. The only state shared between calls
 * is the cadFileProps cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using Aras.IOM;
using WelneZo.PLM_Structure;

namespace WelneZo
{
    /// <summary>
    /// Apart from the cadFileProps cache, nothing is stored here between calls. Each method reads
    /// or updates the ProjectCADDoc tree passed to it, or the project it resolves from the
    /// workspace.
    /// </summary>
    internal static class DataManager
    {
       
        /// <summary>
        /// Registration is decided locally from ECAD_RelItemConfigId on a fresh ProjectCADDoc
        /// wrapper. No request goes to the PLM server.
        /// </summary>
        public static bool IsRegistered(EDP.IProject altProject)
        {
            if (altProject == null)
            {
                // A null argument means the project that has focus in the workspace.
                altProject = GetCurProject();
            }

            ProjectCADDoc project = new ProjectCADDoc(altProject, null);
            string configId = project.ECAD_RelItemConfigId;
            
            // An empty or null config id means the project has not been registered.
            if (string.IsNullOrEmpty(configId) )
                return false;
            else
                return true;
        }

        /// <summary>
        /// A project counts as released once its vault item id is non-empty. projectCad must not be
        /// null.
        /// </summary>
        public static bool IsReleased(ProjectCADDoc projectCad)
        {
            return !string.IsNullOrEmpty(projectCad.ECAD_RelVaultItemId);
        }

        /// <summary>
        /// The focused object is cast with "as", so this returns null when the focused object is
        /// not a project.
        /// </summary>
        public static EDP.IProject GetCurProject()
        {
            DXP.IDXPWorkSpace workspace = DXP.GlobalVars.DXPWorkSpace;
            EDP.IProject altProject = DXP.IDXPWorkSpaceHelper.DM_FocusedProject(workspace) as EDP.IProject;
            
            return altProject;
        }

        /// <summary>
        /// Builds the whole tree without any server call. Every document is given the project as
        /// its owner. The assembly list gets the default assembly at index 0 and then one entry per
        /// variant, and each vault configuration is appended to ProjectConfigList in project order.
        /// </summary>
        public static ProjectCADDoc CreatePLMStructure(EDP.IProject releaseDataProject)
        {
            EDP.IProject altProject = (releaseDataProject == null) ? GetCurProject() : releaseDataProject;

            ProjectCADDoc project = new ProjectCADDoc(altProject);
            project.SchematicCADDoc = new SchematicCADDoc(project);
            project.PCBCADDoc = new PCBCADDoc(project);
            project.FabricationCADDoc = new FabricationCADDoc(project);
            project.AssemblyCADDocList = new List<AssemblyCADDoc>();

            // The list is filled in place. Other methods rely on its layout of default first and
            // variants after it, for example CollectBOMComponents and GetVariants.
            GetAssemlies(project.AssemblyCADDocList,project);

            int len = altProject.DM_ConfigurationCount();
            for (int i = 0; i < len; i++)
            {
                EDP.IVaultConfiguration config = EDP.IProjectHelper.DM_Configurations(altProject, i) as EDP.IVaultConfiguration;
                ProjectConfiguration projectConfig = new ProjectConfiguration(config);
                project.ProjectConfigList.Add(projectConfig);
            }

            return project;
        }

        /// <summary>
        /// Throws with a localized message when the project has no config id. Otherwise it asks the
        /// server for the matching CAD and Part items and attaches them to every node of the tree.
        /// </summary>
        public static void UpdateStatuses(ProjectCADDoc project)
        {
            string configId = project.ECAD_RelItemConfigId;
            if (string.IsNullOrEmpty(configId))
            {
                string msg = Utils.GetString("NotRegisteredProject");

                throw new Exception(msg);
            }

            GetAndAttachArasItems(project);
        }

        /// <summary>
        /// Fills ComponentPartDic of the assemblies from every component in every schematic
        /// document of the project. Components that share a part number are grouped under one key:
        /// R1 and R2 with part number P-100 give one key holding a list of two. The lists are never
        /// cleared, so calling this twice adds each component again.
        /// </summary>
        public static void CollectBOMComponents(ProjectCADDoc project)
        {
            var server = Utils.GetSchServer();
            int len = project.AltProject.DM_ProjectVariantCount();
            // GetAssemlies puts the default assembly at 0 and the variants after it, so variant
            // vIdx fills assembly vIdx + 1.
            for (int vIdx = 0; vIdx < len; vIdx++)
            {
                // With 2 variants, vIdx 0 and 1 fill assemblies 1 and 2, and the default assembly
                // 0 stays empty. The list must already hold len + 1 entries, as GetAssemlies
                // provides.
                AssemblyPart asmPart = project.AssemblyCADDocList[vIdx + 1].AssemblyPart;
                
                int docCount = project.AltProject.DM_LogicalDocumentCount();
                for (int j = 0; j < docCount; j++)
                {
                    EDP.IDocument document = EDP.IProjectHelper.DM_LogicalDocuments(project.AltProject, j);
                    string kind = document.DM_DocumentKind();
                    // Only logical documents of kind "SCH" are read. A document the server returns
                    // no schematic for is skipped.
                    if (kind == "SCH")
                    {
                        SCH.ISch_Document schDoc = SCH.ISch_ServerInterfaceHelper.GetSchDocumentByPath(server, document.DM_FullPath());
                        if (schDoc != null)
                        {
                            SCH.ISch_Iterator schComps = SCH.ISch_BasicContainerHelper.SchIterator_Create(schDoc);
                            SCH.TObjectSet schCompsTypeSet = new SCH.TObjectSet();
                            schCompsTypeSet.Add(SCH.TObjectId.Component);
                            // The filter limits the iterator to component objects. The loop ends
                            // when NextSchObject yields null.
                            SCH.ISch_IteratorHelper.AddFilter_ObjectSet(schComps, schCompsTypeSet);
                            SCH.ISch_Component schComp = SCH.ISch_IteratorHelper.FirstSchObject(schComps) as SCH.ISch_Component;
                            while (schComp != null)
                            {
                                // Each variant's assembly receives every component, so the same
                                // schematic component becomes a separate ComponentPart in each
                                // variant assembly.
                                ComponentPart compPart = new ComponentPart(schComp);

                                string key = compPart.ECAD_RelPartNumber;
                                if (!asmPart.ComponentPartDic.ContainsKey(key))
                                {
                                    asmPart.ComponentPartDic.Add(key, new List<ComponentPart>());
                                }

                                asmPart.ComponentPartDic[key].Add(compPart);

                                schComp = SCH.ISch_IteratorHelper.NextSchObject(schComps) as SCH.ISch_Component;
                            }
                        }
                    }
                }
            }

            // Only a project with no variants fills the default assembly at index 0. Otherwise
            // index 0 keeps an empty dictionary.
            if (len < 1)
            {
                AssemblyPart asmPart = project.AssemblyCADDocList[0].AssemblyPart;

                int docCount = project.AltProject.DM_LogicalDocumentCount();
                for (int j = 0; j < docCount; j++)
                {
                    EDP.IDocument document = EDP.IProjectHelper.DM_LogicalDocuments(project.AltProject, j);
                    string kind = document.DM_DocumentKind();
                    if (kind == "SCH")
                    {
                        SCH.ISch_Document schDoc = SCH.ISch_ServerInterfaceHelper.GetSchDocumentByPath(server, document.DM_FullPath());
                        if (schDoc != null)
                        {
                            SCH.ISch_Iterator schComps = SCH.ISch_BasicContainerHelper.SchIterator_Create(schDoc);
                            SCH.TObjectSet schCompsTypeSet = new SCH.TObjectSet();
                            schCompsTypeSet.Add(SCH.TObjectId.Component);
                            SCH.ISch_IteratorHelper.AddFilter_ObjectSet(schComps, schCompsTypeSet);
                            SCH.ISch_Component schComp = SCH.ISch_IteratorHelper.FirstSchObject(schComps) as SCH.ISch_Component;
                            while (schComp != null)
                            {
                                ComponentPart compPart = new ComponentPart(schComp);

                                string key = compPart.ECAD_RelPartNumber;
                                if (!asmPart.ComponentPartDic.ContainsKey(key))
                                {
                                    asmPart.ComponentPartDic.Add(key, new List<ComponentPart>());
                                }

                                asmPart.ComponentPartDic[key].Add(compPart);

                                schComp = SCH.ISch_IteratorHelper.NextSchObject(schComps) as SCH.ISch_Component;
                            }
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Sends one AML request for all Part BOM links whose source is any assembly part and whose
        /// related part is any collected part number, including their BOM Instances. Each component
        /// is then resolved against that response. A component whose part is missing gets new add
        /// items prepared locally; otherwise it takes the server item.
        /// </summary>
        public static void CollectPLMComponents(ProjectCADDoc project)
        {
            List<string> partNumbers = new List<string>();
            List<string> asmPartNumbers = new List<string>();
            foreach (AssemblyCADDoc asmDoc in project.AssemblyCADDocList)
            {
                asmPartNumbers.Add(asmDoc.AssemblyPart.PLMItemNumber);
                foreach (string key in asmDoc.AssemblyPart.ComponentPartDic.Keys)
                {
                    // Keys are appended per assembly, so a part number used by several variant
                    // assemblies appears several times in the in-list.
                    partNumbers.Add(key);
                }
                    
            }

            string aml = @"<AML><Item action=""get"" type=""Part BOM""><source_id><Item type=""Part"" action=""get""><item_number condition=""in"">{0}</item_number></Item></source_id><related_id><Item type=""Part"" action=""get""><item_number condition=""in"">{1}</item_number></Item></related_id><Relationships><Item type=""BOM Instance"" action=""get""></Item></Relationships></Item></AML>";
            // Both lists are escaped value by value with EscapeAmlInValue before Join builds them,
            // so an apostrophe in a part number stays inside its quoted list entry.
            aml = string.Format(aml, asmPartNumbers.Select(s => EscapeAmlInValue(s)).ToList().Join(",","'","'"), partNumbers.Select(s => EscapeAmlInValue(s)).ToList().Join(",", "'", "'"));
            Innovator inn = Utils.InnovatorInst;
            Item rslt = inn.applyAML(aml);

            foreach (AssemblyCADDoc asmDoc in project.AssemblyCADDocList)
            {
                foreach (List<ComponentPart> parts in asmDoc.AssemblyPart.ComponentPartDic.Values)
                {
                    foreach (var part in parts)
                    {
                        // The part number is quoted by XPathLiteral, so one with an apostrophe
                        // still gives a valid expression.
                        PLMItem plmItemPart = Utils.GetPLMItemFromResponse(rslt, string.Format("//Item[item_number={0}]", XPathLiteral(part.ECAD_RelPartNumber)));
                        if (plmItemPart == null)
                        {
                            PrepareNewComponentInPLM(asmDoc.AssemblyPart, part);
                        }
                        else
                        {
                            part.ArasItem = plmItemPart.ArasItem;
                        }

                        // The instance is matched by cad_comp_id, which PrepareNewComponentInPLM
                        // sets from ECAD_UniqId. For a newly prepared component, the local
                        // instance is replaced only when the server returns one with that id.
                        PLMItem plmBOMInstanceItem = Utils.GetPLMItemFromResponse(rslt, string.Format("//Item[cad_comp_id='{0}']", part.ECAD_UniqId));
                        if (plmBOMInstanceItem != null)
                            part.PLM_BOMInstanceItem = plmBOMInstanceItem;
                    }
                }
            }

        }

        /// <summary>
        /// Prepares three linked add items without sending anything to the server. The new Part
        /// gets its item_number from the CAD part number. A Part BOM links the assembly part as
        /// source to the new Part as related item, and a BOM Instance is sourced from that Part
        /// BOM. The links use the ids the new items already carry.
        /// </summary>
        public static void PrepareNewComponentInPLM(AssemblyPart asmPart, ComponentPart compPart)
        {
            PLMItem plmPart = new PLMItem(Utils.InnovatorInst.newItem("Part", "add"));
            compPart.ArasItem = plmPart.ArasItem;
            compPart.ArasItem.setProperty("item_number", compPart.ECAD_RelPartNumber);
            compPart.ArasItem.setProperty("unit", "AE");
            // The Part name is taken from the reference designator, so the first component that
            // creates a part number names the Part.
            compPart.ArasItem.setProperty("name", compPart.ECAD_RefDes);

            compPart.PLM_PartBOMItem = new PLMItem(Utils.InnovatorInst.newItem("Part BOM", "add"));
            compPart.PLM_PartBOMItem.PLMSourceId = asmPart.PLMItemId;
            compPart.PLM_PartBOMItem.PLMRelatedId = compPart.PLMItemId;

            compPart.PLM_BOMInstanceItem = new PLMItem(Utils.InnovatorInst.newItem("BOM Instance", "add"));
            compPart.PLM_BOMInstanceItem.PLMSourceId = compPart.PLM_PartBOMItem.PLMItemId;

            // The placement values are written with plain ToString, in the formatting of the
            // current culture.
            compPart.PLM_BOMInstanceItem.ArasItem.setProperty("x", compPart.ECAD_X.ToString());
            compPart.PLM_BOMInstanceItem.ArasItem.setProperty("y", compPart.ECAD_Y.ToString());
            compPart.PLM_BOMInstanceItem.ArasItem.setProperty("z", compPart.ECAD_Z.ToString());
            compPart.PLM_BOMInstanceItem.ArasItem.setProperty("reference_designator", compPart.ECAD_RefDes);
            compPart.PLM_BOMInstanceItem.ArasItem.setProperty("angle", compPart.ECAD_Rotation.ToString());
            compPart.PLM_BOMInstanceItem.ArasItem.setProperty("side",compPart.ECAD_Layer);
            compPart.PLM_BOMInstanceItem.ArasItem.setProperty("cad_comp_id",compPart.ECAD_UniqId);
        }

        /// <summary>
        /// Maps each configuration name to its variant text. Any variant text containing "[No" is
        /// replaced by the localized default variant name. Two configurations with the same name
        /// make Dictionary.Add throw.
        /// </summary>
        public static Dictionary<string, string> GetConfigsAndVariants(EDP.IProject releaseDataProject)
        {
            Dictionary<string, string> configAndVariantDic = new Dictionary<string, string>();

            EDP.IProject altProject = releaseDataProject;
            if (releaseDataProject == null)
            {
                DXP.IDXPWorkSpace workspace = DXP.GlobalVars.DXPWorkSpace;
                altProject = DXP.IDXPWorkSpaceHelper.DM_FocusedProject(workspace) as EDP.IProject;
            }

            
            // A null argument resolves to the focused project, as in GetCurProject.
            int len = altProject.DM_ConfigurationCount();
            for (int i = 0; i < len; i++)
            {
                EDP.IConfiguration config = EDP.IProjectHelper.DM_Configurations(altProject, i);
                EDP.IVaultConfiguration vaultconfig = config as EDP.IVaultConfiguration;
                string configName = config.DM_Name();
                string variant = vaultconfig.DM_Variant();
                if (variant.Contains("[No"))
                    variant = Utils.GetString("DefaultVariant");
                configAndVariantDic.Add(configName, variant);
            }

            return configAndVariantDic;
        }

        /// <summary>
        /// The default variant comes first and the variant descriptions follow in project order.
        /// Index i here therefore names the assembly at index i of the list built by GetAssemlies.
        /// </summary>
        public static List<string> GetVariants(EDP.IProject releaseDataProject)
        {
            List<string> variants = new List<string>();

            variants.Add(Utils.GetString("DefaultVariant"));

            EDP.IProject altProject = releaseDataProject;
            if (releaseDataProject == null)
            {
                DXP.IDXPWorkSpace workspace = DXP.GlobalVars.DXPWorkSpace;
                altProject = DXP.IDXPWorkSpaceHelper.DM_FocusedProject(workspace) as EDP.IProject;
            }

            int len = altProject.DM_ProjectVariantCount();
            for (int i = 0; i < len; i++)
            {
                EDP.IProjectVariant variant = EDP.IProjectHelper.DM_ProjectVariants(altProject, i);

                string variantDescr = variant.DM_Description();
                variants.Add(variantDescr);
            }
   
            return variants;
        }

        /// <summary>
        /// Sets three flags for each assembly and component: whether each component's part is
        /// linked to the assembly's BOM, whether some BOM Instance of that link matches its checked
        /// properties, and whether the component count equals the count of BOM Instances on the
        /// server. ExistInPLM must be set first by CheckBOMComponentsInPLM.
        /// </summary>
        public static void CheckBOMStructrue(ProjectCADDoc project)
        {
            List<string> partNumbers = new List<string>();
            List<string> asmPartNumbers = new List<string>();
            foreach (AssemblyCADDoc asmDoc in project.AssemblyCADDocList)
            {
                asmPartNumbers.Add(asmDoc.AssemblyPart.PLMItemNumber);
                foreach (string key in asmDoc.AssemblyPart.ComponentPartDic.Keys)
                {
                    // Collects the same number lists as CollectPLMComponents and sends the same
                    // query, so BOM links and instances are read from a fresh server response.
                    partNumbers.Add(key);
                }

            }

            string aml = @"<AML><Item action=""get"" type=""Part BOM""><source_id><Item type=""Part"" action=""get""><item_number condition=""in"">{0}</item_number></Item></source_id><related_id><Item type=""Part"" action=""get""><item_number condition=""in"">{1}</item_number></Item></related_id><Relationships><Item type=""BOM Instance"" action=""get""></Item></Relationships></Item></AML>";
            aml = string.Format(aml, asmPartNumbers.Select(s => EscapeAmlInValue(s)).ToList().Join(",", "'", "'"), partNumbers.Select(s => EscapeAmlInValue(s)).ToList().Join(",", "'", "'"));
            Innovator inn = Utils.InnovatorInst;
            Item rslt = inn.applyAML(aml);

            foreach (AssemblyCADDoc asmDoc in project.AssemblyCADDocList)
            {
                AssemblyPart asmPart = asmDoc.AssemblyPart;

                int numOfCADComps = 0;
                // This counts the BOM Instances under the assembly's BOM links, so ten components
                // that share one part number give 10 on both sides.
                int numOfPLMComps = rslt.getItemsByXPath(string.Format("//Item[source_id//Item//item_number='{0}']//Item[@type='BOM Instance']", asmPart.PLMItemNumber)).getItemCount();
                
                foreach (List<ComponentPart> parts in asmPart.ComponentPartDic.Values)
                {
                    numOfCADComps += parts.Count;
                    foreach (var part in parts)
                    {

                        // A component whose part is not on the server is marked unlinked and
                        // different without looking at the response.
                        if(!part.ExistInPLM)
                        {
                            part.ConnectedToPLMAsm = false;
                            part.HasSamePLMProperties = false;
                        }
                        else
                        {
                            // A link counts only if both its source is this assembly's part number
                            // and its related part is this component's part number. The same part
                            // under another assembly does not match.
                            string plmBOMXPath = string.Format(@"//Item[source_id//Item//item_number='{0}' and related_id//Item//item_number={1} ]", asmPart.PLMItemNumber, XPathLiteral(part.ECAD_RelPartNumber));
                            Item plmBOM = rslt.getItemsByXPath(plmBOMXPath);
                            if (plmBOM.getItemCount() > 0)
                                part.ConnectedToPLMAsm = true;
                            else
                                part.ConnectedToPLMAsm = false;

                            // Only the BOM Instances under this part's BOM link in this assembly are
                            // checked. One instance whose checked properties all match is enough to
                            // set the flag.
                            Item plmBOMInstances = rslt.getItemsByXPath(plmBOMXPath + "//Item[@type='BOM Instance']");
                            // With zero instances the loop never runs, so the flag stays true.
                            part.HasSamePLMProperties = true;
                            for (int i = 0; i < plmBOMInstances.getItemCount(); i++)
                            {
                                // The flag is reset for each instance and set again only by a
                                // match. With three instances where the second matches, it goes
                                // false, then true, and the loop stops. CheckProperties clears
                                // propsDataList on each call, so afterwards the list holds the
                                // differences of the last instance checked.
                                part.HasSamePLMProperties = false;
                                Item instance = plmBOMInstances.getItemByIndex(i);
                                if (CheckProperties(instance, part))
                                {
                                    part.HasSamePLMProperties = true;
                                    break;
                                }
                            }
                        }
                    }
                    
                }

                // Ten components in CAD against nine BOM Instances on the server gives false. The
                // count compares totals only, not which components they are.
                if(numOfCADComps == numOfPLMComps)
                    asmPart.HasSamePLMCompCount = true;
                else
                    asmPart.HasSamePLMCompCount = false;

            }

        }

        /// <summary>
        /// Queries every distinct part number in one AML get of Part items. It then sets ExistInPLM
        /// on each component and, when found, attaches the first matching server item as its
        /// ArasItem.
        /// </summary>
        public static void CheckBOMComponentsInPLM(ProjectCADDoc project)
        {
            List<string> partNumbers = new List<string>();

            foreach (AssemblyCADDoc asmDoc in project.AssemblyCADDocList)
            {
                AssemblyPart asmPart = asmDoc.AssemblyPart;
                foreach (List<ComponentPart> parts in asmPart.ComponentPartDic.Values)
                {
                    // The lists are created only when a component is added, so none is empty. Its
                    // part number equals the dictionary key.
                    ComponentPart part = parts.First();
                    partNumbers.Add(part.ECAD_RelPartNumber);
                }
 
            }

            string aml = @"<AML><Item action=""get"" type=""Part""><item_number condition=""in"">{0}</item_number></Item></AML>";
            aml = string.Format(aml, partNumbers.Select(s => EscapeAmlInValue(s)).ToList().Join(",", "'", "'"));
            Innovator inn = Utils.InnovatorInst;
            Item rslt = inn.applyAML(aml);
            
            foreach (AssemblyCADDoc asmDoc in project.AssemblyCADDocList)
            {
                AssemblyPart asmPart = asmDoc.AssemblyPart;
                foreach (List<ComponentPart> parts in asmPart.ComponentPartDic.Values)
                {
                    foreach (var part in parts)
                    {
                        // XPathLiteral keeps a part number containing an apostrophe a valid
                        // expression.
                        Item partItem = rslt.getItemsByXPath(string.Format("//Item[item_number={0}]", XPathLiteral(part.ECAD_RelPartNumber)));
                        if (partItem.getItemCount() > 0)
                        {
                            part.ExistInPLM = true;
                            part.ArasItem = partItem.getItemByIndex(0);
                        }
                        else
                        {
                            part.ExistInPLM = false;
                        }
                    }
                }

            }

        }

        /// <summary>
        /// Only an exact empty string for either argument returns early; null is passed on. The
        /// like condition lets one pattern return many items. An error response gives the same
        /// empty list as no match.
        /// </summary>
        public static List<Item> FindItems(string itemNumbers, string itemtype)
        {
            List<Item> outItems = new List<Item>();
            if (itemNumbers == "")
                return outItems;

            if (itemtype == "")
                return outItems;

            Aras.IOM.Innovator innovator = Utils.InnovatorInst;
            Aras.IOM.Item itemResult = innovator.newItem(itemtype, "get");
            // The select list limits which properties come back on each returned item.
            itemResult.setAttribute("select", "id,item_number,name,state,description,major_rev,locked_by_id,external_id,classification");
            itemResult.setProperty("item_number", itemNumbers);
            itemResult.setPropertyAttribute("item_number", "condition", "like");

            Aras.IOM.Item ResultItems = itemResult.apply();

            if (Utils.IsErrorItem(ResultItems))
            {
                return outItems;
            }

            int itemsCount = ResultItems.getItemCount();
            for (int i = 0; i < itemsCount; i++)
            {
                Aras.IOM.Item item = ResultItems.getItemByIndex(i);
                outItems.Add(item);
            }

            return outItems;
        }

        

        /// <summary>
        /// Every assembly shares the same BareBoardPart and SchematicPart objects, and assembly idx
        /// is built with its list position. With 2 variants this gives three assemblies, at indexes
        /// 0, 1 and 2, all pointing to one bare board and one schematic part.
        /// </summary>
        private static void GetAssemlies(List<AssemblyCADDoc> assemblyList, ProjectCADDoc project)
        {
            BareBoardPart bareBoard = new BareBoardPart(project);
            SchematicPart sch = new SchematicPart(project);

            int idx = 0;
            AssemblyCADDoc asmCad = new AssemblyCADDoc(project,idx);
            asmCad.ECAD_RelVariant = Utils.GetString("DefaultVariant");
            AssemblyPart asm = new AssemblyPart(project, idx);
            asm.BareBoardPart = bareBoard;
            asm.SchematicPart = sch;
            asmCad.AssemblyPart = asm;
            assemblyList.Add(asmCad);

            int len = project.AltProject.DM_ProjectVariantCount();
            for (int i = 0; i < len; i++)
            {
                idx++;
                EDP.IProjectVariant variant = EDP.IProjectHelper.DM_ProjectVariants(project.AltProject, i);

                asmCad = new AssemblyCADDoc(project,idx);
                asmCad.ECAD_RelVariant = variant.DM_Description();
                asm = new AssemblyPart(project,idx);
                asm.BareBoardPart = bareBoard;
                asm.SchematicPart = sch;
                asmCad.AssemblyPart = asm;
                assemblyList.Add(asmCad);
            }
        }

        /// <summary>
        /// Builds one request with two Item gets. CAD items are fetched by the config ids of the
        /// project, schematic, PCB, fabrication and each assembly document, with their CADFiles.
        /// Part items are fetched by the config ids of each assembly part and its shared schematic
        /// and bare board parts. Each node is then attached from the combined response.
        /// </summary>
        private static void GetAndAttachArasItems(ProjectCADDoc project)
        {
            // This string opens AML but does not close it, and aml2 supplies the closing tag. The
            // two only form valid AML when concatenated in that order.
            string aml = @"<AML><Item action=""get"" type=""CAD""><config_id condition=""in"">{0}</config_id><Relationships><Item action=""get"" type=""CADFiles""></Item></Relationships></Item>";
            var configSb = new StringBuilder();
            string aml2 = @"<Item action=""get"" type=""Part""><config_id condition=""in"">{0}</config_id></Item></AML>";
            var partSb = new StringBuilder();
            string temp = "";

            temp = project.ECAD_RelItemConfigId;
            configSb.AppendFormat("'{0}'", EscapeAmlInValue(temp));

            temp = project.SchematicCADDoc.ECAD_RelItemConfigId;
            configSb.AppendFormat(",'{0}'", EscapeAmlInValue(temp));

            temp = project.PCBCADDoc.ECAD_RelItemConfigId;
            configSb.AppendFormat(",'{0}'", EscapeAmlInValue(temp));

            temp = project.FabricationCADDoc.ECAD_RelItemConfigId;
            configSb.AppendFormat(",'{0}'", EscapeAmlInValue(temp));


            // i counts assemblies so that only the first Part entry is written without a leading
            // comma.
            int i = 0;
            foreach (AssemblyCADDoc asmCad in project.AssemblyCADDocList)
            {
                i++;
                temp = asmCad.ECAD_RelItemConfigId;
                configSb.AppendFormat(",'{0}'", EscapeAmlInValue(temp));

                AssemblyPart asm = asmCad.AssemblyPart;
                temp = asm.ECAD_RelItemConfigId;
                partSb.AppendFormat((i == 1) ? "'{0}'" : ",'{0}'", EscapeAmlInValue(temp));


                temp = asm.SchematicPart.ECAD_RelItemConfigId;
                partSb.AppendFormat(",'{0}'", EscapeAmlInValue(temp));

                // The shared schematic and bare board parts add the same config ids again for
                // every assembly.
                temp = asm.BareBoardPart.ECAD_RelItemConfigId;
                partSb.AppendFormat(",'{0}'", EscapeAmlInValue(temp));
 
            }

            aml = string.Format(aml, configSb.ToString());
            aml2 = string.Format(aml2, partSb.ToString());

            

            Aras.IOM.Innovator innovator = Utils.InnovatorInst;
            Aras.IOM.Item existItems = innovator.applyAML(aml+aml2);

            // A server error aborts with a localized message, and no node is updated.
            if(Utils.IsErrorItem(existItems))
            {
                string msg = Utils.GetString("PLMRegistraionFailed");

                throw new Exception(msg);
            }
 
            // Each node passes its own config id. UpdateAssotiatedItem falls back to item id and
            // then item number when the config id finds nothing.
            UpdateAssotiatedItem(existItems,project, project.ECAD_RelItemConfigId);
            UpdateAssotiatedItem(existItems, project.SchematicCADDoc, project.SchematicCADDoc.ECAD_RelItemConfigId);
            UpdateAssotiatedItem(existItems, project.PCBCADDoc, project.PCBCADDoc.ECAD_RelItemConfigId);
            UpdateAssotiatedItem(existItems, project.FabricationCADDoc, project.FabricationCADDoc.ECAD_RelItemConfigId);

            foreach (AssemblyCADDoc asmCad in project.AssemblyCADDocList)
            {

                AssemblyPart asm = asmCad.AssemblyPart;

                UpdateAssotiatedItem(existItems, asmCad, asmCad.ECAD_RelItemConfigId);
                UpdateAssotiatedItem(existItems, asm, asm.ECAD_RelItemConfigId);
                UpdateAssotiatedItem(existItems, asm.BareBoardPart, asm.BareBoardPart.ECAD_RelItemConfigId);
                UpdateAssotiatedItem(existItems, asm.SchematicPart, asm.SchematicPart.ECAD_RelItemConfigId);
            }

        }

        /// <summary>
        /// Compares each property marked BOMCheck in the part metadata settings. The PLM value is
        /// read from the BOM Instance item, with a missing property read as empty, and the CAD
        /// value from the mapped component parameter. Mismatches are recorded in
        /// comp.propsDataList, which is cleared first, and the result is true only when none
        /// differ.
        /// </summary>
        private static bool CheckProperties(Item relItem, ComponentPart comp)
        {
            bool ret = true;
            comp.propsDataList.Clear();

            PLMPartMetadataSettings settings = Preferences.GetPLMPartMetadataSettings();
            List<string> properties = settings.GetPartPropertyList();

            foreach (string propName in properties)
            {
                PLMPartMetadata propInfo = settings.GetDataForPartProperty(propName);
                if (propInfo.BOMCheck)
                {
                    string plmValue = relItem.getProperty(propName, "");
                    string cadValue = comp.ECAD_GetParam(propInfo.ECADComponentProperty);

                    // The comparison ignores case, so 10k on the server and 10K in CAD count as
                    // equal.
                    if (string.Compare(plmValue, cadValue, true) != 0)
                    {
                        ComponentPart.PropsData propsData = new ComponentPart.PropsData();
                        propsData.propName = propName;
                        propsData.cadValue = cadValue;
                        propsData.plmValue = plmValue;
                        comp.propsDataList.Add(propsData);
                        ret = false;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Applies the same BOMCheck comparison to two components and returns the differences
        /// without touching either component's propsDataList. In each entry cadValue holds comp1's
        /// value and plmValue holds comp2's.
        /// </summary>
        public static List<ComponentPart.PropsData> CompareComParts(ComponentPart comp1, ComponentPart comp2)
        {
            List<ComponentPart.PropsData> retList = new List<ComponentPart.PropsData>();

            PLMPartMetadataSettings settings = Preferences.GetPLMPartMetadataSettings();
            List<string> properties = settings.GetPartPropertyList();

            foreach (string propName in properties)
            {
                PLMPartMetadata propInfo = settings.GetDataForPartProperty(propName);
                if (propInfo.BOMCheck)
                {
                    string comp1Value = comp1.ECAD_GetParam(propInfo.ECADComponentProperty);
                    string comp2Value = comp2.ECAD_GetParam(propInfo.ECADComponentProperty);

                    if (string.Compare(comp1Value, comp2Value, true) != 0)
                    {
                        ComponentPart.PropsData propsData = new ComponentPart.PropsData();
                        propsData.propName = propName;
                        propsData.cadValue = comp1Value;
                        propsData.plmValue = comp2Value;
                        retList.Add(propsData);
                    }
                }
            }

            return retList;
        }

        /// <summary>
        /// Looks up the node's server item in the response by config_id, then by id attribute, then
        /// by item_number, and the first lookup with a hit wins. When none matches, ArasItem is
        /// left as it was.
        /// </summary>
        private static void UpdateAssotiatedItem(Item item, PLMItem assotiatedItem, string configId = "")
        {
            // An empty configId argument falls back to the config id the wrapper already holds.
            if (configId == "")
                configId = assotiatedItem.PLMConfigId;

            if (!string.IsNullOrEmpty(configId))
            {
                Aras.IOM.Item aItem = item.getItemsByXPath("//Item[config_id='" + configId + "']");
                if (aItem.getItemCount() > 0)
                {
                    aItem = aItem.getItemByIndex(0);
                    assotiatedItem.ArasItem = aItem;
                    return;
                }
            }

            string itemId = assotiatedItem.PLMItemId;
            if(!string.IsNullOrEmpty(itemId))
            {
                Aras.IOM.Item aItem = item.getItemsByXPath("//Item[@id='" + itemId + "']");
                if (aItem.getItemCount() > 0)
                {
                    aItem = aItem.getItemByIndex(0);
                    assotiatedItem.ArasItem = aItem;
                    return;
                }
            }

            string itemNumber = assotiatedItem.PLMItemNumber;
            if (!string.IsNullOrEmpty(itemNumber))
            {
                Aras.IOM.Item aItem = item.getItemsByXPath("//Item[item_number='" + itemNumber + "']");
                if (aItem.getItemCount()>0)
                {
                    aItem = aItem.getItemByIndex(0);
                    assotiatedItem.ArasItem = aItem;
                }
            }
        }

        /// <summary>
        /// Requires exactly one CAD item with that config id; zero or several give an empty list,
        /// as does an error at either request. The single item's id then fetches all its versions,
        /// each wrapped as a PLMItem.
        /// </summary>
        public static List<PLMItem> GetAllCADVersion(string configId)
        { 
           List<PLMItem> cadPartItemVersions = new List<PLMItem>();

           string aml = @"<AML><Item action=""get"" type=""CAD""><config_id>{0}</config_id></Item></AML>";
           aml = string.Format(aml, EscapeAml(configId));

           //applying AML
           Item queryRes = Utils.InnovatorInst.applyAML(aml);
           if (Utils.IsErrorItem(queryRes))
               return cadPartItemVersions;

           Item existItems = queryRes.getItemsByXPath("//Item[@type='CAD']");
           if (existItems.getItemCount() != 1)
               return cadPartItemVersions;

           Item activeItem = existItems.getItemByIndex(0);


           aml = @"<AML><Item action=""getItemAllVersions"" type=""CAD"" id=""{0}""></Item></AML>";
           aml = string.Format(aml, activeItem.getID());

           //applying AML
           queryRes = Utils.InnovatorInst.applyAML(aml);
           if (Utils.IsErrorItem(queryRes))
               return cadPartItemVersions;

           existItems = queryRes.getItemsByXPath("//Item[@type='CAD']");

           for (int i = 0; i < existItems.getItemCount(); i++)
           {
               //Holds 0-based indexes.
               activeItem = existItems.getItemByIndex(i);

               cadPartItemVersions.Add(new PLMItem(activeItem));
           }

           return cadPartItemVersions;
        }

        /// <summary>
        /// Holds the name, label and sort order of one visible CADFiles property.
        /// </summary>
        public class CADFileProp
        {
            public string name;
            public string label;
            public int sortOrder;

        }
        /// <summary>
        /// Shared across all calls and filled by the first call that finds at least one named
        /// property. While it stays empty, each call queries the server again.
        /// </summary>
        private static List<CADFileProp> cadFileProps = new List<CADFileProp>();

        /// <summary>
        /// Asks for the properties of the CADFiles item type that are visible in both hidden flags.
        /// Entries with an empty name are dropped, and the rest are sorted by sort_order before
        /// being cached.
        /// </summary>
        public static List<CADFileProp> GetCADFileProps()
        {
            if (cadFileProps.Count > 0)
                return cadFileProps;

            string aml = "<AML>" +
                            "<Item action=\"get\" type=\"ItemType\">" +
                                "<name>CADFiles</name>" +
                                "<Relationships>" +
                                    "<Item action=\"get\" type=\"Property\" select=\"name,label,sort_order\">" +
                                        "<is_hidden>0</is_hidden>" +
                                        "<is_hidden2>0</is_hidden2>" +
                                    "</Item>" +
                                "</Relationships>" +
                            "</Item>" +
                        "</AML>";
 
            Item qItem = Utils.InnovatorInst.applyAML(aml);
            Utils.IsErrorItem(qItem,true);


            Item existItems = qItem.getItemsByXPath("//Item[@type='Property']");
            for (int i = 0; i < existItems.getItemCount(); i++)
            {
                Item activeItem = existItems.getItemByIndex(i);


                var fileProp = new CADFileProp();

                fileProp.name = activeItem.getProperty("name","");
                fileProp.label = activeItem.getProperty("label", "");
                // An empty or non-numeric sort_order counts as 0.
                int.TryParse(activeItem.getProperty("sort_order", ""), out fileProp.sortOrder);

                if (fileProp.name != "")
                {
                    cadFileProps.Add(fileProp);
                }
            }
            
            // List.Sort is not stable, so properties with equal sort_order, including those
            // counted as 0, may come out in any order.
            cadFileProps.Sort(((CADFileProp a, CADFileProp b) => { return a.sortOrder - b.sortOrder; }));

            return cadFileProps;
        }

        /// <summary>
        /// Accepts only CAD items and throws for any other type. Fetches the item by id with its
        /// CADFiles relationships and wraps each relationship item as a PLMItem.
        /// </summary>
        public static List<PLMItem> GetAttachedCADFiles(PLMItem plmItem)
        {
            List<PLMItem> retFileItems = new List<PLMItem>(); 

            if (plmItem.PLMType != "CAD")
                throw new Exception("Wrong item type.");

            string aml = @"<AML>" +
                            @"<Item action=""get"" type=""CAD"" id=""{0}"">" +
                                "<Relationships>" +
                                    @"<Item action=""get"" type=""CADFiles"">"+
                                    "</Item>" +
                                "</Relationships>" +
                            "</Item>" +
                        "</AML>";
            aml = string.Format(aml, plmItem.PLMItemId);

            Item qItem = Utils.InnovatorInst.applyAML(aml);
            Utils.IsErrorItem(qItem,true);


            Item existItems = qItem.getItemsByXPath("//Item[@type='CADFiles']");
            for (int i = 0; i < existItems.getItemCount(); i++)
            {
                Item activeItem = existItems.getItemByIndex(i);

                var plmFileItem = new PLMItem(activeItem);
                retFileItems.Add(plmFileItem);

            }

            return retFileItems;
 

        }

        /// <summary>
        /// Flattens the item type's class structure into "group/class/subclass" paths. Only nodes
        /// at the third level give entries, so a path with two levels adds nothing. Each node must
        /// have a name attribute, or the lookup throws. An item type without a class structure
        /// gives an empty list.
        /// </summary>
        public static List<string> GetClassifications(string itemType)
        {
            List<string> ret = new List<string>();

            string aml = @"<AML><Item action=""get"" type=""ItemType"" select=""class_structure""><name>{0}</name></Item></AML>";
            string amlStr = string.Format(aml, EscapeAml(itemType));

            Item qItem = Utils.InnovatorInst.applyAML(amlStr);
            Utils.IsErrorItem(qItem, true);


            // Only the first ItemType in the response is read.
            Item existItems = qItem.getItemsByXPath("//Item[@type='ItemType']");

            Item activeItem = existItems.getItemByIndex(0);
            string xml = activeItem.getProperty("class_structure");
            if (string.IsNullOrEmpty(xml))
                return ret;
            
            var xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.LoadXml(xml);

            string baseName = @"{0}/{1}/{2}";

            // Structure group A with class B and subclass C gives the single entry A/B/C.
            foreach (System.Xml.XmlNode childNode in xmlDoc.DocumentElement.ChildNodes)
            {
                string gName = childNode.Attributes["name"].Value;
                foreach (System.Xml.XmlNode subChildNode in childNode.ChildNodes)
                {
                    string cName = subChildNode.Attributes["name"].Value;
                    foreach (System.Xml.XmlNode sCNode in subChildNode.ChildNodes)
                    {
                        string sCName = sCNode.Attributes["name"].Value;
                        ret.Add(string.Format(baseName,gName,cName,sCName));
                    }
                }
            }


            return ret;
        }

        /// <summary>
        /// Edits the item's cad_pdm property to the escaped vault item name. The edited item
        /// returned by the server then replaces ArasItem, so later reads see the new state.
        /// </summary>
        public static void LinkVaultItem(PLMItem plmItem, string vaultItemName)
        {
            string aml = @"<AML><Item type=""{0}"" id = ""{1}"" action=""edit""><cad_pdm>{2}</cad_pdm></Item></AML>";
            aml = string.Format(aml, plmItem.PLMType, plmItem.PLMItemId, EscapeAml(vaultItemName));

            Item resItem = Utils.InnovatorInst.applyAML(aml);
            Utils.IsErrorItem(resItem, true);

            Item rlsItem = resItem.getItemsByXPath(string.Format("//Item[@type='{0}']", plmItem.PLMType));
            if (resItem.getItemCount() > 0)
            {
                plmItem.ArasItem = rlsItem.getItemByIndex(0);

            }

        }

        /// <summary>
        /// Turns the difference between each node's wanted and current lock state into lock and
        /// unlock actions. All of them are sent in one AML request; a refused one throws with the
        /// server's message.
        /// </summary>
        public static void LockCADPartItems(ProjectCADDoc project)
        {
            List<string> AMLlockPart = new List<string>();
            List<string> AMLunlockPart = new List<string>();

            List<string> AMLlockCad = new List<string>();
            List<string> AMLunlockCad = new List<string>();

            // A node whose wanted and current states agree adds no action.
            if (project.PLMWillLocked && !project.PLMIsLocked)
                AMLlockCad.Add(project.PLMItemId);
    
            if (!project.PLMWillLocked && project.PLMIsLocked)
                AMLunlockCad.Add(project.PLMItemId);

            if (project.SchematicCADDoc.PLMWillLocked && !project.SchematicCADDoc.PLMIsLocked)
                AMLlockCad.Add(project.SchematicCADDoc.PLMItemId);

            if (!project.SchematicCADDoc.PLMWillLocked && project.SchematicCADDoc.PLMIsLocked)
                AMLunlockCad.Add(project.SchematicCADDoc.PLMItemId);

            if (project.PCBCADDoc.PLMWillLocked && !project.PCBCADDoc.PLMIsLocked)
                AMLlockCad.Add(project.PCBCADDoc.PLMItemId);

            if (!project.PCBCADDoc.PLMWillLocked && project.PCBCADDoc.PLMIsLocked)
                AMLunlockCad.Add(project.PCBCADDoc.PLMItemId);

            if (project.FabricationCADDoc.PLMWillLocked && !project.FabricationCADDoc.PLMIsLocked )
                AMLlockCad.Add(project.FabricationCADDoc.PLMItemId);

            if (!project.FabricationCADDoc.PLMWillLocked && project.FabricationCADDoc.PLMIsLocked )
                AMLunlockCad.Add(project.FabricationCADDoc.PLMItemId);
            
            bool first = true;
            foreach (AssemblyCADDoc asmCAD in project.AssemblyCADDocList)
            {
                if (asmCAD.PLMWillLocked && !asmCAD.PLMIsLocked)
                    AMLlockCad.Add(asmCAD.PLMItemId);

                if (!asmCAD.PLMWillLocked && asmCAD.PLMIsLocked)
                    AMLunlockCad.Add(asmCAD.PLMItemId);
                
                AssemblyPart asmPart = asmCAD.AssemblyPart;
                if (asmPart.PLMWillLocked && !asmPart.PLMIsLocked)
                    AMLlockPart.Add(asmPart.PLMItemId);

                if (!asmPart.PLMWillLocked && asmPart.PLMIsLocked)
                    AMLunlockPart.Add(asmPart.PLMItemId);
    
                // The bare board and schematic parts are the same objects in every assembly, as
                // GetAssemlies builds them. Handling them on the first assembly only avoids
                // sending the same lock or unlock action twice.
                if(first)
                {
                    first =false;
                    if (asmPart.BareBoardPart.PLMWillLocked && !asmPart.BareBoardPart.PLMIsLocked)
                        AMLlockPart.Add(asmPart.BareBoardPart.PLMItemId);
                    
                    if (!asmPart.BareBoardPart.PLMWillLocked && asmPart.BareBoardPart.PLMIsLocked)
                        AMLunlockPart.Add(asmPart.BareBoardPart.PLMItemId);

                    if (asmPart.SchematicPart.PLMWillLocked && !asmPart.SchematicPart.PLMIsLocked)
                        AMLlockPart.Add(asmPart.SchematicPart.PLMItemId);

                    if (!asmPart.SchematicPart.PLMWillLocked && asmPart.SchematicPart.PLMIsLocked)
                        AMLunlockPart.Add(asmPart.SchematicPart.PLMItemId);
 
                }

            }

            // Actions are written in a fixed order: Part locks, Part unlocks, CAD locks, then CAD
            // unlocks. With nothing to change, an empty AML request is still sent.
            string aml = "<AML>";
            if (AMLlockPart.Count > 0)
                aml += AMLlockPart.Join("", @"<Item action=""lock"" type=""Part"" id=""", @"""></Item>");

            if (AMLunlockPart.Count > 0)
                aml += AMLunlockPart.Join("", @"<Item action=""unlock"" type=""Part"" id=""", @"""></Item>");

            if (AMLlockCad.Count > 0)
                aml += AMLlockCad.Join("", @"<Item action=""lock"" type=""CAD"" id=""", @"""></Item>");

            if (AMLunlockCad.Count > 0)
                aml += AMLunlockCad.Join("", @"<Item action=""unlock"" type=""CAD"" id=""", @"""></Item>");

            aml += "</AML>";

            Utils.IsErrorItem(Utils.InnovatorInst.applyAML(aml), true);

        }

        /// <summary>
        /// SecurityElement.Escape turns the XML special characters, including both quote kinds,
        /// into entities. A null value stays null.
        /// </summary>
        private static string EscapeAml(string value)
        {
            if (value == null)
                return null;

            return System.Security.SecurityElement.Escape(value);
        }

        /// <summary>
        /// Quotes a value for an XPath expression: O'Ring becomes "O'Ring", and a value holding both
        /// kinds of quote becomes a concat() of its pieces.
        /// </summary>
        private static string XPathLiteral(string value)
        {
            // value must not be null, because Contains would throw.
            if (!value.Contains("'"))
                return "'" + value + "'";
            if (!value.Contains("\""))
                return "\"" + value + "\"";
            // a'b"c becomes concat('a',"'",'b"c'), so each apostrophe is produced by a piece
            // quoted with double quotes.
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

        /// <summary>
        /// Doubles each apostrophe and then XML-escapes the result: O'Ring becomes O''Ring and then
        /// O&amp;apos;&amp;apos;Ring. The doubling keeps the value inside the single-quoted entries
        /// of an in-list.
        /// </summary>
        private static string EscapeAmlInValue(string value)
        {
            if (value == null)
                return null;

            return EscapeAml(value.Replace("'", "''"));
        }
    }
}
