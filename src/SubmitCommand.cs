/*
 * Submits an ECAD project's release to an Aras Innovator PLM server. The static Do method checks
 * the license and the project's registration, builds a PLM structure through DataManager, and
 * stops if linked PLM parts are locked or differ. It then sends one AML batch that adds parts,
 * Part BOM links and BOM Instances, recounts Part BOM quantities and designators, and records each
 * component's BOM link. Next it collects the generated outputs and a zip of the project folder and
 * attaches them to every CAD document whose release configuration matches the output folder's
 * configuration name. Each such document is checked in through a CheckinManager whose event
 * handlers write to a static log and a completion flag that CheckIn polls. All state is static and
 * shared, and lastItem keeps the last document checked in for UpdateLifeCycleState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Aras.IOM;
using WelneZo.PLM_Structure;
using Microsoft.Win32;
using Aras.IOME;
using Aras.IOME.ConflictDetection;
using WelneZo;
using System.Windows.Forms;
using Ionic.Zip;

namespace WelneZo
{
    /// <summary>
    /// Has only static members, so every submit shares the fields below and a later submit
    /// overwrites what an earlier one left in them.
    /// </summary>
    class SubmitCommand
    {
        /// <summary>
        /// UploadFiles sets this after each check-in returns, so after a submit it holds the
        /// document checked in last, with assemblies coming last. It stays null until the first
        /// upload, and UpdateLifeCycleState then does nothing.
        /// </summary>
        private static PLMItem lastItem;
        /// <summary>
        /// CheckIn replaces this with a new factory on every call.
        /// </summary>
        private static IomFactory factory;
        /// <summary>
        /// The manager of the most recent check-in. It is kept so the next CheckIn can detach this
        /// manager's event handlers before it creates a new one.
        /// </summary>
        private static CheckinManager checkin;

        /// <summary>
        /// Every check-in event handler adds its lines here, each with a short time stamp. The
        /// builder lives as long as the type, and nothing in this class clears it.
        /// </summary>
        public static StringBuilder log = new StringBuilder();
        /// <summary>
        /// CheckIn sets this to false just before the asynchronous check-in starts. Only
        /// CheckinCompletedHandler sets it to true, and only when the check-in was neither
        /// cancelled nor failed.
        /// </summary>
        public static bool checkInFinished = false;

        /// <summary>
        /// Runs the whole submit in a fixed order and reports the outcome in a message box. It
        /// returns true after completion. It returns false when the license check fails, when a
        /// CancelException is thrown, or when any step throws, and in that last case it shows the
        /// exception's message. Server changes made before a failure are not undone. outPathes
        /// supplies the configuration name and, when its first entry is non-empty, the folders
        /// searched for generated files.
        /// </summary>
        public static bool Do(EDP.IProject releaseDataProject, DXP.IULB_ItemRevision item, List<string> outPathes)
        {
            try
            {
                if (!Utils.IsLicenseValid())
                {
                    string msg = Utils.GetString("LicenseError");
                    Utils.ShowMessage(msg);
                    return false;
                }
                // The configuration name is the name of the first non-empty output folder's
                // parent, so outPathes must hold at least one.
                string configName = GetConfigName(outPathes);
                // An unregistered project stops the submit before any PLM structure is built. The
                // exception reaches the general catch below, which shows its text.
                if (!DataManager.IsRegistered(releaseDataProject))
                {
                    throw new Exception(Utils.GetString("NotRegisteredProject"));
                }
                // The calls below all work on this project object and depend on their order.
                // Statuses, BOM components, their PLM existence and the structure check must be
                // filled in before StateRespond reads the locked and differing flags. SubmitBOM
                // then uses the same flags to choose what to add.
                ProjectCADDoc project = DataManager.CreatePLMStructure(releaseDataProject);
                DataManager.UpdateStatuses(project);
                DataManager.CollectBOMComponents(project);
                DataManager.CheckBOMComponentsInPLM(project);
                DataManager.CheckBOMStructrue(project);
                StateRespond(project);
                // BOM additions are applied before the Part BOM recount, so the recount includes
                // the instances added here.
                SubmitBOM(project);
                UpdatePartBOMPropsInPLM(project);
                UpdateCompBomInstanceProps(project);
                List<GeneratedFile> genFiles = CollectGeneratedFiles(project, outPathes);
                // The ECAD file list comes from the workspace's focused project, not from
                // releaseDataProject.
                List<ECADFile> ecadFiles = CollectECADFiles();
                // For an item revision with HRID H, the zip file is named "itemH.zip"; without a
                // revision it is "item.zip".
                string itemName = "item";
                if (item != null)
                {
                    itemName += item.GetHRID();
                }
                ZipFiles zipFiles = CreateZipFile(project, itemName);
                // Attaching must come before the baseline step and UploadFiles, because both read
                // each document's ZipFiles and GeneratedFiles.
                AttachFiles(project, genFiles, zipFiles, configName);
                // The baseline dialog opens only when the schematic or PCB document belongs to
                // this configuration. Fabrication and assembly documents upload without it.
                if (project.SchematicCADDoc.ECAD_RelConfig == configName || project.PCBCADDoc.ECAD_RelConfig == configName)
                {
                    // ShowDialog blocks until the form closes, and the Overwrite flags read next
                    // are the values the form left.
                    BaseLineForm baseLineForm = new BaseLineForm(project, configName);
                    baseLineForm.ShowDialog();
                    // When a document is not to be overwritten, a new generation is created first.
                    // DeleteFiles then runs with the id the document reports after
                    // CreateNewGeneration replaced its ArasItem.
                    if (!project.SchematicCADDoc.Overwrite && project.SchematicCADDoc.ECAD_RelConfig == configName)
                    {
                        CreateNewGeneration(project.SchematicCADDoc);
                        DeleteFiles(project.SchematicCADDoc);
                    }
                    if (!project.PCBCADDoc.Overwrite && project.PCBCADDoc.ECAD_RelConfig == configName)
                    {
                        CreateNewGeneration(project.PCBCADDoc);
                        DeleteFiles(project.PCBCADDoc);
                    }
                }
                // Uploads run after any new generation exists, so each check-in targets the item
                // the document holds at this point.
                UploadFiles(project, configName);
                // Without an item revision there is no vault item to store or link.
                if (item != null)
                {
                    // Stored on the project before FlushParams, so it is written along with the
                    // other values.
                    project.ECAD_RelVaultItemId = item.GetHRID();
                    LinkVaultItem(project, configName, item.GetHRID());
                }
                // Runs after every step that sets project or component values, such as the vault
                // item id, ECAD_PLM_BOM and UnassignedToPLM. It is the last server-facing call on
                // the success path.
                project.FlushParams();
                Utils.ShowMessage(Utils.GetString("SubmitCompleted"));
            }
            catch (CancelException)
            {
                // A CancelException shows its own localized message here instead of the exception
                // text that the general catch below would show.
                Utils.ShowMessage(Utils.GetString("SubmitCancelled"));
                return false;
            }
            catch (Exception ex)
            {
                Utils.ShowMessage(ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Public follow-up to a submit. It fetches the last checked-in document from the server by
        /// type and id, then applies a new item of that type, created with the action named in the
        /// newItem call, whose item property points at the fetched document. Before any upload it
        /// returns without contacting the server.
        /// </summary>
        public static void UpdateLifeCycleState()
        {
            if (lastItem == null)
            {
                return;
            }
            Item aras = Utils.InnovatorInst.getItemById(lastItem.PLMType, lastItem.PLMItemId);
            Item trigger = Utils.InnovatorInst.newItem(lastItem.PLMType, "AC_ECOTrigger");
            trigger.setPropertyItem("item", aras);
            trigger.apply();
        }

        /// <summary>
        /// Walks every component of every assembly and throws before anything is sent if a
        /// component that exists in PLM is locked there or has properties that differ from its PLM
        /// copy. Locked parts take precedence and are listed by PLM name, one "- name" line each.
        /// Differing parts only raise a general message without names. Components not in PLM are
        /// not checked.
        /// </summary>
        private static void StateRespond(ProjectCADDoc project)
        {
            StringBuilder lockedParts = new StringBuilder();
            StringBuilder differingParts = new StringBuilder();
            foreach (AssemblyCADDoc assemblyCADDoc in project.AssemblyCADDocList)
            {
                AssemblyPart assemblyPart = assemblyCADDoc.AssemblyPart;
                foreach (List<ComponentPart> componentList in assemblyPart.ComponentPartDic.Values)
                {
                    foreach (ComponentPart componentPart in componentList)
                    {
                        if (componentPart.ExistInPLM && componentPart.PLMIsLocked)
                        {
                            lockedParts.AppendLine("- " + componentPart.PLMName);
                        }
                        if (!componentPart.HasSamePLMProperties && componentPart.ExistInPLM)
                        {
                            differingParts.AppendLine("- " + componentPart.PLMName);
                        }
                    }
                }
            }
            if (lockedParts.Length > 0)
            {
                string msg = Utils.GetString("PLMVaultCantBeUpdated");
                // String.Format places the collected lines after the localized text and a newline.
                throw new Exception(String.Format(msg + "\n {0}", lockedParts.ToString()));
            }
            if (differingParts.Length > 0)
            {
                string msg2 = Utils.GetString("PLMVaultCantBeUpdated2");
				throw new Exception(msg2);
            }
        }


        /// <summary>
        /// Builds one AML document holding all additions and applies it in a single call, throwing
        /// if the server answers with an error. A Part is added for a component that is not in PLM
        /// when auto-create is on. A Part BOM from the assembly part to the part is added when the
        /// part is new in this batch, or exists but is not yet linked to the assembly. A BOM
        /// Instance with the component's position, designator, rotation and layer goes under that
        /// Part BOM.
        /// </summary>
        private static void SubmitBOM(ProjectCADDoc project)
        {                 
            // {0} is the new item id, {1} the part number, and {2} the component's reference
            // designator, used as the part's name.
            string addPartItemTmpl = "<Item action=\"add\" type=\"Part\" id=\"{0}\"><item_number>{1}</item_number><name>{2}</name></Item>";
            // {0} is a new relationship id. The source is found by a nested get on the assembly
            // part's config id, and the related part by a nested get on the item number, not by
            // ids held here.
            string addPartBOMItemTmpl = "<Item id=\"{0}\" action=\"add\" type=\"Part BOM\"><source_id><Item type=\"Part\" action=\"get\" ><config_id>{1}</config_id></Item></source_id><related_id><Item type=\"Part\" action=\"get\"><item_number>{2}</item_number></Item></related_id></Item>";
            // The placeholders are out of order. {0} is the parent Part BOM id, {7} the instance
            // id, taken from the component's existing BOM instance item, and {8} the component's
            // unique CAD id.
            string addBOMInstanceTmpl = "<Item type=\"BOM Instance\" action=\"add\" id=\"{7}\"><source_id>{0}</source_id><x>{1}</x><y>{2}</y><z>{3}</z><reference_designator>{4}</reference_designator><angle>{5}</angle><side>{6}</side><cad_comp_id>{8}</cad_comp_id></Item>";
            StringBuilder queryAMLBuilder = new StringBuilder();
            GeneralSettings preferences = Preferences.GetGeneralSettings();
            // When this is false, components not in PLM get no Part, no Part BOM and no BOM
            // Instance, because the later checks require the part number to be in uniqueParts.
            bool autoCreate = preferences.IsAutoCreateMissingPLMBOMParts();
            // Spans all assemblies, so a new part number used by several assemblies is added as a
            // Part only once, while each assembly's list still gets its own Part BOM for it.
            Dictionary<string, string> uniqueParts = new Dictionary<string, string>(); //key - part number, value - id
            foreach (AssemblyCADDoc assemblyCADDoc in project.AssemblyCADDocList)
            {
                AssemblyPart assemblyPart = assemblyCADDoc.AssemblyPart;
                foreach (List<ComponentPart> componentList in assemblyPart.ComponentPartDic.Values)
                {
                    // Reset for each component list. It maps a part number to the Part BOM id
                    // created for it in this list, and it holds only ids created in this batch.
                    // For example, part A, new and used at R1 and R2, gives one Part, one Part BOM
                    // and two BOM Instances under it.
                    var uniqueCompParts = new Dictionary<string, string>();
                    foreach (ComponentPart componentPart in componentList)
                    {
						// Checked first for each component, so a single component without a part
						// number aborts the whole batch before anything is applied.
						if (string.IsNullOrEmpty(componentPart.ECAD_RelPartNumber))
						{
							throw new Exception("The component doesn't contain a related PLM part number.");
						}
                        if (!componentPart.ExistInPLM)
                        {
                            //adding new part
                            if (autoCreate && !uniqueParts.ContainsKey(componentPart.ECAD_RelPartNumber))
                            {
                                // A temporary client-side id keys the new part in uniqueParts, so
                                // later components and assemblies with the same number do not add
                                // it again.
                                string tempPartId = Utils.InnovatorInst.getNewID();
                                queryAMLBuilder.Append(string.Format(addPartItemTmpl, tempPartId, EscapeXml(componentPart.ECAD_RelPartNumber), EscapeXml(componentPart.ECAD_RefDes)));
                                uniqueParts.Add(componentPart.ECAD_RelPartNumber, tempPartId);
                            }
                        }
                        // adding parts to BOM
                        if (!componentPart.ExistInPLM && !uniqueCompParts.ContainsKey(componentPart.ECAD_RelPartNumber) && uniqueParts.ContainsKey(componentPart.ECAD_RelPartNumber))
                        {
                            // Reached only when the part number is in uniqueParts, which requires
                            // auto-create, and has not yet had a Part BOM in this list.
                            string createPartBOM_Part_ID = Utils.InnovatorInst.getNewID();
                            queryAMLBuilder.Append(string.Format(
                                addPartBOMItemTmpl
                                , createPartBOM_Part_ID
                                , EscapeXml(assemblyPart.ECAD_RelItemConfigId)
                                , EscapeXml(componentPart.ECAD_RelPartNumber)
                            ));
                            uniqueCompParts.Add(componentPart.ECAD_RelPartNumber, createPartBOM_Part_ID); //temporary put new parts BOM ID here
                        }
                        //adding existig parts to BOM
                        if (componentPart.ExistInPLM && !componentPart.ConnectedToPLMAsm && !uniqueCompParts.ContainsKey(componentPart.ECAD_RelPartNumber))
                        {
                            // A part already in PLM but not linked to this assembly gets one Part
                            // BOM per list. Parts already connected to the assembly are skipped
                            // here and in the instance step below.
                            string createPartBOM_Part_ID = Utils.InnovatorInst.getNewID();
                            queryAMLBuilder.Append(string.Format(
                                addPartBOMItemTmpl
                                , createPartBOM_Part_ID
                                , EscapeXml(assemblyPart.ECAD_RelItemConfigId)
                                , EscapeXml(componentPart.ECAD_RelPartNumber)
                            ));
                            uniqueCompParts.Add(componentPart.ECAD_RelPartNumber, createPartBOM_Part_ID); //temporary put new parts BOM ID here
                        }
                        //Adding instance
                        if (!componentPart.ConnectedToPLMAsm && uniqueCompParts.ContainsKey(componentPart.ECAD_RelPartNumber))
                        {
                            // Instances are added only under Part BOMs created in this batch. A
                            // component whose part was not added, for example because auto-create
                            // is off, adds no instance.
                            string partBOM_ID = uniqueCompParts[componentPart.ECAD_RelPartNumber];
                            // The instance is created with the id the component's
                            // PLM_BOMInstanceItem already carries, so UpdateCompBomInstanceProps
                            // can later find it by that id.
                            string bomInstanceId = componentPart.PLM_BOMInstanceItem.PLMItemId;
                            queryAMLBuilder.Append(string.Format
                            (
                                addBOMInstanceTmpl
                                , partBOM_ID
                                , EscapeXml(componentPart.ECAD_X)
                                , EscapeXml(componentPart.ECAD_Y)
                                , EscapeXml(componentPart.ECAD_Z)
                                , EscapeXml(componentPart.ECAD_RefDes)
                                , EscapeXml(componentPart.ECAD_Rotation)
                                , EscapeXml(componentPart.ECAD_Layer)
                                , EscapeXml(bomInstanceId)
                                , EscapeXml(componentPart.ECAD_UniqId)
                            ));
                        }
                    }
                }
            }
            // If no component needed anything, the builder is empty and a bare AML envelope is
            // still applied.
            string queryAML = "<AML>" + queryAMLBuilder.ToString() + "</AML>";
            Item result = Utils.InnovatorInst.applyAML(queryAML);
            if (Utils.IsErrorItem(result, false))
            {
                throw new Exception(Utils.GetString("SubmitError"));
            }
        }

        /// <summary>
        /// Converts any value to text and escapes the XML special characters so it can sit inside
        /// an AML element. Convert.ToString turns null into an empty string.
        /// </summary>
        private static string EscapeXml(object value)
        {
            return System.Security.SecurityElement.Escape(Convert.ToString(value));
        }

        /// <summary>
        /// Queries every Part BOM whose source is one of the project's assembly parts and whose
        /// related part has one of the components' part numbers, together with their BOM Instances.
        /// It then sets each Part BOM's quantity to its instance count and its reference_designator
        /// to the joined designators of those instances. It returns without any server call when no
        /// assembly config id or part number was collected.
        /// </summary>
        private static void UpdatePartBOMPropsInPLM(ProjectCADDoc project)
        {
            HashSet<string> uniqueParts = new HashSet<string>(); //key - part number
            List<string> bomIds = new List<string>();
            foreach (AssemblyCADDoc assemblyCADDoc in project.AssemblyCADDocList)
            {
                foreach (List<ComponentPart> componentList in assemblyCADDoc.AssemblyPart.ComponentPartDic.Values)
                {
                    // Added once per component list, so an assembly's config id can appear more
                    // than once; repeated values in an "in" condition match the same items.
                    bomIds.Add(assemblyCADDoc.AssemblyPart.ECAD_RelItemConfigId);
                    foreach (ComponentPart componentPart in componentList)
                    {
                        // Apostrophes are doubled before XML escaping because the list values are
                        // joined with apostrophe arguments. For example, A'1 becomes A''1 and then
                        // A&apos;&apos;1.
                        string partNumber = System.Security.SecurityElement.Escape(componentPart.ECAD_RelPartNumber.Replace("'", "''"));
                        if (!uniqueParts.Contains(partNumber))
                        {
                            uniqueParts.Add(partNumber);
                        }
                    }
                }
            }
            string queryAMLTmpl = "<AML><Item type=\"Part BOM\" action=\"get\" ><source_id><Item type=\"Part\" action=\"get\"><config_id condition=\"in\">{0}</config_id></Item></source_id><related_id><Item type=\"Part\" action=\"get\"><item_number condition=\"in\">{1}</item_number></Item></related_id><Relationships><Item type=\"BOM Instance\" action=\"get\"></Item></Relationships></Item></AML>";
            string bomIdsAMLQueryList = Utils.Join(bomIds, ",", "'", "'");  //{0}
            string partIdAMLQueryList = Utils.Join(uniqueParts, ",", "'", "'");  //{1}
            if (uniqueParts.Count == 0 || bomIds.Count == 0)
            {
                return;
            }
            string queryAML = string.Format(queryAMLTmpl //building AML
                , bomIdsAMLQueryList
                , partIdAMLQueryList
                );
            Item result = Utils.InnovatorInst.applyAML(queryAML);
            if (Utils.IsErrorItem(result, false))
            {
                throw new Exception(Utils.GetString("Update Part BOM Props Error"));
            }
            StringBuilder editMLBuilder = new StringBuilder();
            String editPartBOMTmpl =
                "<Item type=\"Part BOM\" action=\"edit\" id=\"{0}\"><reference_designator>{1}</reference_designator><quantity>{2}</quantity></Item>";
            // The XPath covers the whole result, so every returned Part BOM is edited, including
            // ones that SubmitBOM did not create.
            Item partBomItems = result.getItemsByXPath("//Item[@type='Part BOM']");
            for (int i = 0; i < partBomItems.getItemCount(); i++) //adding xml for part bom edit
            {
                Item item = partBomItems.getItemByIndex(i);
                string id = item.getID();
                int quantity = 0;
                List<string> refDesignators = new List<string>();
                // Only instances nested under this Part BOM's Relationships count. For example,
                // instances C1, C2 and C5 give quantity 3 and those three designators joined with
                // commas.
                Item instances = result.getItemsByXPath("//Item[@id='" + id + "']//Relationships//Item[@type='BOM Instance']");
                for (int j = 0; j < instances.getItemCount(); j++)
                {
                    quantity += 1;
                    Item instance = instances.getItemByIndex(j);
                    string refDesignator = instance.getProperty("reference_designator");
                    refDesignators.Add(refDesignator);
                }
                editMLBuilder.AppendFormat(editPartBOMTmpl
                                            , item.getID()
                                            , EscapeXml(Utils.Join(refDesignators, ",", "", " "))
                                            , quantity.ToString());
            }
            // When no Part BOM came back, the builder is empty and a bare AML envelope is applied.
            string editML = "<AML>" + editMLBuilder.ToString() +"</AML>";
            result = Utils.InnovatorInst.applyAML(editML);
            if (Utils.IsErrorItem(result, false))
            {
                throw new Exception(Utils.GetString("Update Part BOM Props Error"));
            }
        }

        /// <summary>
        /// Fetches the BOM Instances whose ids the components carry. For each component whose id
        /// returns exactly one instance, it writes an ECAD_PLM_BOM value built from the part type,
        /// the assembly's variant and the part's PLM config id, and clears UnassignedToPLM. If no
        /// component exists, it returns before touching any flag.
        /// </summary>
        private static void UpdateCompBomInstanceProps(ProjectCADDoc project)
        {
            string queryAMLTmpl = "<AML><Item action=\"get\" type=\"BOM Instance\"><id condition=\"in\">{0}</id></Item></AML>";
            List<string> instanceIds = new List<string>();
            foreach (AssemblyCADDoc assemblyCADDoc in project.AssemblyCADDocList)
            {
                foreach (List<ComponentPart> componentList in assemblyCADDoc.AssemblyPart.ComponentPartDic.Values)
                {
                    foreach (ComponentPart componentPart in componentList)
                    {
                        // Every component's id is queried, including components that SubmitBOM
                        // skipped because they were already connected.
                        instanceIds.Add(componentPart.PLM_BOMInstanceItem.PLMItemId);
                    }
                }
            }
            if (instanceIds.Count == 0)
            {
                return;
            }
            string instanceIdsAMLQueryList = Utils.Join(instanceIds, ",", "'", "'");
            string queryAML = string.Format(queryAMLTmpl, instanceIdsAMLQueryList);
            Item result = Utils.InnovatorInst.applyAML(queryAML);
            if (Utils.IsErrorItem(result, false))
            {
                throw new Exception(Utils.GetString("SubmitError"));
            }
            foreach (AssemblyCADDoc assemblyCADDoc in project.AssemblyCADDocList)
            {
                foreach (List<ComponentPart> componentList in assemblyCADDoc.AssemblyPart.ComponentPartDic.Values)
                {
                    foreach (ComponentPart componentPart in componentList)
                    {
                        // Set to true first and cleared only on a single match, so an instance
                        // that is not found, or that matches twice, leaves the component marked
                        // unassigned.
                        componentPart.UnassignedToPLM = true;
                        Item instItem = result.getItemsByXPath("//Item[@id='" + componentPart.PLM_BOMInstanceItem.PLMItemId +"']");
                        if (instItem.getItemCount() == 1)
                        {
                            // Each PutSubParam call returns the string with one more named
                            // sub-parameter, so the three calls build the value step by step from
                            // empty.
                            string plmBomProperty = "";
							plmBomProperty = Utils.PutSubParam(plmBomProperty, "type", "Part");
							plmBomProperty = Utils.PutSubParam(plmBomProperty, "variant", assemblyCADDoc.ECAD_RelVariant);
							plmBomProperty = Utils.PutSubParam(plmBomProperty, "id", componentPart.PLMConfigId);
							componentPart.ECAD_PLM_BOM = plmBomProperty;
                            componentPart.UnassignedToPLM = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only the first entry decides the source. An empty first path takes the project's
        /// generated documents and output jobs; any other value searches all listed folders.
        /// </summary>
        private static List<GeneratedFile> CollectGeneratedFiles(ProjectCADDoc project, List<string> outFolders)
        {
            List<GeneratedFile> result = new List<GeneratedFile>();
            if (String.IsNullOrEmpty(outFolders[0]))
            {
                result = GetGeneratedFilesFromProject(project);
            }
            else
            {
                result = GetGeneratedFilesFromOutFolder(project, outFolders);
            }
            return result;
        }

        /// <summary>
        /// Every file under each existing folder, searched recursively, becomes one GeneratedFile.
        /// Each is tagged with the variant the project maps to this configuration name, or an empty
        /// variant when there is none. Folders that do not exist are skipped.
        /// </summary>
        private static List<GeneratedFile> GetGeneratedFilesFromOutFolder(ProjectCADDoc project, List<string> outFolders)
        {
            List<GeneratedFile> result = new List<GeneratedFile>();
            string configName = GetConfigName(outFolders);
            string variantName = "";
            Dictionary<string, string> configVariants = DataManager.GetConfigsAndVariants(project.AltProject);
            if (configVariants.ContainsKey(configName))
            {
                variantName = configVariants[configName];
            }
            List<string> generatedFiles = new List<string>();
            foreach (string outFolder in outFolders)
            {
                if (System.IO.Directory.Exists(outFolder))
                {
                    string[] resultPathes = System.IO.Directory.GetFiles(outFolder, "*", System.IO.SearchOption.AllDirectories);
                    generatedFiles.AddRange(resultPathes);
                }
            }
            for (int i = 0; i < generatedFiles.Count(); i++)
            {
                string filePath = generatedFiles[i];
                GeneratedFile genFile = new GeneratedFile();
                // The kind is taken from the project only when the helper returns a document for
                // the path; otherwise it stays empty.
                EDP.IDocument projectDoc = EDP.IProjectHelper.DM_GetDocumentFromPath(project.AltProject, filePath);
                genFile.VariantName = variantName;
                genFile.OutputDescription = "";
                genFile.OutputName = "";
                genFile.Kind = (projectDoc != null) ? projectDoc.DM_DocumentKind() : "";
                genFile.FilePath = filePath;
                result.Add(genFile);
            }
            return result;
        }

        /// <summary>
        /// Gathers files in two passes. The first takes the project's generated documents, each
        /// with its item revision GUID and kind. The second takes the files produced by running
        /// every output job document in the project; these carry variant, description and output
        /// name but no kind or GUID.
        /// </summary>
        private static List<GeneratedFile> GetGeneratedFilesFromProject(ProjectCADDoc project)
        {
            List<GeneratedFile> result = new List<GeneratedFile>();
            //Iterate genarated documents
            for (int i = 0; i < project.AltProject.DM_GeneratedDocumentCount(); i++)
            {
                EDP.IDocument doc = EDP.IProjectHelper.DM_GeneratedDocuments(project.AltProject, i);
                string path = doc.DM_FullPath();
                string kind = doc.DM_DocumentKind();
                string docId = doc.DM_GetItemRevisionGUID();
                GeneratedFile genFile = new GeneratedFile();
                genFile.ItemGUID = docId;
                genFile.FilePath = path;
                genFile.Kind = kind;
                genFile.VariantName = "";
                genFile.OutputDescription = "";
                genFile.OutputName = "";
                result.Add(genFile);
            }
            for (int i = 0; i < project.AltProject.DM_LogicalDocumentCount(); i++)
            {
                EDP.IDocument projectDoc = EDP.IProjectHelper.DM_LogicalDocuments(project.AltProject, i);
                if (projectDoc != null)
                {
                    string kind = projectDoc.DM_DocumentKind();
                    // Only output job documents are opened; all other logical documents are
                    // skipped.
                    if (kind == "OUTPUTJOB")
                    {
                        string path = projectDoc.DM_FullPath();
                        DXP.IServerDocument doc = DXP.IClientHelper.OpenDocument(DXP.GlobalVars.Client, kind, path);
                        if (doc != null)
                        {
                            EDP.IWSM_OutputJobDocument outDoc = doc as EDP.IWSM_OutputJobDocument;
                            string varName = outDoc.GetState_VariantName();
                            for (int iOM = 0; iOM < outDoc.GetState_OutputMediumCount(); iOM++)
                            {
                                EDP.IOutputMedium output = EDP.IWSM_OutputJobDocumentHelper.GetState_OutputMedium(outDoc, iOM);
                                string outPath = output.GetState_OutputPath();
                                string outMediumType = output.GetState_TypeString();
                                for (int iMO = 0; iMO < outDoc.GetState_MediumOutputersCount(output); iMO++)
                                {
                                    EDP.IOutputer outputer = EDP.IWSM_OutputJobDocumentHelper.GetState_MediumOutputer(outDoc, output, iMO);
                                    string outerPath = outputer.DM_GetDocumentPath();
                                    string outerVariant = outputer.DM_GetState_VariantName();
                                    string outerViewName = outputer.DM_ViewName();
                                    string outerLongName = outputer.DM_LongDescriptorString();
                                    string outerShortName = outputer.DM_ShortDescriptorString();
                                    string outerOutputName = outputer.DM_GetDocumentKind();
                                    string outerGeneratorName = outputer.DM_GeneratorName();
                                    string report = "";
                                    string report2 = "";
                                    // Report and output-file generation are requested before the
                                    // search below, which then looks for the files on disk.
                                    outputer.DM_Generate_Report(ref report, ref report2);
                                    string OutputResult1 = "";
                                    outputer.DM_Generate_OutputFiles(ref OutputResult1);
                                    string[] resultPathes = null;
                                    // A folder path is searched recursively for names that start
                                    // with the outputer's view name and contain the job's variant
                                    // name; for example, view "Gerber" and variant "A" match
                                    // "Gerber_A.zip". A file path is taken as the only result.
                                    if (System.IO.Directory.Exists(outPath))
                                    {
                                        resultPathes = System.IO.Directory.GetFiles(outPath, outerViewName + "*" + varName + "*", System.IO.SearchOption.AllDirectories);
                                    }
                                    if (System.IO.File.Exists(outPath))
                                    {
                                        resultPathes = new string[1];
                                        resultPathes[0] = outPath;
                                    }
                                    if (resultPathes != null) {
                                        foreach (string resultPath in resultPathes)
                                        {
                                            GeneratedFile genFile = new GeneratedFile();
                                            genFile.VariantName = outerVariant;
                                            genFile.OutputDescription = outerShortName;
                                            genFile.OutputName = outerOutputName;
                                            genFile.FilePath = resultPath;
                                            result.Add(genFile);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Lists every logical document of the workspace's focused project, with its full path and
        /// document kind.
        /// </summary>
        private static List<ECADFile> CollectECADFiles()
        {
            List<ECADFile> result = new List<ECADFile>();
            DXP.IDXPWorkSpace workSpace = DXP.GlobalVars.DXPWorkSpace;
            EDP.IProject project = DXP.IDXPWorkSpaceHelper.DM_FocusedProject(workSpace) as EDP.IProject;
            for (int i = 0; i < project.DM_LogicalDocumentCount(); i++)
            {
                EDP.IDocument projectDoc = EDP.IProjectHelper.DM_LogicalDocuments(project, i);
                if (projectDoc != null)
                {
                    string path = projectDoc.DM_FullPath();
                    string kind = projectDoc.DM_DocumentKind();
                    ECADFile ecadFile = new ECADFile();
                    ecadFile.FilePath = path;
                    ecadFile.Kind = kind;
                    result.Add(ecadFile);
                }
            }
            return result;
        }

        /// <summary>
        /// Zips the entire folder that holds the project file into the system temp folder as
        /// itemName plus ".zip". It returns a ZipFiles entry with only that path set. The using
        /// block disposes the archive after Save.
        /// </summary>
        private static ZipFiles CreateZipFile(ProjectCADDoc project, string itemName)
        {            
            string projFolderPath = System.IO.Path.GetDirectoryName(project.AltProject.DM_ProjectFullPath());
            string zipFileName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), itemName + ".zip");
            using (ZipFile zip = new ZipFile())
            {
                zip.AddDirectory(projFolderPath);
                zip.Save(zipFileName);
            }
            ZipFiles result = new ZipFiles();
            result.FilePath = zipFileName;
            return result;
        }

        /// <summary>
        /// Gives the same genFiles list and zip entry to every document whose release configuration
        /// equals configuration. GeneratedFiles is replaced by that shared list object, while the
        /// zip is appended to the document's own ZipFiles list. Documents of other configurations
        /// get nothing, and UploadFiles skips them.
        /// </summary>
        private static void AttachFiles(ProjectCADDoc project, List<GeneratedFile> genFiles, ZipFiles zipFiles, string configuration)
        {
            if (project.SchematicCADDoc.ECAD_RelConfig == configuration)
            {
                project.SchematicCADDoc.ZipFiles.Add(zipFiles);
                project.SchematicCADDoc.GeneratedFiles = genFiles;
            }
            if (project.PCBCADDoc.ECAD_RelConfig == configuration)
            {
                project.PCBCADDoc.ZipFiles.Add(zipFiles);
                project.PCBCADDoc.GeneratedFiles = genFiles;
            }
            if (project.FabricationCADDoc.ECAD_RelConfig == configuration)
            {
                project.FabricationCADDoc.ZipFiles.Add(zipFiles);
                project.FabricationCADDoc.GeneratedFiles = genFiles;
            }
            foreach (AssemblyCADDoc assemblyCADDoc in project.AssemblyCADDocList)
            {
                if (assemblyCADDoc.ECAD_RelConfig == configuration)
                {
                    assemblyCADDoc.ZipFiles.Add(zipFiles);
                    assemblyCADDoc.GeneratedFiles = genFiles;
                }
            }
        }

        /// <summary>
        /// Checks in every document tied to configuration, one at a time, in the order PCB,
        /// schematic, fabrication, then assemblies. Each CheckIn waits for completion or throws,
        /// and a throw stops the remaining uploads. lastItem changes only after a check-in returns.
        /// </summary>
        private static void UploadFiles(ProjectCADDoc project, string configuration)
        {
            PCBCADDoc pcbCADDoc = project.PCBCADDoc;
            if (pcbCADDoc.ECAD_RelConfig == configuration)
            {
                PLMItem plmItem = pcbCADDoc;
                Item aml = PrepareItemForUploading(plmItem, configuration, pcbCADDoc.GeneratedFiles, 
                    pcbCADDoc.ZipFiles);
                CheckIn(aml);
                lastItem = plmItem;
            }
            SchematicCADDoc schemCADDoc = project.SchematicCADDoc;
            if (schemCADDoc.ECAD_RelConfig == configuration)
            {
                PLMItem plmItem = schemCADDoc;
                Item aml = PrepareItemForUploading(plmItem, configuration, schemCADDoc.GeneratedFiles, 
                    schemCADDoc.ZipFiles);
                CheckIn(aml);
                lastItem = plmItem;
            }
            FabricationCADDoc fabCADDoc = project.FabricationCADDoc;
            if (fabCADDoc.ECAD_RelConfig == configuration)
            {
                PLMItem plmItem = fabCADDoc;
                Item aml = PrepareItemForUploading(plmItem, configuration, fabCADDoc.GeneratedFiles, 
                    fabCADDoc.ZipFiles);
                CheckIn(aml);
                lastItem = plmItem;
            }
            foreach (AssemblyCADDoc assemblyCADDoc in project.AssemblyCADDocList)
            {
                if (assemblyCADDoc.ECAD_RelConfig == configuration)
                {
                    PLMItem plmItem = assemblyCADDoc;
                    Item aml = PrepareItemForUploading(plmItem, configuration, assemblyCADDoc.GeneratedFiles, 
                        assemblyCADDoc.ZipFiles);
                    CheckIn(aml);
                    lastItem = plmItem;
                }
            }
        }

        /// <summary>
        /// Builds, without sending, an edit of the document's existing server item that sets its
        /// baseline name and comment. It adds one CADFiles relationship per generated file and per
        /// zip. Each relationship wraps a new File whose Located relationship points at
        /// Utils.VaultItem, is classified by file extension through the PLM file classification
        /// settings, and has cad_pdm set to configuration, the tag DeleteFiles later looks for.
        /// </summary>
        private static Item PrepareItemForUploading(PLMItem plmItem, string configuration, List<GeneratedFile> generatedFiles, List<ZipFiles> zipFilesList)
        {
            Item item = Utils.InnovatorInst.newItem(plmItem.ArasItem.getType());
            // newItem marks an item as new and temporary. Removing both attributes and setting the
            // action and id turns it into an edit of the existing item.
            item.removeAttribute("isNew");
            item.removeAttribute("isTemp");
            item.setAction("edit");
            item.setID(plmItem.ArasItem.getID());
            item.setProperty("cad_baseline", plmItem.PLMBaselineName);
            item.setProperty("cad_baseline_comment", plmItem.PLMBaselineComment);
            PLMFileClassificationSettings fileClassification = Preferences.GetPLMFileClassificationSettings();
            foreach (GeneratedFile generatedFile in generatedFiles)
            {
                Item file = Utils.InnovatorInst.newItem("File", "add");
                // actual_filename and checkedout_path hold the local path the file is read from,
                // while filename keeps only the name; for example, C:\Out\board.pdf gives
                // board.pdf.
                file.setProperty("actual_filename", generatedFile.FilePath);
                file.setProperty("checkedout_path", generatedFile.FilePath);
                file.setProperty("filename", System.IO.Path.GetFileName(generatedFile.FilePath));
                Item located = Utils.InnovatorInst.newItem("Located", "add");
                file.addRelationship(located);
                located.setProperty("related_id", Utils.VaultItem.getID());
                string clName = fileClassification.GetClassification(System.IO.Path.GetExtension(generatedFile.FilePath));
                Item cadFiles = Utils.InnovatorInst.newItem("CADFiles", "add");
                cadFiles.setPropertyItem("attached_file", file);
                cadFiles.setProperty("classification", clName);
                cadFiles.setProperty("cad_pdm", configuration);
                item.addRelationship(cadFiles);
            }
            foreach(ZipFiles zipFiles in zipFilesList)
            {
                Item file = Utils.InnovatorInst.newItem("File", "add");
                file.setProperty("actual_filename", zipFiles.FilePath);
                file.setProperty("checkedout_path", zipFiles.FilePath);
                file.setProperty("filename", System.IO.Path.GetFileName(zipFiles.FilePath));
                string clName = fileClassification.GetClassification(System.IO.Path.GetExtension(zipFiles.FilePath));
                Item located = Utils.InnovatorInst.newItem("Located", "add");
                file.addRelationship(located);
                located.setProperty("related_id", Utils.VaultItem.getID());
                Item cadFiles = Utils.InnovatorInst.newItem("CADFiles", "add");
                cadFiles.setPropertyItem("attached_file", file);
                cadFiles.setProperty("classification", clName);
                cadFiles.setProperty("cad_pdm", configuration);
                item.addRelationship(cadFiles);
            }
            return item;
        }

        /// <summary>
        /// Checks in the prepared item as a new version and blocks the calling thread until
        /// CheckinCompletedHandler reports success or the wait runs out.
        /// </summary>
        private static void CheckIn(Item item)
        {
            factory = new IomFactory();
            // A check-in left running by an earlier call keeps raising events; its handlers come
            // off so they no longer write into this call's log and finished flag.
            if (checkin != null) RemoveHandlersOnCheckinEvents();
            checkin = factory.CreateCheckinManager(item);
            AddHandlersOnCheckinEvents();
            ConflictDetectionRuleFactory conflictFactory = checkin.GetConflictDetectionRuleFactory();
            System.Collections.ArrayList conflictList = new System.Collections.ArrayList();
            // Only the not-locked rule is passed to the conflict check before the check-in starts.
            conflictList.Add(conflictFactory.ItemNotLocked);

            checkin.CheckForConflicts(conflictList);
            // Reset right before starting, so a true value left by an earlier check-in cannot end
            // this wait at once.
            checkInFinished = false;
            checkin.CheckinAsync(CheckinOptions.Version);
            // Waits at most 50 x 100 ms = 5 s for the completion flag; a check-in that has not
            // completed without error by then stops the submit.
            for (int i = 0; (i < 50 && !checkInFinished); ++i)
            {
                System.Threading.Thread.Sleep(100);
            }
            if (!checkInFinished)
            {
                throw new Exception("Can not check in item.");
            }
        }

        /// <summary>
        /// Attaches five handlers. RemoveHandlersOnCheckinEvents detaches the same five, which
        /// works because delegates for the same static method compare equal.
        /// </summary>
        private static void AddHandlersOnCheckinEvents()
        {
            checkin.CheckinCompleted += new CheckinCompletedEventHandler(CheckinCompletedHandler);
            checkin.CheckinProgressChanged += new CheckinProgressChangedEventHandler(CheckinProgressChangedHandler);
            checkin.UploadFileCompleted += new UploadFileCompletedEventHandler(UploadFileCompletedHandler);
            checkin.UploadFilesCompleted += new UploadFilesCompletedEventHandler(UploadFilesCompletedHandler);
            checkin.UploadFilesProgressChanged += new UploadFilesProgressChangedHandler(UploadFilesProgressChangedHandler);
        }

        private static void RemoveHandlersOnCheckinEvents()
        {
            checkin.CheckinCompleted -= new CheckinCompletedEventHandler(CheckinCompletedHandler);
            checkin.CheckinProgressChanged -= new CheckinProgressChangedEventHandler(CheckinProgressChangedHandler);
            checkin.UploadFileCompleted -= new UploadFileCompletedEventHandler(UploadFileCompletedHandler);
            checkin.UploadFilesCompleted -= new UploadFilesCompletedEventHandler(UploadFilesCompletedHandler);
            checkin.UploadFilesProgressChanged -= new UploadFilesProgressChangedHandler(UploadFilesProgressChangedHandler);
        }

        /// <summary>
        /// Logs the completion and sets checkInFinished only when the check-in was neither
        /// cancelled nor failed. After a cancel or an error the flag stays false, so CheckIn throws
        /// once its wait runs out.
        /// </summary>
        private static void CheckinCompletedHandler(object sender, CheckinCompletedEventArgs e)
        {
            log.AppendLine("CheckinCompletedHandler");
            string eventDescription = @" ";
            eventDescription += "Cancelled: " + e.Cancelled + "\t\n";
            if (!e.Cancelled)
            {
                if (e.Error != null)
                {
                    eventDescription += "Error message: " + e.Error.Message + "\t\n";
                }
                else
                {
                    eventDescription += "Result item: " + e.Result.ToString() + "\t\n";
                    checkInFinished = true;
                }
            }
            else
            {
                eventDescription += "Checkin operation was cancelled!";
            }
            log.AppendLine(DateTime.Now.ToShortTimeString() + eventDescription);
            // The log is shown with this handler's description line.
            MessageBox.Show(log.ToString());
        }

        /// <summary>
        /// Progress handlers only log the percentage with a short time stamp and do not affect
        /// checkInFinished.
        /// </summary>
        private static void CheckinProgressChangedHandler(object sender, CheckinProgressChangedEventArgs e)
        {
            log.AppendLine("CheckinProgressChangedHandler");
            string eventDescription = e.ProgressPercentage.ToString();
            log.AppendLine(DateTime.Now.ToShortTimeString() + eventDescription);
        }

        /// <summary>
        /// Logs one line per finished file, naming it by the event's user state and noting cancel,
        /// error text or success. The upload outcome does not change checkInFinished.
        /// </summary>
        private static void UploadFileCompletedHandler(object sender, UploadFileCompletedEventArgs e)
        {
            log.AppendLine("UploadFileCompletedHandler");
            string eventDescription = " :";
            if (e.Cancelled)
            {
                eventDescription += "File " + e.UserState + " upload cancelled; \t\n";
            }
            else if (e.Error != null)
            {
                eventDescription += "File " + e.UserState + " upload complete with error:\t\n " + e.Error.Message + "\t\n";
            }
            else
            {
                eventDescription += "File " + e.UserState + " upload completed; \t\n";
            }
            log.AppendLine(DateTime.Now.ToShortTimeString() + eventDescription);
        }

        /// <summary>
        /// Logs the outcome of the whole file upload; only CheckinCompletedHandler decides whether
        /// CheckIn succeeds.
        /// </summary>
        private static void UploadFilesCompletedHandler(object sender, UploadFilesCompletedEventArgs e)
        {
            log.AppendLine("UploadFilesCompletedHandler");
            string eventDescription = " :";
            if (!e.Cancelled)
            {
                if (e.Error == null)
                {
                    eventDescription += "Files were aploaded successfully. \t\n";
                }
                else
                {
                    eventDescription += "Files were aploaded with error: \t\n " + e.Error.Message + "\t\n";
                }
            }
            else
            {
                eventDescription += "Uploading files was cancelled. \t\n";
            }
            log.AppendLine(DateTime.Now.ToShortTimeString() + eventDescription);
        }


        private static void UploadFilesProgressChangedHandler(object sender, UploadFilesProgressChangedEventArgs e)
        {
            log.AppendLine("UploadFilesProgressChangedHandler");
            string eventDescription = e.ProgressPercentage.ToString();
            log.AppendLine(DateTime.Now.ToShortTimeString() + eventDescription);
        }

        /// <summary>
        /// Derives the configuration name from the output folders. When every entry is null or
        /// empty, First throws InvalidOperationException, and Do's general catch shows its message.
        /// </summary>
        private static string GetConfigName(List<string> outFolders)
        {
            char dirSep = System.IO.Path.DirectorySeparatorChar;
            // GetDirectoryName drops the last segment; for "C:\Proj\Release\Out" the result is
            // "Release". An empty first folder, which takes the outputs from the project, is
            // passed over.
            string dirName = System.IO.Path.GetDirectoryName(outFolders.First(f => !String.IsNullOrEmpty(f)));
            string[] splitOutFolder = dirName.Split(dirSep);
            return splitOutFolder[splitOutFolder.Length - 1];
        }

        /// <summary>
        /// Asks the server to version the document's item and takes the first item of the same type
        /// from the answer as the new generation, storing it in plmItem.ArasItem. It then unlocks
        /// that item with a second AML call. An error from either call throws and stops the submit.
        /// </summary>
        private static void CreateNewGeneration(PLMItem plmItem)
        {            
            string queryAMLTmpl =
                "<AML>"
                + "<Item type=\"{0}\" action=\"version\" id=\"{1}\"></Item>"
                + "</AML>";
            string queryAML = string.Format(queryAMLTmpl, plmItem.PLMType, plmItem.PLMItemId);
            Item result = Utils.InnovatorInst.applyAML(queryAML);
            if (Utils.IsErrorItem(result, false))
            {
                throw new Exception("Can not create a new generation for item.");
            }
            // The XPath matches on type only, so the first item of that type anywhere in the
            // result is taken.
            Item newItem = result.getItemsByXPath("//Item[@type =\"" + plmItem.PLMType + "\"]") ;
            PLMItem newPLMItem = new PLMItem(newItem.getItemByIndex(0));
            newPLMItem.PLMBaselineComment = plmItem.PLMBaselineComment;
            newPLMItem.PLMBaselineName = plmItem.PLMBaselineName;
            plmItem.ArasItem = newPLMItem.ArasItem;

            queryAMLTmpl = "<AML>"
                + "<Item type=\"{0}\" action=\"unlock\" id=\"{1}\"></Item>"
                + "</AML>";
            // Built after ArasItem was replaced, so the id is whatever plmItem.PLMItemId reports
            // at this point.
            queryAML = string.Format(queryAMLTmpl, plmItem.PLMType, plmItem.PLMItemId);
            result = Utils.InnovatorInst.applyAML(queryAML);
            if (Utils.IsErrorItem(result, false))
            {
                throw new Exception("Can not unlock item.");
            }

        }

        /// <summary>
        /// Calls DataManager.LinkVaultItem with the vault item name for each document of
        /// currentConfig, in the same document order as AttachFiles.
        /// </summary>
        private static void LinkVaultItem(ProjectCADDoc project, string currentConfig, string vaultItemName)
        {
            if (project.SchematicCADDoc.ECAD_RelConfig == currentConfig)
            {
                DataManager.LinkVaultItem(project.SchematicCADDoc, vaultItemName);
            }
            if (project.PCBCADDoc.ECAD_RelConfig == currentConfig)
            {
                DataManager.LinkVaultItem(project.PCBCADDoc, vaultItemName);
            }
            if (project.FabricationCADDoc.ECAD_RelConfig == currentConfig)
            {
                DataManager.LinkVaultItem(project.FabricationCADDoc, vaultItemName);
            }
            foreach (AssemblyCADDoc assemblyCADDoc in project.AssemblyCADDocList)
            {
                if (assemblyCADDoc.ECAD_RelConfig == currentConfig)
                {
                    DataManager.LinkVaultItem(assemblyCADDoc, vaultItemName);
                }
            }
        }

        /// <summary>
        /// Removes from a CAD item every CADFiles relationship with a non-empty cad_pdm, the tag
        /// PrepareItemForUploading gives to configuration files. Relationships without the tag
        /// stay. A failed lookup returns without throwing, unlike the other server calls here.
        /// </summary>
        public static void DeleteFiles(PLMItem plmItem)
        {
            string queryAMLTmpl = "<AML><Item action=\"get\" type=\"CAD\" id=\"{0}\"><Relationships><Item action=\"get\" type=\"CADFiles\"></Item></Relationships></Item></AML>";
            string queryAML = string.Format(queryAMLTmpl, plmItem.PLMItemId);
            Item result = Utils.InnovatorInst.applyAML(queryAML);
            if (Utils.IsErrorItem(result, false))
            {
                return;
            }
            Item cadFiles = result.getItemsByXPath("//Item[@type='CADFiles']");
            StringBuilder stb = new StringBuilder();
            stb.Append("<AML>");
            queryAMLTmpl = "<Item action=\"delete\" type=\"CADFiles\" id=\"{0}\"></Item>";
            for (int i = 0; i < cadFiles.getItemCount(); i++)
            {
                Item cadFile = cadFiles.getItemByIndex(i);
                // getProperty with a default returns the empty string when cad_pdm is absent, so
                // untagged files are kept.
                string pdm = cadFile.getProperty("cad_pdm","");
                if (!string.IsNullOrEmpty(pdm))
                {
                    stb.AppendFormat(queryAMLTmpl, cadFile.getID());
                }
            }
            stb.Append("</AML>");
            queryAML = stb.ToString();
            result = Utils.InnovatorInst.applyAML(queryAML);
        }
    }

}
