/*
 * Registers an Altium project and its documents, assemblies and parts in Aras Innovator as CAD and
 * Part items, either from scratch or by filling in what an earlier registration left out. Do
 * checks the license and the connection, then runs StartRegistrationProcess in a loop. Each pass
 * builds a ProjectCADDoc tree from the project, gives every node an Aras item (new or found),
 * shows warnings about the stored parameters, and asks the user to confirm in a form. The items
 * and their CAD Structure, Part CAD and Part BOM relationships go out in one AML batch and are
 * read back, and their config ids are written into the project parameters. The nodes' ArasItem
 * fields are the state the steps share, so each step relies on the earlier ones having set them.
 */
using Aras.IOM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DXP;
using EDP;
using WelneZo.UI;
using System.IO;
using WelneZo.PLM_Structure;

namespace WelneZo
{

    /// <summary>
    /// Has no fields and every member is static; the state of a run lives in the ProjectCADDoc tree
    /// passed from method to method.
    /// </summary>
    class RegistrationCommand
    {
        /// <summary>
        /// Returns false after showing a message when the license check or any registration step
        /// fails. The license is checked before any connection to Aras is attempted.
        /// </summary>
        public static bool Do(IProject altiumProject = null)
        {
            try
            {
                if (!Utils.IsLicenseValid())
                {
                    string message = Utils.GetString("LicenseError");
                    Utils.ShowMessage(message);
                    return false;
                }

                //check connection:
                CheckConnection();

                bool isRegistered = false;
                // Repeats the whole registration until StartRegistrationProcess returns true. It
                // returns false when the user answers No to the missing-parts prompt, so the
                // process starts again from the project structure. Any other exception is shown
                // and ends the registration.
                do
                {
                    try
                    {
                        // Each pass builds a new ProjectCADDoc from the project, so a pass the
                        // user declined leaves no tree behind for the next one.
                        isRegistered = StartRegistrationProcess(altiumProject);
                    }
                    catch (CancelException ex)
                    {
                        // Passed on to the outer handler, which ends the run without showing
                        // anything.
                        throw ex;
                    }
                    catch (Exception ex)
                    {
                        //if the exception contains the message pass it as is
                        string errorMsg = ex.Message;
                        //if the message is empty pass default errormessage
                        if (string.IsNullOrEmpty(errorMsg))
                        {
                            errorMsg = Utils.GetString("PLMRegistraionFailed");
                        }
                        // The message is shown once; an error that repeats on every attempt must not
                        // keep the loop running.
                        Utils.ShowMessage(errorMsg);
                        return false;
                    }
                } while (!isRegistered);

                // Reached only after a pass has returned true.
                Utils.ShowMessage(Utils.GetString("RegCompleted"));
            }
            catch (CancelException)
            {
            }
            catch (Exception ex)
            {
                //if the exception contains the message pass it as is
                string errorMsg = ex.Message;
                //if the message is empty pass default errormessage
                if (string.IsNullOrEmpty(errorMsg))
                {
                    errorMsg = Utils.GetString("PLMRegistraionFailed");
                }
                Utils.ShowMessage(errorMsg);
                // Errors raised before the retry loop, such as a failed connection, reach this
                // handler; those inside it are shown there.
                return false;
            }
            // The empty cancel handler above also falls through to this return.
            return true;
        }

        /// <summary>
        /// Returns true once the structure is registered, and false only when the user declines to
        /// repair missing parts; cancels and AML errors leave as exceptions. The order of steps
        /// matters: every node's ArasItem must be set before RegisterNewPLMStructure or
        /// RegisterBrokenPLMStructure builds relationships from it, and UpdateAltiumProperties
        /// stores the config ids that GetAndAttachArasItems then queries by.
        /// </summary>
        private static bool StartRegistrationProcess(IProject altiumProject)
        {
            // A new tree is built on every pass, and the remaining steps fill in and read its
            // nodes.
            ProjectCADDoc plmProject = DataManager.CreatePLMStructure(altiumProject);

            // A project stored for another database is confirmed or cancelled before any Aras item
            // is prepared.
            CheckDataBase(plmProject);
            // Afterwards the nodes carry either new "add" items, when no config id is stored, or
            // the items found by their stored config ids.
            UpdateStatuses(plmProject);
            // These checks only show messages, and none of them stops the registration.
            CheckProperties(plmProject);

            // True only for a project that is marked new and has no stored config id, so the whole
            // structure is created from scratch.
            if (ProjectNotRegistered(plmProject))
            {
                //Load config and variants to choose
                DataManager.GetConfigsAndVariants(altiumProject);
                RegisterForm2 form = new RegisterForm2(plmProject);
                DialogResult dr = form.ShowDialog();
                form.Dispose();
                // Closing the form with Cancel aborts the whole registration through
                // CancelException, which Do ends without a message.
                if (dr == DialogResult.Cancel)
                {
                    throw new CancelException();
                }
                
                RegisterNewPLMStructure(plmProject);
            }
            else
            {
                // Search for missing parts of structure and configurations
                if (!CheckForMissingParts(plmProject))
                {
                    // Answering Yes repairs the structure in place, so only nodes still marked new
                    // get items and links below.
                    string msg = Utils.GetString("SomePartsOfModelAreMissing");
                    DialogResult dr = System.Windows.Forms.MessageBox.Show(msg, "Aras Connector", MessageBoxButtons.YesNo);
                    if (dr == DialogResult.No)
                    {
                        return false;
                    }
                }

                // With onlyForLost true, only nodes still marked new get fresh "add" items; the
                // others keep the items loaded by UpdateStatuses.
                PrepareNewArasItems(plmProject, true);
                
                //Update passed parts
                DataManager.GetConfigsAndVariants(altiumProject);
                RegisterForm2 form = new RegisterForm2(plmProject);
                DialogResult formResult = form.ShowDialog();
                form.Dispose();
                if (formResult == DialogResult.Cancel)
                {
                    throw new CancelException();
                }

                RegisterBrokenPLMStructure(plmProject);
            }
            // Reads the registered items back with their relationships and points every node's
            // ArasItem at the returned copy.
            UpdateAssotiatedItems(plmProject);
            // Copies each node's PLM config id and classification into the ECAD_ properties that
            // GetAndAttachArasItems reads next.
            UpdateAltiumProperties(plmProject);
            plmProject.FlushParams();
            GetAndAttachArasItems(plmProject);
            // Locking comes last, after the items have been reloaded by their new config ids.
            DataManager.LockCADPartItems(plmProject);
            return true;
        }

        /// <summary>
        /// Makes one connection attempt when not connected. If the connection still fails, it
        /// throws with the authentication message, which Do's outer handler shows.
        /// </summary>
        private static void CheckConnection()
        {
            if (!Utils.IsConnectedToAras())
            {
                Utils.ConnectToInnovator();
                if (!Utils.IsConnectedToAras())
                {
                    throw new Exception(Utils.GetString("PMLAuthenticationFailed"));
                }
            }
        }

        /// <summary>
        /// An empty stored database means the project was never registered, so there is nothing to
        /// compare. The names are compared case-insensitively, so "PLM" and "plm" count as the
        /// same. Answering No throws CancelException and ends the registration with no further
        /// message.
        /// </summary>
        private static void CheckDataBase(ProjectCADDoc project)
        {
            string projectDB = project.ECAD_RelDataBase;
            if (string.IsNullOrEmpty(projectDB)) return;
            string currentDB = Utils.CurrentDataBaseName;
            if (string.Compare(projectDB, currentDB, true) != 0)
            {
                string msg = string.Format(Utils.GetString("RegisterInNewBase"),projectDB, currentDB);
                DialogResult dr = Utils.ShowMessage(msg, MessageBoxButtons.YesNo);
                if (dr == DialogResult.No)
                {
                    throw new CancelException();
                }
            }
        }

        /// <summary>
        /// A stored config id marks an earlier registration. Without one, new "add" items are
        /// prepared for every node; with one, the existing items are fetched by their stored config
        /// ids.
        /// </summary>
        private static void UpdateStatuses(ProjectCADDoc project)
        {
            string configId = project.ECAD_RelItemConfigId;
            if (string.IsNullOrEmpty(configId))
            {
                PrepareNewArasItems(project);
            }
            else
            {
                GetAndAttachArasItems(project);
            }
        }

        /// <summary>
        /// Skipped for a project still marked new. Each check only shows a message listing what it
        /// found, so the user is told and the run continues.
        /// </summary>
        private static void CheckProperties(ProjectCADDoc project)
        {
            if (project.PLMIsNew) return;
            VerifyClassifications(project);
            VerifyConfiguration(project);
            VerifyVariants(project);
            VerifyItems(project);
            VerifyItemsProperties(project);
        }

        /// <summary>
        /// Each name found as a "type" sub-value of a project parameter is removed from the set,
        /// and empty values are skipped. For example, if only Electronic/Design and
        /// Electronic/Logical appear, the other three names remain and are reported as undefined
        /// containers.
        /// </summary>
        private static void VerifyClassifications(ProjectCADDoc project)
        {
            HashSet<string> classes = new HashSet<string>(){
                                            "Electronic/Assembly",
                                            "Electronic/Manufacturing",
                                            "Electronic/Physical",
                                            "Electronic/Design",
                                            "Electronic/Logical"
                                        };

            int count = project.AltProject.DM_ParameterCount();
            //loop enruning all parameters at the project section:
            for (int i = 0; i < count; ++i)
            {
                //Get parameter by index from loop:
                IParameter parameter = project.AltProject.DM_Parameters(i);
                string paramVal = parameter.DM_Value();
                string containerType = Utils.GetSubParam(paramVal, "type");
                if (containerType == "") continue;
                if (classes.Contains(containerType))
                {
                    classes.Remove(containerType);
                }
            }
            if (classes.Count > 0)
            {
                string msgT = Utils.GetString("ContainersNotDefined");
                string msg = string.Format(msgT, Utils.Join(classes, "\n", "* ", ""));
                Utils.ShowMessage(msg);
            }
        }

        /// <summary>
        /// Configuration names from the "configuration" sub-values of the parameters are collected
        /// without duplicates. Names that are also keys of DataManager.GetConfigsAndVariants are
        /// then removed, so the message lists only stored configurations the project no longer
        /// defines. For example, stored "Main" and "Old" with the current key "Main" leaves "Old".
        /// </summary>
        private static void VerifyConfiguration(ProjectCADDoc project)
        {
            Dictionary<string, string> configs = DataManager.GetConfigsAndVariants(project.AltProject);
            HashSet<string> pConfigs = new HashSet<string>();
            int count = project.AltProject.DM_ParameterCount();
            //loop enruning all parameters at the project section:
            for (int i = 0; i < count; ++i)
            {
                //Get parameter by index from loop:
                IParameter parameter = project.AltProject.DM_Parameters(i);
                string paramVal = parameter.DM_Value();
                string configName = Utils.GetSubParam(paramVal, "configuration");
                if (configName != "" && !pConfigs.Contains(configName))
                {
                    pConfigs.Add(configName);
                }
            }
            foreach (string conf in configs.Keys)
            {
                if (pConfigs.Contains(conf))
                {
                    pConfigs.Remove(conf);
                }
            }
            if (pConfigs.Count > 0)
            {
                string msgT = Utils.GetString("ConfigsMissed");
                string msg = string.Format(msgT, Utils.Join(pConfigs, "", "\n", ""));
                Utils.ShowMessage(msg);
            }
        }

        private static void VerifyVariants(ProjectCADDoc project)
        {
            // Variant names are gathered from the parameters without duplicates. Those that are
            // also variants of the project are removed below, and only unknown names are reported.
            DataManager.GetConfigsAndVariants(project.AltProject);
            HashSet<string> pVariants = new HashSet<string>();
            int count = project.AltProject.DM_ParameterCount();
            //loop enruning all parameters at the project section:
            for (int i = 0; i < count; ++i)
            {
                //Get parameter by index from loop:
                IParameter parameter = project.AltProject.DM_Parameters(i);
                string paramVal = parameter.DM_Value();
                string variant = Utils.GetSubParam(paramVal, "variant");
                if (variant != "" && !pVariants.Contains(variant))
                {
                    pVariants.Add(variant);
                }
            }
            pVariants.ExceptWith(DataManager.GetVariants(project.AltProject));

            if (pVariants.Count > 0)
            {
                string msgT = Utils.GetString("AsmsMissed");
                string msg = string.Format(msgT, Utils.Join(pVariants, "", "\n", ""));
                Utils.ShowMessage(msg);
            }
        }

        /// <summary>
        /// A node is listed when a config id is stored for it but it is still marked new after
        /// UpdateStatuses. The project, its three documents, each assembly document and part, and
        /// the schematic and bare-board parts of the first assembly are checked.
        /// </summary>
        private static void VerifyItems(ProjectCADDoc project)
        {
            List<string> missedItems = new List<string>();
            if (project.ECAD_RelItemConfigId != "" && project.PLMIsNew)
            {
                missedItems.Add("CAD Item with config id: "+ project.ECAD_RelItemConfigId);
            }
            if (project.SchematicCADDoc.ECAD_RelItemConfigId != "" && project.SchematicCADDoc.PLMIsNew)
            {
                missedItems.Add("CAD Item with config id: "+ project.SchematicCADDoc.ECAD_RelItemConfigId);
            }
            if (project.PCBCADDoc.ECAD_RelItemConfigId != "" && project.PCBCADDoc.PLMIsNew)
            {
                missedItems.Add("CAD Item with config id: "+ project.PCBCADDoc.ECAD_RelItemConfigId);
            }
            if (project.FabricationCADDoc.ECAD_RelItemConfigId != "" && project.FabricationCADDoc.PLMIsNew)
            {
                missedItems.Add("CAD Item with config id: "+ project.FabricationCADDoc.ECAD_RelItemConfigId);
            }
            // firstStep limits the schematic and bare-board part checks to the first assembly, so
            // each is listed at most once rather than once per assembly.
            bool firstStep = true;
            foreach (AssemblyCADDoc assm in project.AssemblyCADDocList)
            {
                AssemblyPart part = assm.AssemblyPart;
                if (assm.ECAD_RelItemConfigId != "" && assm.PLMIsNew)
                {
                    missedItems.Add("CAD Item with config id: " + assm.ECAD_RelItemConfigId);
                }
                if (part.ECAD_RelItemConfigId != "" && part.PLMIsNew)
                {
                    missedItems.Add("Part Item with config id: " + part.ECAD_RelItemConfigId);
                }
                if (firstStep)
                {
                    firstStep = false;
                    if (part.SchematicPart.ECAD_RelItemConfigId != "" && part.SchematicPart.PLMIsNew)
                    {
                        missedItems.Add("Part Item with config id: " + part.SchematicPart.ECAD_RelItemConfigId);
                    }
                    if (part.BareBoardPart.ECAD_RelItemConfigId != "" && part.BareBoardPart.PLMIsNew)
                    {
                        missedItems.Add("Part Item with config id: " + part.BareBoardPart.ECAD_RelItemConfigId);
                    }
                }
            }

            if (missedItems.Count > 0)
            {
                string msgT = Utils.GetString("ItemsMissed");
                string msg = string.Format(msgT, Utils.Join(missedItems, "", "\n", ""));
                Utils.ShowMessage(msg);
            }
        }

        /// <summary>
        /// Compares the PLMDesign of each node not marked new with the project file name without
        /// its extension, case-sensitively. For example, for Board1.PrjPcb, an item whose design is
        /// "Board2" yields "Item &lt;number&gt;, Project Board2" in the message.
        /// </summary>
        private static void VerifyItemsProperties(ProjectCADDoc project)
        {
            List<string> misnamedItems = new List<string>();
            // Only the folder and the last extension are stripped, so "a.b.PrjPcb" gives "a.b".
            string projectNumber = Path.GetFileNameWithoutExtension(project.AltProject.DM_ProjectFileName());
            if (!project.PLMIsNew && project.PLMDesign != projectNumber)
            {
                misnamedItems.Add( "Item " + project.PLMItemNumber + ", Project " + project.PLMDesign);
            }
            if (!project.SchematicCADDoc.PLMIsNew && project.SchematicCADDoc.PLMDesign != projectNumber)
            {
                misnamedItems.Add( "Item " + project.SchematicCADDoc.PLMItemNumber + ", Project " + project.SchematicCADDoc.PLMDesign);
            }
            if (!project.PCBCADDoc.PLMIsNew && project.PCBCADDoc.PLMDesign != projectNumber)
            {
                misnamedItems.Add("Item " + project.PCBCADDoc.PLMItemNumber + ", Project " + project.PCBCADDoc.PLMDesign);
            }
            if (!project.FabricationCADDoc.PLMIsNew && project.FabricationCADDoc.PLMDesign != projectNumber)
            {
                misnamedItems.Add("Item " + project.FabricationCADDoc.PLMItemNumber + ", Project " + project.FabricationCADDoc.PLMDesign);
            }
            // Same first-assembly rule as VerifyItems, so the schematic and bare-board parts are
            // compared only once.
            bool isParent = true;
            foreach (AssemblyCADDoc assm in project.AssemblyCADDocList)
            {
                AssemblyPart part = assm.AssemblyPart;
                if (!assm.PLMIsNew && assm.PLMDesign != projectNumber)
                {
                    misnamedItems.Add("Item " + assm.PLMItemNumber + ", Project " + assm.PLMDesign);
                }
                if (!part.PLMIsNew && part.PLMDesign != projectNumber)
                {
                    misnamedItems.Add("Item " + part.PLMItemNumber + ", Project " + part.PLMDesign);
                }

                if (isParent)
                {
                    if (!part.BareBoardPart.PLMIsNew && part.BareBoardPart.PLMDesign != projectNumber)
                    {
                        misnamedItems.Add("Item " + part.BareBoardPart.PLMItemNumber + ", Project " + part.BareBoardPart.PLMDesign);
                    }
                    if (!part.SchematicPart.PLMIsNew && part.SchematicPart.PLMDesign != projectNumber)
                    {
                        misnamedItems.Add("Item " + part.SchematicPart.PLMItemNumber + ", Project " + part.SchematicPart.PLMDesign);
                    }
                    isParent = false;
                }
            }
            if (misnamedItems.Count > 0)
            {
                string msgT = Utils.GetString("DedicatedToDiffProject");
                string msg = string.Format(msgT, Utils.Join(misnamedItems, "", "\n", ""));
                Utils.ShowMessage(msg);
            }
        }

        private static bool ProjectNotRegistered(ProjectCADDoc project)
        {
            string configId = project.ECAD_RelItemConfigId;
            if (project.PLMIsNew && String.IsNullOrEmpty(configId))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true when nothing needs repair: either no config id is stored, or no node in the
        /// tree is marked new. It stops at the first new node. For example, a tree where only the
        /// second assembly's bare-board part is new returns false.
        /// </summary>
        private static bool CheckForMissingParts(ProjectCADDoc project)
        {
            string configId = project.ECAD_RelItemConfigId;
            // This method is called only when ProjectNotRegistered is false, so an empty config id
            // here means a project not marked new, and it counts as complete.
            if (configId == "") return true;
            if (project.PLMIsNew) return false;
            if (project.SchematicCADDoc.PLMIsNew) return false;
            if (project.PCBCADDoc.PLMIsNew) return false;
            if (project.FabricationCADDoc.PLMIsNew) return false;
            foreach (AssemblyCADDoc assm in project.AssemblyCADDocList)
            {
                if (assm.PLMIsNew) return false;
                if (assm.AssemblyPart.PLMIsNew) return false;
                if (assm.AssemblyPart.SchematicPart.PLMIsNew) return false;
                if (assm.AssemblyPart.BareBoardPart.PLMIsNew) return false;
            }
            return true;
        }

        /// <summary>
        /// Links only the nodes still marked new into the existing structure, then sends every item
        /// in one AML batch. PrepareAMLActions first switches fetched items to "edit", so
        /// relationships added to existing items are applied as edits. Items from
        /// PrepareNewArasItems keep their "add" action.
        /// </summary>
        private static void RegisterBrokenPLMStructure(ProjectCADDoc project)
        {
            PrepareAMLActions(project);

            // Only documents marked new get a CAD Structure link from the project here.
            if (project.SchematicCADDoc.PLMIsNew)
            {
                AddRelatedItem(project.ArasItem, project.SchematicCADDoc.ArasItem, "CAD Structure");
            }
            if (project.FabricationCADDoc.PLMIsNew)
            {
                AddRelatedItem(project.ArasItem, project.FabricationCADDoc.ArasItem, "CAD Structure");
            }
            if (project.PCBCADDoc.PLMIsNew)
            {
                AddRelatedItem(project.ArasItem, project.PCBCADDoc.ArasItem, "CAD Structure");
            }

            // firstStep is cleared at the end of each pass. Part CAD links of the sub-parts are
            // therefore added only for the first assembly, while Part BOM links from existing
            // assembly parts are added on every pass.
            bool firstStep = true;
            foreach (AssemblyCADDoc assm in project.AssemblyCADDocList)
            {
                //if some of true assembly is new we need to update broken assembly with his
                if (assm.PLMIsNew)
                {
                    AddRelatedItem(project.ArasItem, assm.ArasItem, "CAD Structure");
                }
                AssemblyPart part = assm.AssemblyPart;
                if (part.PLMIsNew)
                {
                    // A new assembly part gets a Part CAD link to its assembly document and Part
                    // BOM links to both sub-parts, whether or not those sub-parts are new.
                    AddRelatedItem(part.ArasItem, assm.ArasItem, "Part CAD");

                    AddRelatedItem(part.ArasItem, part.SchematicPart.ArasItem, "Part BOM");
                    AddRelatedItem(part.ArasItem, part.BareBoardPart.ArasItem, "Part BOM");
                }
                // A new assembly part got its links to the sub-parts above. The sub-parts are
                // shared by every assembly, so they are linked to their documents once.
                if (part.SchematicPart.PLMIsNew)
                {
                    // Only an assembly part that is not new needs the link here, since a new one
                    // was linked above; this avoids a second Part BOM relationship to the same
                    // sub-part.
                    if (!part.PLMIsNew)
                    {
                        AddRelatedItem(part.ArasItem, part.SchematicPart.ArasItem, "Part BOM");
                    }
                    if (firstStep)
                    {
                        AddRelatedItem(part.SchematicPart.ArasItem, project.SchematicCADDoc.ArasItem, "Part CAD");
                    }
                }
                if (part.BareBoardPart.PLMIsNew)
                {
                    if (!part.PLMIsNew)
                    {
                        AddRelatedItem(part.ArasItem, part.BareBoardPart.ArasItem, "Part BOM");
                    }
                    if (firstStep)
                    {
                        AddRelatedItem(part.BareBoardPart.ArasItem, project.FabricationCADDoc.ArasItem, "Part CAD");
                    }
                }
                firstStep = false;
            }

            // Items are appended in this order: assembly documents, then the schematic,
            // fabrication and PCB documents, the project, the two sub-parts once, and then each
            // assembly part. Every item that a relationship's get stub refers to sits earlier in
            // the batch than the item holding that relationship.
            StringBuilder partAMLs = new StringBuilder();
            foreach (AssemblyCADDoc assm in project.AssemblyCADDocList)
            {
                partAMLs.AppendLine(assm.ArasItem.node.ParentNode.InnerXml);
            }
            partAMLs.Append(project.SchematicCADDoc.ArasItem.node.ParentNode.InnerXml);
            partAMLs.Append(project.FabricationCADDoc.ArasItem.node.ParentNode.InnerXml);
            partAMLs.Append(project.PCBCADDoc.ArasItem.node.ParentNode.InnerXml);
            partAMLs.Append(project.ArasItem.node.ParentNode.InnerXml);

            bool isParent = true;
            foreach (AssemblyCADDoc assm in project.AssemblyCADDocList)
            {
                AssemblyPart part = assm.AssemblyPart;
                if (isParent)
                {
                    partAMLs.AppendLine(part.BareBoardPart.ArasItem.node.ParentNode.InnerXml);
                    partAMLs.AppendLine(part.SchematicPart.ArasItem.node.ParentNode.InnerXml);
                    isParent = false;
                }
                partAMLs.AppendLine(part.ArasItem.node.ParentNode.InnerXml);
            }

            // The fragments are wrapped in one AML root and sent as a single request. An error
            // item becomes an exception carrying the generic registration-failed message, which Do
            // shows.
            string AML = "<AML>" + partAMLs.ToString() + "</AML>";
            Item result = Utils.InnovatorInst.applyAML(AML);
            if (Utils.IsErrorItem(result))
            {
                string msg = Utils.GetString("PLMRegistraionFailed");
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// Links every node into a fresh structure. The project CAD item gets CAD Structure links
        /// to the three documents and to each assembly document. Each assembly part gets a Part CAD
        /// link to its assembly document and Part BOM links to its schematic and bare-board parts.
        /// Those two sub-parts get Part CAD links to the schematic and fabrication documents.
        /// </summary>
        private static void RegisterNewPLMStructure(ProjectCADDoc project)
        {

            // Items built by PrepareNewArasItems carry "add" and are left unchanged by this call.
            PrepareAMLActions(project);

            AddRelatedItem(project.ArasItem, project.SchematicCADDoc.ArasItem, "CAD Structure");
            AddRelatedItem(project.ArasItem, project.PCBCADDoc.ArasItem, "CAD Structure");
            AddRelatedItem(project.ArasItem, project.FabricationCADDoc.ArasItem, "CAD Structure");

            bool firstStep = true;
            foreach (AssemblyCADDoc assm in project.AssemblyCADDocList)
            {
                AssemblyPart part = assm.AssemblyPart;
                AddRelatedItem(project.ArasItem, assm.ArasItem, "CAD Structure");
                AddRelatedItem(part.ArasItem, assm.ArasItem, "Part CAD");
                // The schematic and bare-board parts are shared by every assembly, so they are
                // linked to their documents once.
                if (firstStep)
                {
                    firstStep = false;
                    AddRelatedItem(part.SchematicPart.ArasItem, project.SchematicCADDoc.ArasItem, "Part CAD");
                    AddRelatedItem(part.BareBoardPart.ArasItem, project.FabricationCADDoc.ArasItem, "Part CAD");
                }
                // assm.AssemblyPart is the same object as part, so these are the Part BOM links
                // from the assembly part to its two sub-parts.
                AddRelatedItem(part.ArasItem, assm.AssemblyPart.SchematicPart.ArasItem, "Part BOM");
                AddRelatedItem(part.ArasItem, assm.AssemblyPart.BareBoardPart.ArasItem, "Part BOM");
            }

            StringBuilder partAMLs = new StringBuilder();
            foreach (AssemblyCADDoc assm in project.AssemblyCADDocList)
            {
                partAMLs.AppendLine(assm.ArasItem.node.ParentNode.InnerXml);
            }
            partAMLs.Append(project.SchematicCADDoc.ArasItem.node.ParentNode.InnerXml);
            partAMLs.Append(project.FabricationCADDoc.ArasItem.node.ParentNode.InnerXml);
            partAMLs.Append(project.PCBCADDoc.ArasItem.node.ParentNode.InnerXml);
            partAMLs.Append(project.ArasItem.node.ParentNode.InnerXml);

            // isParent starts false here and is set true after the first pass, the reverse of
            // RegisterBrokenPLMStructure, with the same effect: the sub-parts are appended once.
            bool isParent = false;
            foreach (AssemblyCADDoc assm in project.AssemblyCADDocList)
            {
                AssemblyPart part = assm.AssemblyPart;
                if (!isParent)
                {
                    // As above, ParentNode.InnerXml gives the Item element itself with its
                    // relationships, and not the document that holds it.
                    partAMLs.AppendLine(part.BareBoardPart.ArasItem.node.ParentNode.InnerXml);
                    partAMLs.AppendLine(part.SchematicPart.ArasItem.node.ParentNode.InnerXml);
                    isParent = true;
                }
                partAMLs.AppendLine(part.ArasItem.node.ParentNode.InnerXml);
            }

            // Sent the same way as in RegisterBrokenPLMStructure, and any error item aborts with
            // the generic failure message.
            string AML = "<AML>" + partAMLs.ToString() + "</AML>";
            Item result = Utils.InnovatorInst.applyAML(AML);
            if (Utils.IsErrorItem(result))
            {
                string msg = Utils.GetString("PLMRegistraionFailed");
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// Creates unsaved "add" items with numbers and default properties for the project, its
        /// three documents, each assembly document, and each assembly part with its schematic and
        /// bare-board parts. With onlyForLost false, every node gets a new item. With it true, only
        /// nodes marked new do, and the rest keep their current ArasItem.
        /// </summary>
        private static void PrepareNewArasItems(ProjectCADDoc project, bool onlyForLost = false)
        {
            // One sequence value numbers every CAD item of this call: for example, 00042 gives
            // PRJ-00042, SCH-00042, PCB-00042, FABR-00042 and ASM-00042-<variant>. The value is
            // drawn even when onlyForLost leaves no CAD item to create.
            string nextSequence = Utils.InnovatorInst.getNextSequence("AC_ItemNumber");
            string fileName = Path.GetFileNameWithoutExtension(project.AltProject.DM_ProjectFileName());

            // The condition amounts to !onlyForLost || project.PLMIsNew, and the same form is used
            // for every node below.
            if ((onlyForLost && project.PLMIsNew) || !onlyForLost)
            {
                project.ArasItem = Utils.InnovatorInst.newItem("CAD", "add");
                project.ArasItem.setProperty("item_number", "PRJ-" + nextSequence);
                project.ArasItem.setProperty("name", fileName);
                project.ArasItem.setProperty("authoring_tool", GlobalVars.Client.GetProductName());
                project.ArasItem.setProperty("authoring_tool_version", Utils.GetProductVersion());
                project.ArasItem.setProperty("created_by_id", Utils.InnovatorInst.getUserID());
                project.ArasItem.setProperty("classification", "Electronic/Design");
                project.ArasItem.setProperty("description", "ECAD files container");
                project.ArasItem.setProperty("major_rev", "A");
                project.ArasItem.setProperty("state", "Preliminary");
            }

            SchematicCADDoc schematic = project.SchematicCADDoc;

            if ((onlyForLost && schematic.PLMIsNew) || !onlyForLost)
            {
                schematic.ArasItem = Utils.InnovatorInst.newItem("CAD", "add");
                schematic.ArasItem.setProperty("item_number", "SCH-" + nextSequence);
                schematic.ArasItem.setProperty("name", fileName + " - SCH");
                schematic.ArasItem.setProperty("authoring_tool", GlobalVars.Client.GetProductName());
                schematic.ArasItem.setProperty("authoring_tool_version", Utils.GetProductVersion());
                schematic.ArasItem.setProperty("created_by_id", Utils.InnovatorInst.getUserID());
                schematic.ArasItem.setProperty("classification", "Electronic/Logical");
                schematic.ArasItem.setProperty("description", "Schematic files container");
                schematic.ArasItem.setProperty("major_rev", "A");
                schematic.ArasItem.setProperty("state", "Preliminary");
            }

            PCBCADDoc pcb = project.PCBCADDoc;

            if ((onlyForLost && pcb.PLMIsNew) || !onlyForLost)
            {
                pcb.ArasItem = Utils.InnovatorInst.newItem("CAD", "add");
                pcb.ArasItem.setProperty("item_number", "PCB-" + nextSequence);
                pcb.ArasItem.setProperty("name", fileName + " - PCB");
                pcb.ArasItem.setProperty("authoring_tool", GlobalVars.Client.GetProductName());
                pcb.ArasItem.setProperty("authoring_tool_version", Utils.GetProductVersion());
                pcb.ArasItem.setProperty("created_by_id", Utils.InnovatorInst.getUserID());
                pcb.ArasItem.setProperty("classification", "Electronic/Physical");
                pcb.ArasItem.setProperty("description", "Layout files container");
                pcb.ArasItem.setProperty("major_rev", "A");
                pcb.ArasItem.setProperty("state", "Preliminary");
            }

            FabricationCADDoc fabricate = project.FabricationCADDoc;

            if ((onlyForLost && fabricate.PLMIsNew) || !onlyForLost)
            {
                fabricate.ArasItem = Utils.InnovatorInst.newItem("CAD", "add");
                fabricate.ArasItem.setProperty("item_number", "FABR-" + nextSequence);
                fabricate.ArasItem.setProperty("name", fileName + " - Fabrication");
                fabricate.ArasItem.setProperty("authoring_tool", GlobalVars.Client.GetProductName());
                fabricate.ArasItem.setProperty("authoring_tool_version", Utils.GetProductVersion());
                fabricate.ArasItem.setProperty("created_by_id", Utils.InnovatorInst.getUserID());
                fabricate.ArasItem.setProperty("classification", "Electronic/Manufacturing");
                fabricate.ArasItem.setProperty("description", "Bare board fabrication files container");
                fabricate.ArasItem.setProperty("major_rev", "A");
                fabricate.ArasItem.setProperty("state", "Preliminary");
            }

            // Assembly names come from the variant list by position, so the n-th assembly document
            // gets the n-th variant. ElementAt throws ArgumentOutOfRangeException if there are
            // fewer variants than assembly documents.
            List<string> assemblies = DataManager.GetVariants(project.AltProject);
            int counter = 0;

            foreach (AssemblyCADDoc assemblyItem in project.AssemblyCADDocList)
            {
                string assemblyName = assemblies.ElementAt(counter);
                counter = counter + 1;

                if ((onlyForLost && assemblyItem.PLMIsNew) || !onlyForLost)
                {
                    assemblyItem.ArasItem = Utils.InnovatorInst.newItem("CAD", "add");
                    assemblyItem.ArasItem.setProperty("item_number", "ASM-" + nextSequence + "-" + assemblyName);
                    assemblyItem.ArasItem.setProperty("name", fileName + " - " + assemblyName);
                    assemblyItem.ArasItem.setProperty("authoring_tool", GlobalVars.Client.GetProductName());
                    assemblyItem.ArasItem.setProperty("authoring_tool_version", Utils.GetProductVersion());
                    assemblyItem.ArasItem.setProperty("created_by_id", Utils.InnovatorInst.getUserID());
                    assemblyItem.ArasItem.setProperty("managed_by_id", Utils.InnovatorInst.getUserID());
                    assemblyItem.ArasItem.setProperty("classification", "Electronic/Assembly");
                    assemblyItem.ArasItem.setProperty("description", "Bare board fabrication files container");
                    assemblyItem.ArasItem.setProperty("major_rev", "A");
                    assemblyItem.ArasItem.setProperty("state", "Preliminary");
                }

                AssemblyPart part = assemblyItem.AssemblyPart;
                if ((onlyForLost && part.PLMIsNew) || !onlyForLost)
                {
                    // Each Part draws its own sequence value, separate from the one used for the
                    // CAD numbers above.
                    string pItemNumber = Utils.InnovatorInst.getNextSequence("AC_ItemNumber");
                    part.ArasItem = Utils.InnovatorInst.newItem("Part", "add");
                    part.ArasItem.setProperty("item_number", "PART-" + pItemNumber);
                    part.ArasItem.setProperty("name", fileName + " – " + assemblyName);
                    part.ArasItem.setProperty("created_by_id", Utils.InnovatorInst.getUserID());
                    part.ArasItem.setProperty("managed_by_id", Utils.InnovatorInst.getUserID());
                    part.ArasItem.setProperty("unit", "EA");
                    part.ArasItem.setProperty("make_buy", "Make");
                    part.ArasItem.setProperty("classification", "Assembly");
                    part.ArasItem.setProperty("description", "Bare board fabrication files container");
                    part.ArasItem.setProperty("major_rev", "A");
                    part.ArasItem.setProperty("state", "Preliminary");
                }

                SchematicPart sPart = part.SchematicPart;
                if ((onlyForLost && sPart.PLMIsNew) || !onlyForLost)
                {
                    string spItemNumber = Utils.InnovatorInst.getNextSequence("AC_ItemNumber");
                    sPart.ArasItem = Utils.InnovatorInst.newItem("Part", "add");
                    sPart.ArasItem.setProperty("item_number", "PART-" + spItemNumber);
                    sPart.ArasItem.setProperty("name", fileName + " – SCH");
                    sPart.ArasItem.setProperty("created_by_id", Utils.InnovatorInst.getUserID());
                    sPart.ArasItem.setProperty("managed_by_id", Utils.InnovatorInst.getUserID());
                    sPart.ArasItem.setProperty("unit", "EA");
                    sPart.ArasItem.setProperty("make_buy", "Make");
                    sPart.ArasItem.setProperty("classification", "Assembly");
                    sPart.ArasItem.setProperty("description", "Bare board fabrication files container");
                    sPart.ArasItem.setProperty("major_rev", "A");
                    sPart.ArasItem.setProperty("state", "Preliminary");
                }

                BareBoardPart bbPart = part.BareBoardPart;
                if ((onlyForLost && bbPart.PLMIsNew) || !onlyForLost)
                {
                    string bbpItemNumber = Utils.InnovatorInst.getNextSequence("AC_ItemNumber");
                    bbPart.ArasItem = Utils.InnovatorInst.newItem("Part", "add");
                    bbPart.ArasItem.setProperty("item_number", "PART-" + bbpItemNumber);
                    bbPart.ArasItem.setProperty("name", fileName + " – Bare Board");
                    bbPart.ArasItem.setProperty("created_by_id", Utils.InnovatorInst.getUserID());
                    bbPart.ArasItem.setProperty("managed_by_id", Utils.InnovatorInst.getUserID());
                    bbPart.ArasItem.setProperty("unit", "EA");
                    bbPart.ArasItem.setProperty("make_buy", "Make");
                    bbPart.ArasItem.setProperty("classification", "Component");
                    bbPart.ArasItem.setProperty("description", "Bare board fabrication files container");
                    bbPart.ArasItem.setProperty("major_rev", "A");
                    bbPart.ArasItem.setProperty("state", "Preliminary");
                }
            }
        }

        /// <summary>
        /// Finds the items for the stored config ids and attaches them to the tree. One AML holds
        /// two get requests: a CAD query listing the ids of the project, its three documents and
        /// every assembly document, and a Part query listing each assembly part with its schematic
        /// and bare-board parts. Each node is then matched against the result through
        /// UpdateAssotiatedItem, and a node with no match keeps its previous ArasItem.
        /// </summary>
        private static void GetAndAttachArasItems(ProjectCADDoc project)
        {
            // AML opens the root element and AML2 closes it, so the two formatted strings form
            // valid XML only when joined.
            string AML = "<AML><Item action=\"get\" type=\"CAD\"><config_id condition=\"in\">{0}</config_id></Item>";
            StringBuilder configsIDs = new StringBuilder();

            string AML2 = "<Item action=\"get\" type=\"Part\"><config_id condition=\"in\">{0}</config_id></Item></AML>";
            StringBuilder partIDs = new StringBuilder();

            string tItemId = "";

            tItemId = project.ECAD_RelItemConfigId;
            // Each id is quoted for the in-list, and only the first CAD id has no leading comma;
            // ids A, B, C and D give 'A','B','C','D'.
            configsIDs.AppendFormat("'{0}'", EscapeAmlValue(tItemId));
            tItemId = project.SchematicCADDoc.ECAD_RelItemConfigId;
            configsIDs.AppendFormat(",'{0}'", EscapeAmlValue(tItemId));
            tItemId = project.PCBCADDoc.ECAD_RelItemConfigId;
            configsIDs.AppendFormat(",'{0}'", EscapeAmlValue(tItemId));
            tItemId = project.FabricationCADDoc.ECAD_RelItemConfigId;
            configsIDs.AppendFormat(",'{0}'", EscapeAmlValue(tItemId));

            int counter = 0;
            foreach (AssemblyCADDoc assembly in project.AssemblyCADDocList)
            {
                counter++;
                tItemId = assembly.ECAD_RelItemConfigId;
                configsIDs.AppendFormat(",'{0}'", EscapeAmlValue(tItemId));

                AssemblyPart part = assembly.AssemblyPart;
                tItemId = part.ECAD_RelItemConfigId;
                // counter is 1 only for the first assembly, which keeps a leading comma out of the
                // Part list. With one assembly the list reads 'P','S','B', and with more
                // assemblies every sub-part id appears once per assembly.
                partIDs.AppendFormat((counter==1)? "'{0}'" : ",'{0}'", EscapeAmlValue(tItemId));
                tItemId = part.SchematicPart.ECAD_RelItemConfigId;
                partIDs.AppendFormat(",'{0}'", EscapeAmlValue(tItemId));
                tItemId = part.BareBoardPart.ECAD_RelItemConfigId;
                partIDs.AppendFormat(",'{0}'", EscapeAmlValue(tItemId));
            }

            string cadAML = string.Format(AML, configsIDs.ToString());
            string partAML = string.Format(AML2, partIDs.ToString());

            // Both queries go out in one request, and an error item aborts with the generic
            // failure message.
            Item result = Utils.InnovatorInst.applyAML(cadAML + partAML);

            if (Utils.IsErrorItem(result))
            {
                string msg = Utils.GetString("PLMRegistraionFailed");
                throw new Exception(msg);
            }
            // The stored config ids are passed explicitly, so the lookup uses them rather than the
            // node's PLMConfigId.
            UpdateAssotiatedItem(result, project, project.ECAD_RelItemConfigId);
            UpdateAssotiatedItem(result, project.SchematicCADDoc, project.SchematicCADDoc.ECAD_RelItemConfigId);
            UpdateAssotiatedItem(result, project.PCBCADDoc, project.PCBCADDoc.ECAD_RelItemConfigId);
            UpdateAssotiatedItem(result, project.FabricationCADDoc, project.FabricationCADDoc.ECAD_RelItemConfigId);

            foreach (AssemblyCADDoc assemblyAlt in project.AssemblyCADDocList)
            {
                AssemblyPart part = assemblyAlt.AssemblyPart;
                UpdateAssotiatedItem(result, assemblyAlt, assemblyAlt.ECAD_RelItemConfigId);
                UpdateAssotiatedItem(result, part, part.ECAD_RelItemConfigId);
                UpdateAssotiatedItem(result, part.BareBoardPart, part.BareBoardPart.ECAD_RelItemConfigId);
                UpdateAssotiatedItem(result, part.SchematicPart, part.SchematicPart.ECAD_RelItemConfigId);
            }

        }

        /// <summary>
        /// Doubles single quotes for the quoted in-list, then XML-escapes the result for the AML
        /// text. For example, a'b becomes a''b and then a&amp;apos;&amp;apos;b, which the XML
        /// parser reads back as a''b. A null passes through, and AppendFormat then writes nothing
        /// between the quotes.
        /// </summary>
        private static string EscapeAmlValue(string value)
        {
            if (value == null) return value;
            return System.Security.SecurityElement.Escape(value.Replace("'", "''"));
        }

        /// <summary>
        /// Adds to sourceItem a new relationship of type relationType. Its related item is a bare
        /// get request carrying only the type and id of relatedItem. The related item is not
        /// nested, so its own add or edit goes into the batch separately. The caller's object is
        /// untouched, because only the local parameter is reassigned.
        /// </summary>
        private static void AddRelatedItem(Item sourceItem, Item relatedItem, string relationType)
        {
            string itemId = relatedItem.getID();
            string itemType = relatedItem.getType();
            relatedItem = Utils.InnovatorInst.newItem(itemType, "get");
            relatedItem.setID(itemId);

            Item relationship = Utils.InnovatorInst.newItem(relationType, "add");
            sourceItem.addRelationship(relationship);
            relationship.setRelatedItem(relatedItem);
        }

        /// <summary>
        /// Runs over every node, new or not, so each item has an action that fits a write batch
        /// before the relationships are added.
        /// </summary>
        private static void PrepareAMLActions(ProjectCADDoc project)
        {
            PrepareAMLAction(project.ArasItem);
            PrepareAMLAction(project.SchematicCADDoc.ArasItem);
            PrepareAMLAction(project.PCBCADDoc.ArasItem);
            PrepareAMLAction(project.FabricationCADDoc.ArasItem);
            foreach (AssemblyCADDoc assemblyItem in project.AssemblyCADDocList)
            {
                PrepareAMLAction(assemblyItem.ArasItem);
                PrepareAMLAction(assemblyItem.AssemblyPart.ArasItem);
                PrepareAMLAction(assemblyItem.AssemblyPart.BareBoardPart.ArasItem);
                PrepareAMLAction(assemblyItem.AssemblyPart.SchematicPart.ArasItem);
            }
        }

        /// <summary>
        /// Items with no action or with "get" came from a query and become "edit", so sending them
        /// again changes the existing item; "add" and any other action are kept.
        /// </summary>
        private static void PrepareAMLAction(Item item)
        {
            string action = item.getAction();
            switch (action)
            {
                case "":
                case "get":
                    item.setAction("edit");
                    break;
            }
        }

        /// <summary>
        /// Reads back the project CAD item with its CAD Structure children, and each assembly part
        /// with its Part BOM children, both selected by item id. Every node is then rematched
        /// against that one result. UpdateAssotiatedItem searches the whole result with //Item, so
        /// documents are found nested under the project and sub-parts under the assembly parts.
        /// </summary>
        private static void UpdateAssotiatedItems(ProjectCADDoc project)
        {
            StringBuilder AML = new StringBuilder();

            string projectMask = "<Item action=\"get\" type=\"CAD\" id=\"{0}\"><Relationships>" +
                "<Item action=\"get\" type=\"CAD Structure\"><related_id>" +
                "<Item action=\"get\" type=\"CAD\" ></Item></related_id>" +
                "</Item></Relationships></Item>";
            string partMask = "<Item action=\"get\" type=\"Part\" id=\"{0}\"><Relationships>" +
                "<Item action=\"get\" type=\"Part BOM\"><related_id>" +
                "<Item action=\"get\" type=\"Part\" ></Item></related_id>" +
                "</Item></Relationships></Item>";

            AML.Append("<AML>");
            AML.AppendFormat(projectMask, project.PLMItemId);

            foreach (AssemblyCADDoc assemblyItem in project.AssemblyCADDocList)
            {
                AssemblyPart part = assemblyItem.AssemblyPart;
                AML.AppendFormat(partMask, part.PLMItemId);
            }
            AML.Append("</AML>");

            string query = AML.ToString();
            Item result = Utils.InnovatorInst.applyAML(query);

            if (Utils.IsErrorItem(result))
            {
                string msg = Utils.GetString("PLMRegistraionFailed");
                throw new Exception(msg);
            }
            // An empty config id makes each lookup fall back to the node's PLMConfigId.
            UpdateAssotiatedItem(result, project, "");
            UpdateAssotiatedItem(result, project.SchematicCADDoc, "");
            UpdateAssotiatedItem(result, project.PCBCADDoc, "");
            UpdateAssotiatedItem(result, project.FabricationCADDoc, "");

            foreach (AssemblyCADDoc assemblyAlt in project.AssemblyCADDocList)
            {
                UpdateAssotiatedItem(result, assemblyAlt, "");
                UpdateAssotiatedItem(result, assemblyAlt.AssemblyPart, "");
                UpdateAssotiatedItem(result, assemblyAlt.AssemblyPart.BareBoardPart, "");
                UpdateAssotiatedItem(result, assemblyAlt.AssemblyPart.SchematicPart, "");
            }
        }

        /// <summary>
        /// Points assotiatedItem.ArasItem at the first matching Item in the result. It tries, in
        /// turn, the config id (configId, or PLMConfigId when configId is empty), the id attribute
        /// and item_number, and each key is tried only when it is non-empty. For example, configId
        /// X1 gives the XPath //Item[config_id='X1']. When nothing matches, ArasItem is left as it
        /// was.
        /// </summary>
        private static void UpdateAssotiatedItem(Item item, PLMItem assotiatedItem, string configId = "")
        {
            if (configId == "")
            {
                configId = assotiatedItem.PLMConfigId;
            }
            Item result;
            if (!string.IsNullOrEmpty(configId))
            {
                result = item.getItemsByXPath("//Item[config_id='" + configId + "']");
                if (result.getItemCount() > 0)
                {
                    result = result.getItemByIndex(0);
                    assotiatedItem.ArasItem = result;
                    return;
                }
            }
            string itemId = assotiatedItem.PLMItemId;
            if (!string.IsNullOrEmpty(itemId))
            {
                result = item.getItemsByXPath("//Item[@id='" + itemId + "']");
                if (result.getItemCount() > 0)
                {
                    result = result.getItemByIndex(0);
                    assotiatedItem.ArasItem = result;
                    return;
                }
            }
            string itemNumber = assotiatedItem.PLMItemNumber;
            if (!string.IsNullOrEmpty(itemNumber))
            {
                result = item.getItemsByXPath("//Item[item_number='" + itemNumber + "']");
                if (result.getItemCount() > 0)
                {
                    result = result.getItemByIndex(0);
                    assotiatedItem.ArasItem = result;
                }
            }
        }

        /// <summary>
        /// Blanks the stored database, config ids and configs of every node and writes them with
        /// FlushParams. It then saves the project through the workspace manager command and,
        /// through ref, replaces the caller's variable with a tree rebuilt by
        /// CreatePLMStructure(null), on which it runs UpdateStatuses.
        /// </summary>
        public static void ClearProjectProperties(ref ProjectCADDoc project)
        {
            project.ECAD_RelDataBase = "";
            project.ECAD_RelItemConfigId = "";
            project.SchematicCADDoc.ECAD_RelItemConfigId = "";
            project.SchematicCADDoc.ECAD_RelConfig = "";
            project.PCBCADDoc.ECAD_RelItemConfigId = "";
            project.PCBCADDoc.ECAD_RelConfig = "";
            project.FabricationCADDoc.ECAD_RelItemConfigId = "";
            project.FabricationCADDoc.ECAD_RelConfig = "";
            foreach (AssemblyCADDoc assemblyItem in project.AssemblyCADDocList)
            {
                assemblyItem.ECAD_RelItemConfigId = "";
                assemblyItem.ECAD_RelConfig = "";
                AssemblyPart part = assemblyItem.AssemblyPart;
                part.ECAD_RelItemConfigId = "";
                part.BareBoardPart.ECAD_RelItemConfigId = "";
                part.SchematicPart.ECAD_RelItemConfigId = "";
            }
            project.FlushParams();
            string parameters = "";
            DXP.Utils.SetParamterValue(ref parameters, "ObjectKind", "Project");
            DXP.Utils.MessageRouterSendCommandToModule("WorkspaceManager:SaveObject", ref parameters, null);
            project = DataManager.CreatePLMStructure(null);
            UpdateStatuses(project);
        }

        /// <summary>
        /// Copies each node's PLM config id into ECAD_RelItemConfigId and its classification into
        /// ECAD_RelType; the schematic and bare-board parts get no ECAD_RelType. The current
        /// database name is stored as well, and CheckDataBase compares it on the next run.
        /// UpdateStatuses and ProjectNotRegistered test the stored config id.
        /// </summary>
        private static void UpdateAltiumProperties(ProjectCADDoc project)
        {
            project.ECAD_RelDataBase = Utils.CurrentDataBaseName;
            project.ECAD_RelItemConfigId = project.PLMConfigId;
            project.ECAD_RelType = project.PLMClassification;

            project.SchematicCADDoc.ECAD_RelItemConfigId = project.SchematicCADDoc.PLMConfigId;
            project.SchematicCADDoc.ECAD_RelType = project.SchematicCADDoc.PLMClassification;

            project.PCBCADDoc.ECAD_RelItemConfigId = project.PCBCADDoc.PLMConfigId;
            project.PCBCADDoc.ECAD_RelType = project.PCBCADDoc.PLMClassification;

            project.FabricationCADDoc.ECAD_RelItemConfigId = project.FabricationCADDoc.PLMConfigId;
            project.FabricationCADDoc.ECAD_RelType = project.FabricationCADDoc.PLMClassification;
            foreach (AssemblyCADDoc assemblyItem in project.AssemblyCADDocList)
            {
                assemblyItem.ECAD_RelItemConfigId = assemblyItem.PLMConfigId;
                assemblyItem.ECAD_RelType = assemblyItem.PLMClassification;
                AssemblyPart part = assemblyItem.AssemblyPart;
                part.ECAD_RelItemConfigId = part.PLMConfigId;
                part.ECAD_RelType = part.PLMClassification;
                part.BareBoardPart.ECAD_RelItemConfigId = part.BareBoardPart.PLMConfigId;
                part.SchematicPart.ECAD_RelItemConfigId = part.SchematicPart.PLMConfigId;
            }
        }
    }
}
