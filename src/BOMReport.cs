/*
 * Builds a per-variant BOM comparison report between the Altium design data and the Aras PLM
 * items, then shows it in a dialog. Do checks the licence and project registration, builds a
 * disconnected PLM_Structure mirror of the project, fills in statuses and component lists, and
 * calls GenerateBomReportList once per variant. Each BOMReport is a list of BOMReportRow objects:
 * three fixed rows for assembly, bare board and schematic, then one row per component. Each row
 * holds BOMStatus cells whose IsDifference flag marks a mismatch. The nested report types can be
 * deep-copied, so a caller can edit a copy without changing the original.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace WelneZo
{
    /// <summary>
    /// Static entry point and helpers for the BOM report command. All state is passed in through
    /// the ProjectCADDoc argument, so the class keeps no fields of its own.
    /// </summary>
    static class BOMReportCommnad
    {
        /// <summary>
        /// Runs the whole command: licence check, registration check, building the PLM structure,
        /// building one report per variant, then the modal BOMForm. A CancelException from any step
        /// ends the command without a message. Any other exception, including the one for an
        /// unregistered project, is shown to the user as its message text.
        /// </summary>
        public static void Do()
        {
            try
            {
                // An invalid licence shows the localized LicenseError text and returns before any
                // project is loaded.
                if (!Utils.IsLicenseValid())
                {
                    string licenseError = Utils.GetString("LicenseError");
                    Utils.ShowMessage(licenseError);
                    return;
                }

                // load project from working folder
                EDP.IProject altiumProject = DataManager.GetCurProject();

                // make sure this project has already been registered
                if (!DataManager.IsRegistered(altiumProject))
                {
                    // Thrown rather than shown directly so that the shared catch at the bottom
                    // shows the message and ends the command.
                    throw new Exception(Utils.GetString("NotRegisteredProject"));
                }

                // create a PLM abstraction that mirrors the project, assembly, and parts in Altium, 
                // but remain disconnected from Altium 
                PLM_Structure.ProjectCADDoc plmProject = DataManager.CreatePLMStructure(altiumProject);

                // GenerateBomReportList reads plmProject only after this call and the two Collect
                // calls below, so they must run first for the report to see their results.
                DataManager.UpdateStatuses(plmProject);

                // save BOM components to PLM_Structure.ProjectCADDoc
                DataManager.CollectBOMComponents(plmProject);

                // save PLM components to PLM_Structure.ProjectCADDoc
                DataManager.CollectPLMComponents(plmProject);

                // start the User Interface
                List<string> variants = DataManager.GetVariants(altiumProject);
                // The variants list drives both the reports and the form. AddComponents and
                // AddAssembly look up an assembly document whose ECAD_RelVariant equals each
                // variant name, so a variant without a matching document makes First throw, and
                // the catch below shows that error.
                List<BOMReport> bomReportList = GenerateBomReportList(plmProject, variants);
                BOMForm bomForm = new BOMForm(plmProject, bomReportList, variants);
                bomForm.ShowDialog();
            }
            catch (CancelException)
            {
            }
            catch (Exception ex)
            {
                // Any failure, whether in loading, in a PLM query or in building the report, ends
                // here as a plain message box, and no dialog is shown.
                Utils.ShowMessage(ex.Message);
            }
        }

        /// <summary>
        /// Searches every assembly of the project for the first component whose ECAD_RelPartNumber
        /// equals partNumber, then creates it in PLM. Only that first match is handled, because the
        /// method returns right after it; other components with the same part number are left
        /// untouched. If nothing matches, the method does nothing.
        /// </summary>
        public static void CreateMissedCompPart(PLM_Structure.ProjectCADDoc project, string partNumber)
        {
            Aras.IOM.Item newItem;

            foreach (PLM_Structure.AssemblyCADDoc asmCad in project.AssemblyCADDocList)
            {
                PLM_Structure.AssemblyPart asmPart = asmCad.AssemblyPart;

                foreach (KeyValuePair<string, List<PLM_Structure.ComponentPart>> valuePair in asmPart.ComponentPartDic)
                {
                    foreach (PLM_Structure.ComponentPart compPart in valuePair.Value)
                    {
                        if (compPart.ECAD_RelPartNumber == partNumber)
                        {
                            // Prepares the component's part, part-BOM and BOM-instance Aras items
                            // before they are applied below.
                            DataManager.PrepareNewComponentInPLM(asmPart, compPart);

                            // The three applies run in this order: part first, then the part BOM
                            // link, then the BOM instance. Each result is passed to
                            // Utils.IsErrorItem with true before the next apply runs.
                            newItem = compPart.ArasItem.apply();
                            Utils.IsErrorItem(newItem, true);

                            newItem = compPart.PLM_PartBOMItem.ArasItem.apply();
                            Utils.IsErrorItem(newItem, true);

                            newItem = compPart.PLM_BOMInstanceItem.ArasItem.apply();
                            Utils.IsErrorItem(newItem, true);

                            // Returns after the first match, so the outer loops never go on to a
                            // second component with the same part number.
                            return;
                        }
                    }
                }
            }
        }

        //---------------------------------------
        #region BOMReport Helper Functions
        //---------------------------------------
        public static List<BOMReport> GenerateBomReportList(PLM_Structure.ProjectCADDoc project, List<string> variants)
        {
            // Builds one report per variant name, in the order of the variants list. An empty list
            // gives an empty result without touching the project.
            List<BOMReport> list = new List<BOMReport>();

            foreach (string variant in variants)
            {
                list.Add(GenerateBomReport(project, variant));
            }

            return list;
        }

        /// <summary>
        /// Row order in the finished report is fixed by the call order below: Assembly, Bare board,
        /// Schematic, then every component row.
        /// </summary>
        private static BOMReport GenerateBomReport(PLM_Structure.ProjectCADDoc project, string variantName)
        {
            BOMReport infoViewBOM = new BOMReport();

            infoViewBOM.VariantName = variantName;
            // AddAssembly picks the assembly document that matches the variant name, while
            // AddBareBoard and AddSchematic read from the first assembly document in the list.
            AddAssembly(infoViewBOM, project);
            AddBareBoard(infoViewBOM, project);
            AddSchematic(infoViewBOM, project);
            AddComponents(infoViewBOM, project);

            return infoViewBOM;
        }

        /// <summary>
        /// Adds one row per ComponentPart of the variant's assembly, in dictionary-value order. It
        /// first collects the BOM instance ids and fetches all those instances with a single AML
        /// query. It then matches each component to its fetched instance, which supplies the
        /// property values for the details comparison.
        /// </summary>
        private static void AddComponents(BOMReport bomReport, PLM_Structure.ProjectCADDoc project)
        {
            // Enumerable.First throws InvalidOperationException when no assembly document has this
            // variant name; Do's catch shows that error.
            PLM_Structure.AssemblyCADDoc assemblyCAD = project.AssemblyCADDocList.First(a => a.ECAD_RelVariant == bomReport.VariantName);
            PLM_Structure.AssemblyPart asmPart = assemblyCAD.AssemblyPart;
            // Only components that already have a BOM instance item contribute an id to the query.
            List<string> ids = new List<string>();

            foreach (List<PLM_Structure.ComponentPart> compPartList in asmPart.ComponentPartDic.Values)
            {
                foreach (PLM_Structure.ComponentPart compPart in compPartList)
                {
                    if (compPart.PLM_BOMInstanceItem != null)
                    {
                        string id = compPart.PLM_BOMInstanceItem.PLMItemId;
                        ids.Add(id);
                    }
                }
            }

            // The {0} placeholder is filled with the joined id list so that a single get request
            // with an "in" condition returns every instance at once, instead of one server call
            // per component.
            string query = "<AML><Item action=\"get\" type=\"BOM Instance\"><id condition=\"in\">{0}</id></Item></AML>";
            query = string.Format(query, Utils.Join(ids, ",", "'", "'"));

            // The result holds every instance the server returned. It is searched by id below
            // instead of being indexed by position, because the order of the result is not tied to
            // the order of the components.
            Aras.IOM.Item bomInstanceItems = Utils.InnovatorInst.applyAML(query);

            foreach (List<PLM_Structure.ComponentPart> compPartList in asmPart.ComponentPartDic.Values)
            {
                foreach (PLM_Structure.ComponentPart compPart in compPartList)
                {
                    // Quantity is always 1 because each component row stands for one reference
                    // designator. The status cells are filled by the overloads in the Get Statuses
                    // region.
                    BOMReportRow bomRow = new BOMReportRow();

                    //RefDes
                    bomRow.RefDes = new BOMStatus(compPart.ECAD_RefDes);

                    //PCB part
                    bomRow.PCBPart = new BOMStatus(compPart.ECAD_ItemId);

                    //PLM Part
                    bomRow.PLMPart = GetPLMPart(compPart, compPart);

                    // Quantity
                    bomRow.Quantity = 1;

                    //PLM State
                    bomRow.PLMState = GetPLMState(compPart, compPart);

                    //Vault state
                    bomRow.VaultState = GetVaultState(compPart);

                    //BOM PLM
                    bomRow.BOMPLM = GetBOMPLMState(compPart);

                    //BOM BOM
                    bomRow.BOMBOM = GetBOMBOMState(compPart);

                    //Get Details
                    
                    Aras.IOM.Item matchingInstances = bomInstanceItems.getItemsByXPath("//Item[@id='" + compPart.PLM_BOMInstanceItem.PLMItemId + "']");
                    // Prefers the instance fetched from the server. When the XPath search finds no
                    // item with that id, it falls back to the Aras item already held on the
                    // component, so the details comparison still has something to read.
                    Aras.IOM.Item bomInstanceItem = null;

                    // If several items share the id, the first one is used.
                    if (matchingInstances.getItemCount() < 1)
                    {
                        bomInstanceItem = compPart.PLM_BOMInstanceItem.ArasItem;
                    }
                    else
                    {
                        bomInstanceItem = matchingInstances.getItemByIndex(0);
                    }


                    // Must run after BOMPLM and BOMBOM are set, because GenerateBOMReportDetails
                    // only compares properties for a status that is not already flagged.
                    GenerateBOMReportDetails(bomRow, compPart, bomInstanceItem, compPart.ArasItem);

                    bomReport.BOMRows.Add(bomRow);
                } // For each compPart in compPartList loop
            }// For each compPartList in asmPart.ComponentPartDic.Value loop

        }

        /// <summary>
        /// Adds detail cells for every part property whose metadata has BOMCheck set. The first
        /// pass compares BOM instance properties with the PCB parameters and feeds BOMBOM; the
        /// second compares the PLM part's properties with the same PCB parameters and feeds BOMPLM.
        /// A pass is skipped entirely when its status is already a difference, such as Unassigned
        /// or Missing, so a row gets 0, 1 or 2 detail cells per checked property.
        /// </summary>
        private static void GenerateBOMReportDetails(BOMReportRow bomRow, PLM_Structure.ComponentPart compPart, Aras.IOM.Item bomInstanceItem, Aras.IOM.Item plmPart)
        {
            PLMPartMetadataSettings settings = Preferences.GetPLMPartMetadataSettings();

            List<string> partPropertyList = settings.GetPartPropertyList();

            // The guard is checked only once, before the loop. When one property marks BOMBOM as
            // different, the loop still continues and records every other checked property.
            if (!bomRow.BOMBOM.IsDifference)
            {
                foreach (string partProperty in partPropertyList)
                {
                    PLMPartMetadata partData = settings.GetDataForPartProperty(partProperty);

                    if (partData.BOMCheck)
                    {
                        // A missing PLM property reads as "" through the default argument, so it
                        // takes the IsNullOrEmpty path below.
                        string plmValue = bomInstanceItem.getProperty(partData.PLMPartProperty, "");
                        string pcbValue = compPart.ECAD_GetParam(partData.ECADComponentProperty);

                        BOMReportDetails bomRowDetail = new BOMReportDetails();

                        bomRowDetail.PLMPropType = new BOMStatus("Instance");
                        bomRowDetail.PLMPropName = new BOMStatus(partData.PLMPartProperty);
                        bomRowDetail.PLMPropValue = new BOMStatus(plmValue);

                        bomRowDetail.PCBPropName = new BOMStatus(partData.ECADComponentProperty);
                        bomRowDetail.PCBPropValue = new BOMStatus(pcbValue);

                        // The comparison ignores case, so "10K" and "10k" match. Both values empty
                        // also compare equal, but the Missing checks below still flag that case.
                        if (string.Compare(plmValue, pcbValue, true) != 0)
                        {
                            bomRow.BOMBOM.IsDifference = true;
                            bomRow.BOMBOM.Value = "Differences";

                            bomRowDetail.PLMPropValue.IsDifference = true;
                            bomRowDetail.PCBPropValue.IsDifference = true;
                        }

                        // Missing overrides the Differences text set just above. Because every
                        // checked property writes the row status in turn, the final text comes
                        // from the last one that failed. For example, property A missing and then
                        // property B differing leaves BOMBOM as "Differences", while the reverse
                        // order leaves "Missing".
                        if (String.IsNullOrEmpty(plmValue))
                        {
                            bomRowDetail.PLMPropValue.Value = "Missing";
                            bomRowDetail.PLMPropValue.IsDifference = true;
                            bomRow.BOMBOM.IsDifference = true;
                            bomRow.BOMBOM.Value = "Missing";
                        }

                        if (String.IsNullOrEmpty(pcbValue))
                        {
                            bomRowDetail.PCBPropValue.Value = "Missing";
                            bomRowDetail.PCBPropValue.IsDifference = true;
                            bomRow.BOMBOM.IsDifference = true;
                            bomRow.BOMBOM.Value = "Missing";
                        }

                        bomRow.BOMReportDetailsList.Add(bomRowDetail);
                    }
                }
            }//If

            // Same rules as the instance pass above, but values come from the component's PLM part
            // item and results go to BOMPLM. The detail type "Metadata" tells these cells apart
            // from the "Instance" cells in the same list.
            if (!bomRow.BOMPLM.IsDifference)
            {
                foreach (string partProperty in partPropertyList)
                {
                    PLMPartMetadata partData = settings.GetDataForPartProperty(partProperty);

                    if (partData.BOMCheck)
                    {
                        // plmPart is the compPart.ArasItem passed in by AddComponents, not the
                        // fetched BOM instance.
                        string plmValue = plmPart.getProperty(partData.PLMPartProperty, "");
                        string pcbValue = compPart.ECAD_GetParam(partData.ECADComponentProperty);

                        BOMReportDetails bomRowDetail = new BOMReportDetails();

                        bomRowDetail.PLMPropType = new BOMStatus("Metadata");
                        bomRowDetail.PLMPropName = new BOMStatus(partData.PLMPartProperty);
                        bomRowDetail.PLMPropValue = new BOMStatus(plmValue);

                        bomRowDetail.PCBPropName = new BOMStatus(partData.ECADComponentProperty);
                        bomRowDetail.PCBPropValue = new BOMStatus(pcbValue);

                        if (string.Compare(plmValue, pcbValue, true) != 0)
                        {
                            bomRow.BOMPLM.IsDifference = true;
                            bomRow.BOMPLM.Value = "Differences";

                            bomRowDetail.PLMPropValue.IsDifference = true;
                            bomRowDetail.PCBPropValue.IsDifference = true;
                        }

                        if (String.IsNullOrEmpty(plmValue))
                        {
                            bomRowDetail.PLMPropValue.Value = "Missing";
                            bomRowDetail.PLMPropValue.IsDifference = true;
                            bomRow.BOMPLM.IsDifference = true;
                            bomRow.BOMPLM.Value = "Missing";
                        }

                        if (String.IsNullOrEmpty(pcbValue))
                        {
                            bomRowDetail.PCBPropValue.Value = "Missing";
                            bomRowDetail.PCBPropValue.IsDifference = true;
                            bomRow.BOMPLM.IsDifference = true;
                            bomRow.BOMPLM.Value = "Missing";
                        }

                        bomRow.BOMReportDetailsList.Add(bomRowDetail);
                    }
                }
            }//If
        }

        #region Add Elements

        /// <summary>
        /// Builds the Assembly row from the assembly document whose variant matches the report. Its
        /// vault state comes from that document's related project config.
        /// </summary>
        private static void AddAssembly(BOMReport bomReport, PLM_Structure.ProjectCADDoc project)
        {
            PLM_Structure.AssemblyCADDoc assemblyCAD = project.AssemblyCADDocList.First(a => a.ECAD_RelVariant == bomReport.VariantName);
            PLM_Structure.AssemblyPart asmPart = assemblyCAD.AssemblyPart;

            BOMReportRow bomRow = new BOMReportRow();

            //RefDes
            bomRow.RefDes = new BOMStatus("Assembly");

            //PCB part
            bomRow.PCBPart = new BOMStatus("Assembly");

            //PLM Part
            bomRow.PLMPart = GetPLMPart(asmPart); 

            //Quantity
            bomRow.Quantity = 1;

            //PLM State
            bomRow.PLMState = GetPLMState(asmPart);

            //Vault state
            bomRow.VaultState = GetVaultState(assemblyCAD);

            //BOM PLM
            bomRow.BOMPLM = GetBOMPLMState(asmPart);

            //BOM BOM
            bomRow.BOMBOM = GetBOMBOMState(asmPart);

            bomReport.BOMRows.Add(bomRow);
        }

        /// <summary>
        /// Builds the Bare board row. The board part is read from the first assembly document in
        /// the list; the report's variant name is not used here.
        /// </summary>
        private static void AddBareBoard(BOMReport bomReport, PLM_Structure.ProjectCADDoc project)
        {
            PLM_Structure.AssemblyCADDoc assemblyCAD = project.AssemblyCADDocList.First();
            PLM_Structure.AssemblyPart asmPart = assemblyCAD.AssemblyPart;
            PLM_Structure.BareBoardPart boardPart = asmPart.BareBoardPart;

            BOMReportRow bomRow = new BOMReportRow();

            //RefDes
            bomRow.RefDes = new BOMStatus("Bare board");

            //PCB part
            bomRow.PCBPart = new BOMStatus("Bare board");

            //PLM Part
            bomRow.PLMPart = GetPLMPart(boardPart);

            //Quantity
            bomRow.Quantity = 1;

            //PLM State
            bomRow.PLMState = GetPLMState(boardPart);

            //Vault state
            bomRow.VaultState = GetVaultState(assemblyCAD);

            //BOM PLM
            bomRow.BOMPLM = GetBOMPLMState(boardPart);

            //BOM BOM
            bomRow.BOMBOM = GetBOMBOMState(boardPart);

            bomReport.BOMRows.Add(bomRow);
        }

        /// <summary>
        /// Builds the Schematic row. Like the bare board, the schematic part is read from the first
        /// assembly document in the list.
        /// </summary>
        private static void AddSchematic(BOMReport bomReport, PLM_Structure.ProjectCADDoc project)
        {
            PLM_Structure.AssemblyCADDoc assemblyCAD = project.AssemblyCADDocList.First();
            PLM_Structure.AssemblyPart asmPart = assemblyCAD.AssemblyPart;
            PLM_Structure.SchematicPart schPart = asmPart.SchematicPart;

            BOMReportRow bomRow = new BOMReportRow();

            //RefDes
            bomRow.RefDes = new BOMStatus("Schematic");

            //PCB part
            bomRow.PCBPart = new BOMStatus("Schematic");

            //PLM Part
            bomRow.PLMPart = GetPLMPart(schPart);

            //Quantity
            bomRow.Quantity = 1;

            //PLM State
            bomRow.PLMState = GetPLMState(schPart);

            //Vault state
            bomRow.VaultState = GetVaultState(assemblyCAD);

            //BOM PLM
            bomRow.BOMPLM = GetBOMPLMState(schPart);

            //BOM BOM
            bomRow.BOMBOM = GetBOMBOMState(schPart);

            bomReport.BOMRows.Add(bomRow);
        }
        #endregion

        #region Get Statuses

        /// <summary>
        /// Each status helper starts at "Match" and applies its checks in order, so a later check
        /// overwrites the text of an earlier one. Here a part that is both unassigned and new ends
        /// up as "Missing".
        /// </summary>
        private static BOMStatus GetBOMBOMState(PLM_Structure.AssemblyPart asmPart)
        {
            BOMStatus status = new BOMStatus("Match");

            if (string.IsNullOrEmpty(asmPart.ECAD_RelItemConfigId))
            {
                status.IsDifference = true;
                status.Value = "Unassigned";
            }

            // Checked after the unassigned test, so "Missing" wins when both hold.
            if (asmPart.PLMIsNew)
            {
                status.IsDifference = true;
                status.Value = "Missing";
            }

            return status;
        }

        private static BOMStatus GetBOMBOMState(PLM_Structure.BareBoardPart boardPart)
        {
            BOMStatus status = new BOMStatus("Match");

            if (string.IsNullOrEmpty(boardPart.ECAD_RelItemConfigId))
            {
                status.IsDifference = true;
                status.Value = "Unassigned";
            }

            if (boardPart.PLMIsNew)
            {
                status.IsDifference = true;
                status.Value = "Missing";
            }

            return status;
        }

        private static BOMStatus GetBOMBOMState(PLM_Structure.SchematicPart schPart)
        {
            BOMStatus status = new BOMStatus("Match");

            if (string.IsNullOrEmpty(schPart.ECAD_RelItemConfigId))
            {
                status.IsDifference = true;
                status.Value = "Unassigned";
            }

            if (schPart.PLMIsNew)
            {
                status.IsDifference = true;
                status.Value = "Missing";
            }

            return status;
        }

        /// <summary>
        /// Same pattern for components, but assignment is judged by ECAD_RelPartNumber instead of a
        /// config id.
        /// </summary>
        private static BOMStatus GetBOMBOMState(PLM_Structure.ComponentPart compPart)
        {
            BOMStatus status = new BOMStatus("Match");

            if (string.IsNullOrEmpty(compPart.ECAD_RelPartNumber))
            {
                status.IsDifference = true;
                status.Value = "Unassigned";
            }

            if (compPart.PLMIsNew)
            {
                status.IsDifference = true;
                status.Value = "Missing";
            }

            return status;
        }

        /// <summary>
        /// For components only the part-number assignment is checked here. Unlike the assembly,
        /// board and schematic variants, PLMIsNew does not affect this status.
        /// </summary>
        private static BOMStatus GetBOMPLMState(PLM_Structure.ComponentPart compPart)
        {
            BOMStatus status = new BOMStatus("Match");

            if (string.IsNullOrEmpty(compPart.ECAD_RelPartNumber))
            {
                status.IsDifference = true;
                status.Value = "Unassigned";
            }

            return status;
        }

        /// <summary>
        /// For assembly, bare board and schematic, the BOMPLM status applies the same two checks in
        /// the same order as their BOMBOM status.
        /// </summary>
        private static BOMStatus GetBOMPLMState(PLM_Structure.AssemblyPart asmPart)
        {
            BOMStatus status = new BOMStatus("Match");

            if (string.IsNullOrEmpty(asmPart.ECAD_RelItemConfigId))
            {
                status.IsDifference = true;
                status.Value = "Unassigned";
            }

            if (asmPart.PLMIsNew)
            {
                status.IsDifference = true;
                status.Value = "Missing";
            }

            return status;
        }

        private static BOMStatus GetBOMPLMState(PLM_Structure.BareBoardPart boardPart)
        {
            BOMStatus status = new BOMStatus("Match");

            if (string.IsNullOrEmpty(boardPart.ECAD_RelItemConfigId))
            {
                status.IsDifference = true;
                status.Value = "Unassigned";
            }

            if (boardPart.PLMIsNew)
            {
                status.IsDifference = true;
                status.Value = "Missing";
            }

            return status;
        }

        private static BOMStatus GetBOMPLMState(PLM_Structure.SchematicPart schPart)
        {
            BOMStatus status = new BOMStatus("Match");

            if (string.IsNullOrEmpty(schPart.ECAD_RelItemConfigId))
            {
                status.IsDifference = true;
                status.Value = "Unassigned";
            }

            if (schPart.PLMIsNew)
            {
                status.IsDifference = true;
                status.Value = "Missing";
            }

            return status;
        }

        /// <summary>
        /// A component row always shows "Unassigned" and counts as a difference in the vault
        /// column; the component argument is not read.
        /// </summary>
        private static BOMStatus GetVaultState(PLM_Structure.ComponentPart compPart)
        {
            BOMStatus status = new BOMStatus("Unassigned");
            status.IsDifference = true;

            return status;
        }

        /// <summary>
        /// With no related project config the cell is "Unassigned" and flagged. Otherwise it shows
        /// the config's State, unflagged, whatever that state is.
        /// </summary>
        private static BOMStatus GetVaultState(PLM_Structure.AssemblyCADDoc asmCad)
        {
            BOMStatus status = new BOMStatus("");

            if (asmCad.ECAD_RelatedProjectConfig == null)
            {
                status.IsDifference = true;
                status.Value = "Unassigned";
            }
            else
            {
                status.Value = asmCad.ECAD_RelatedProjectConfig.State;
            }

            return status;
        }

        /// <summary>
        /// Shows the PLM item number. Here the order is the reverse of the BOM status helpers: the
        /// unassigned check runs last. So a component with an empty ECAD_RelPartNumber shows
        /// "Unassigned" even when its item is new.
        /// </summary>
        private static BOMStatus GetPLMPart(PLM_Structure.ComponentPart compPart, PLM_Structure.PLMItem plmItem)
        {
            BOMStatus status = new BOMStatus(plmItem.PLMItemNumber);

            if (plmItem.PLMIsNew)
            {
                status.IsDifference = true;
                status.Value = "Missing";
            }

            // Later test wins: PLMIsNew true and no part number gives "Unassigned", not "Missing".
            if (string.IsNullOrEmpty(compPart.ECAD_RelPartNumber))
            {
                status.IsDifference = true;
                status.Value = "Unassigned";
            }

            return status;
        }

        private static BOMStatus GetPLMPart(PLM_Structure.AssemblyPart asmPart)
        {
            BOMStatus status = new BOMStatus(asmPart.PLMItemNumber);

            if (asmPart.PLMIsNew)
            {
                status.IsDifference = true;
                status.Value = "Missing";
            }

            if (string.IsNullOrEmpty(asmPart.ECAD_RelItemConfigId))
            {
                status.IsDifference = true;
                status.Value = "Unassigned";
            }

            return status;
        }

        private static BOMStatus GetPLMPart(PLM_Structure.BareBoardPart boardPart)
        {
            BOMStatus status = new BOMStatus(boardPart.PLMItemNumber);

            if (boardPart.PLMIsNew)
            {
                status.IsDifference = true;
                status.Value = "Missing";
            }

            if (string.IsNullOrEmpty(boardPart.ECAD_RelItemConfigId))
            {
                status.IsDifference = true;
                status.Value = "Unassigned";
            }

            return status;
        }

        private static BOMStatus GetPLMPart(PLM_Structure.SchematicPart schPart)
        {
            BOMStatus status = new BOMStatus(schPart.PLMItemNumber);

            if (schPart.PLMIsNew)
            {
                status.IsDifference = true;
                status.Value = "Missing";
            }

            if (string.IsNullOrEmpty(schPart.ECAD_RelItemConfigId))
            {
                status.IsDifference = true;
                status.Value = "Unassigned";
            }

            return status;
        }

        /// <summary>
        /// Shows the PLM lifecycle state, replaced by "Missing" for a new item and then by
        /// "Unassigned" when no part number is set. The three overloads below apply the same order
        /// using ECAD_RelItemConfigId.
        /// </summary>
        private static BOMStatus GetPLMState(PLM_Structure.ComponentPart compPart, PLM_Structure.PLMItem plmItem)
        {
            BOMStatus status = new BOMStatus(plmItem.PLMState);

            if (plmItem.PLMIsNew)
            {
                status.IsDifference = true;
                status.Value = "Missing";
            }

            if (string.IsNullOrEmpty(compPart.ECAD_RelPartNumber))
            {
                status.IsDifference = true;
                status.Value = "Unassigned";
            }

            return status;
        }

        private static BOMStatus GetPLMState(PLM_Structure.AssemblyPart asmPart)
        {
            BOMStatus status = new BOMStatus(asmPart.PLMState);

            if (asmPart.PLMIsNew)
            {
                status.IsDifference = true;
                status.Value = "Missing";
            }

            if (string.IsNullOrEmpty(asmPart.ECAD_RelItemConfigId))
            {
                status.IsDifference = true;
                status.Value = "Unassigned";
            }

            return status;
        }

        private static BOMStatus GetPLMState(PLM_Structure.BareBoardPart boardPart)
        {
            BOMStatus status = new BOMStatus(boardPart.PLMState);

            if (boardPart.PLMIsNew)
            {
                status.IsDifference = true;
                status.Value = "Missing";
            }

            if (string.IsNullOrEmpty(boardPart.ECAD_RelItemConfigId))
            {
                status.IsDifference = true;
                status.Value = "Unassigned";
            }

            return status;
        }

        private static BOMStatus GetPLMState(PLM_Structure.SchematicPart schPart)
        {
            BOMStatus status = new BOMStatus(schPart.PLMState);

            if (schPart.PLMIsNew)
            {
                status.IsDifference = true;
                status.Value = "Missing";
            }

            if (string.IsNullOrEmpty(schPart.ECAD_RelItemConfigId))
            {
                status.IsDifference = true;
                status.Value = "Unassigned";
            }

            return status;
        }
        #endregion
        #endregion

        /// <summary>
        /// Single Cell
        /// </summary>
        public class BOMReportDetails
        {
            /// <summary>Metadata, Instance</summary>
            public BOMStatus PLMPropType;

            /// <summary>mass, cost</summary>
            public BOMStatus PLMPropName;

            /// <summary>75, 50</summary>
            public BOMStatus PLMPropValue;

            public BOMStatus PCBPropName;

            public BOMStatus PCBPropValue;

            /// <summary>
            /// True when any of the five cells is flagged. The report code here only ever flags the
            /// two value cells, but the type, name and PCB name cells are checked too.
            /// </summary>
            public bool IsDifference()
            {
                if (this.PLMPropType.IsDifference)
                {
                    return true;
                }

                if (this.PLMPropName.IsDifference)
                {
                    return true;
                }

                if (this.PLMPropValue.IsDifference)
                {
                    return true;
                }

                if (this.PCBPropName.IsDifference)
                {
                    return true;
                }

                if (this.PCBPropValue.IsDifference)
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Deep copy: every cell is a new BOMStatus, so flags changed on the copy do not reach
            /// the original.
            /// </summary>
            public BOMReportDetails CreateCopy()
            {
                BOMReportDetails newBOMRD = new BOMReportDetails();

                newBOMRD.PLMPropName = this.PLMPropName.CreateCopy();
                newBOMRD.PLMPropType = this.PLMPropType.CreateCopy();
                newBOMRD.PLMPropValue = this.PLMPropValue.CreateCopy();
                newBOMRD.PCBPropName = this.PCBPropName.CreateCopy();
                newBOMRD.PCBPropValue = this.PCBPropValue.CreateCopy();

                return newBOMRD;
            }
        }

        /// <summary>
        /// One report cell: the text shown and whether it marks a mismatch. The constructor
        /// argument becomes the initial Value, and IsDifference starts false.
        /// </summary>
        public class BOMStatus
        {
            public bool IsDifference = false;
            public string Value = "";

            public BOMStatus(string name)
            {
                Value = name;
            }

            /// <summary>
            /// Copies both the text and the flag into a new instance. Value must not be null here,
            /// since Clone is called on it.
            /// </summary>
            public BOMStatus CreateCopy()
            {
                return new BOMStatus((string)this.Value.Clone()) { IsDifference = this.IsDifference };
            }
        }

        /// <summary>
        /// One line of the report. Quantity and the details list do not count towards the row's
        /// difference check; every other field is a BOMStatus cell that must be set before
        /// IsDifference or CreateCopy is called.
        /// </summary>
        public class BOMReportRow
        {
            public BOMStatus RefDes;
            public BOMStatus PCBPart;
            public BOMStatus PLMPart;
            public int Quantity;
            public BOMStatus PLMState;
            public BOMStatus VaultState;
            public BOMStatus BOMPLM;
            public BOMStatus BOMBOM;
            public List<BOMReportDetails> BOMReportDetailsList = new List<BOMReportDetails>();

            /// <summary>
            /// True as soon as any of the seven status cells is flagged. Mismatches found in the
            /// details pass already raise BOMPLM or BOMBOM, so they are caught here as well.
            /// </summary>
            public bool IsDifference()
            {
                if (this.RefDes.IsDifference)
                {
                    return true;
                }

                if (this.PCBPart.IsDifference)
                {
                    return true;
                }

                if (this.PLMPart.IsDifference)
                {
                    return true;
                }

                if (this.PLMState.IsDifference)
                {
                    return true;
                }

                if (this.VaultState.IsDifference)
                {
                    return true;
                }

                if (this.BOMPLM.IsDifference)
                {
                    return true;
                }

                if (this.BOMBOM.IsDifference)
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Deep copy of all cells and of each details entry, so the new row shares no BOMStatus
            /// or details object with this one.
            /// </summary>
            public BOMReportRow CreateCopy()
            {
                BOMReportRow newBOMRow = new BOMReportRow();


                newBOMRow.RefDes = this.RefDes.CreateCopy();
                newBOMRow.PCBPart = this.PCBPart.CreateCopy();
                newBOMRow.PLMPart = this.PLMPart.CreateCopy();
                newBOMRow.Quantity = this.Quantity;
                newBOMRow.PLMState = this.PLMState.CreateCopy();
                newBOMRow.VaultState = this.VaultState.CreateCopy();
                newBOMRow.BOMPLM = this.BOMPLM.CreateCopy();
                newBOMRow.BOMBOM = this.BOMBOM.CreateCopy();
                newBOMRow.BOMReportDetailsList = this.BOMReportDetailsList.Select(d => d.CreateCopy()).ToList();

                return newBOMRow;
            }
        }

        /// <summary>
        /// All rows for one variant, in the order the Add methods appended them.
        /// </summary>
        public class BOMReport
        {
            public string VariantName;
            public List<BOMReportRow> BOMRows = new List<BOMReportRow>();

            public BOMReport CreateCopy()
            {
                // Builds a new report from deep copies of every row, keeping the rows in the same
                // order.
                return new BOMReport() { BOMRows = this.BOMRows.Select(r => r.CreateCopy()).ToList() };
            }
        }
    }
}
