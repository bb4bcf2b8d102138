/*
 * Tests the BOM report command against a registered example project. Each test builds a Harness,
 * registers the project through RegistrationTests.Register and may add PLM data by AML. It then
 * queues an answer for BOMForm before RunCommand("BOMReport"), because the form is modal and is
 * answered from the Dialogs timer while it is open. Reports reads the form's private report list
 * by reflection, so the assertions can check every variant after the form has closed. Row flattens
 * one row into pipe-joined cells. The last test skips the form and calls DataManager directly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using WelneZo.PLM_Structure;
using Xunit;
using static WelneZo.BOMReportCommnad;

namespace WelneZo.Tests
{
    public class BOMReportTests
    {
        /// <summary>
        /// Registers the example project and gives the Full assembly a BOM line to RES-10K with an
        /// instance matching R1 and one whose x differs from R2.
        /// </summary>
        private static void RegisterWithBOMLine(Harness h)
        {
            // Registration must come first, because the Full assembly part has a config id only
            // after it.
            RegistrationTests.Register(h);
            // Index 2 is the Full variant, since the variants come in the order Default Variant,
            // Lite, Full. The id is read from the saved project file, so it is the one
            // registration wrote.
            string fullAssembly = DataManager.CreatePLMStructure(h.SavedProject()).AssemblyCADDocList[2].AssemblyPart.ECAD_RelItemConfigId;
            // In the template, {0} is x, {1} is angle and {2} is the designator, which also builds
            // cad_comp_id, for example "CMP-R1". R1 gets x 100 and angle 90, and R2 gets x 999 and
            // angle 0.
            string instance = "<Item type=\"BOM Instance\" action=\"add\"><x>{0}</x><y>200</y><angle>{1}</angle><side>Layer</side><reference_designator>{2}</reference_designator><cad_comp_id>CMP-{2}</cad_comp_id></Item>";
            h.Query("<AML><Item type=\"Part BOM\" action=\"add\"><source_id>" + fullAssembly + "</source_id><related_id>F1E2D3C4B5A60718293A4B5C6D7E8F90</related_id><Relationships>"
                + string.Format(instance, 100, 90, "R1") + string.Format(instance, 999, 0, "R2") + "</Relationships></Item></AML>");
            // Drops the registration messages so that tests can assert the report itself showed
            // none.
            h.Dialogs.Messages.Clear();
        }

        private static List<BOMReport> Reports(Form form)
        {
            // GetField returns null if the private field "reports" is renamed, and the call then
            // throws NullReferenceException.
            return (List<BOMReport>)form.GetType().GetField("reports", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static string Row(BOMReportRow row)
        {
            BOMStatus[] cells = { row.RefDes, row.PLMPart, row.PLMState, row.VaultState, row.BOMPLM, row.BOMBOM };
            // Each cell is its value, with "!" added when it is flagged as a difference, for
            // example "R2|RES-10K|Released|Unassigned!|Missing!|Differences!".
            return string.Join("|", cells.Select(c => c.Value + (c.IsDifference ? "!" : "")));
        }

        [Fact]
        public void TheReportShowsEachVariantsRowsAndTheirStatuses()
        {
            using (Harness h = new Harness())
            {
                RegisterWithBOMLine(h);
                // x is configured for a second tool too; the row configured first is the one used.
                h.Query("<AML><Item type=\"AC_Settings\" action=\"edit\" id=\"D1C2B3A4F5E60718293A4B5C6D7E8F90\"><Relationships><Item type=\"AC_PLMPartMetadataSettings\" action=\"add\">"
                    + "<ac_plm_part_property>x</ac_plm_part_property><ac_ecad_tool>Other</ac_ecad_tool><ac_ecad_component_property>PosX</ac_ecad_component_property><ac_bom_check>1</ac_bom_check></Item></Relationships></Item></AML>");
                // These are filled inside the answer callback while the form is still open,
                // because the list and the details view can be read only before Cancel closes it.
                List<BOMReport> reports = null;
                int details = 0;
                h.Dialogs.Answer<BOMForm>(form =>
                {
                    reports = Reports(form);
                    // Selecting index 2 shows the Full variant's rows, so row 4 below is R2.
                    Dialogs.Find<ComboBox>(form, "variantComboBox").SelectedIndex = 2;
                    ListView rows = Dialogs.Find<ListView>(form, "rowsListView");
                    rows.Items[4].Selected = true;
                    details = Dialogs.Find<ListView>(form, "detailsListView").Items.Count;
                    // Cancel ends the modal loop, so RunCommand returns.
                    form.DialogResult = DialogResult.Cancel;
                });
                h.Plugin.RunCommand("BOMReport");
                // An empty list also means Dialogs recorded no "unexpected form" and no "answer
                // failed" entry.
                Assert.Equal(new string[0], h.Dialogs.Messages);
                // R2's details list has eight entries.
                Assert.Equal(8, details);

                Assert.Equal(new[] { "Default Variant", "Lite", "Full" }, reports.Select(r => r.VariantName));
                // For the Default Variant only the row count is checked.
                Assert.Equal(3, reports[0].BOMRows.Count);
                BOMReportRow[] full = reports[2].BOMRows.ToArray();
                Assert.Equal(new[] { "Assembly", "Bare board", "Schematic", "R1", "R2", "C1", "U1" }, full.Select(r => r.RefDes.Value));
                // The regex allows for the part number that registration generates, "PART-"
                // followed by digits.
                Assert.Matches(@"^Assembly\|PART-\d+\|Preliminary\|Released\|Match\|Match$", Row(full[0]));
                // Column 3 is the vault state, and the bare board row flags it as unassigned.
                Assert.Equal("Unassigned!", Row(full[1]).Split('|')[3]);
                // R1 reads Match in the last column because its BOM instance carries the design
                // values, while BOMPLM is still flagged Missing.
                Assert.Equal("R1|RES-10K|Released|Unassigned!|Missing!|Match", Row(full[3]));
                // R2 differs only by x, 999 against the design.
                Assert.Equal("R2|RES-10K|Released|Unassigned!|Missing!|Differences!", Row(full[4]));
                // U1 has no PLM part, so every PLM-side cell is flagged Missing.
                Assert.Equal("U1|Missing!|Missing!|Unassigned!|Missing!|Missing!", Row(full[6]));

                // First picks the first x instance row, so the extra setting for the Other tool is
                // not what this compares.
                BOMReportDetails x = full[4].BOMReportDetailsList.First(d => d.PLMPropType.Value == "Instance" && d.PLMPropName.Value == "x");
                Assert.True(x.IsDifference());
                Assert.Equal(new[] { "999", "140" }, new[] { x.PLMPropValue.Value, x.PCBPropValue.Value });
                // R1's part has no angle metadata, so the PLM value reads "Missing" against the
                // PCB's 90.
                BOMReportDetails angle = full[3].BOMReportDetailsList.Single(d => d.PLMPropType.Value == "Metadata" && d.PLMPropName.Value == "angle");
                Assert.Equal(new[] { "Missing", "90" }, new[] { angle.PLMPropValue.Value, angle.PCBPropValue.Value });
                // U1 has no BOM line, so it can only have metadata details.
                Assert.Equal(new[] { "Metadata" }, full[6].BOMReportDetailsList.Select(d => d.PLMPropType.Value).Distinct());
            }
        }

        [Fact]
        public void AComponentPartMissingInPLMIsCreatedFromTheForm()
        {
            using (Harness h = new Harness())
            {
                RegisterWithBOMLine(h);
                h.Dialogs.Answer<BOMForm>(form =>
                {
                    Dialogs.Find<ComboBox>(form, "variantComboBox").SelectedIndex = 2;
                    // Row 6 of the Full variant is U1, the component with no PLM part.
                    Dialogs.Find<ListView>(form, "rowsListView").Items[6].Selected = true;
                    Dialogs.Find<Button>(form, "createPartButton").PerformClick();
                    form.DialogResult = DialogResult.Cancel;
                });
                h.Plugin.RunCommand("BOMReport");

                // MCU-100 is the item number the created part is expected to carry.
                Aras.IOM.Item part = h.Query("<AML><Item type=\"Part\" action=\"get\"><item_number>MCU-100</item_number></Item></AML>");
                Assert.Equal(1, part.getItemCount());
                // The new part must also sit on one BOM line, whose instance is fetched with it.
                Aras.IOM.Item line = h.Query("<AML><Item type=\"Part BOM\" action=\"get\"><related_id>" + part.getID() + "</related_id><Relationships><Item type=\"BOM Instance\" action=\"get\"/></Relationships></Item></AML>");
                Assert.Equal(1, line.getItemCount());
                // The instance carries U1's CAD component id, so it is tied to the design
                // component.
                Assert.Equal("CMP-U1", line.getRelationships("BOM Instance").getItemByIndex(0).getProperty("cad_comp_id"));
            }
        }

        [Fact]
        public void AnUnregisteredProjectIsNotReported()
        {
            using (Harness h = new Harness())
            {
                // There is a login and a licence but no registration, so the only message is the
                // not-registered one.
                h.Login();
                h.GrantLicence();
                h.Plugin.RunCommand("BOMReport");
                Assert.Equal(new[] { Utils.GetString("NotRegisteredProject") }, h.Dialogs.Messages);
            }
        }

        [Fact]
        public void AComponentsNamedParameterWinsOverTheBuiltInFieldsOfThatName()
        {
            using (Harness h = new Harness())
            {
                h.Login();
                ProjectCADDoc project = DataManager.CreatePLMStructure(null);
                DataManager.CollectBOMComponents(project);
                ComponentPart c1 = project.AssemblyCADDocList[1].AssemblyPart.ComponentPartDic["CAP-100N"].Single();
                // Z has neither a parameter nor a field, so it reads as an empty string.
                Assert.Equal(new[] { "Layer", "180", "True", "300", "120", "C0603", "" }, new[] { "Layer", "Rotation", "Mirror", "X", "Y", "Footprint", "Z" }.Select(c1.ECAD_GetParam));
                c1.ECAD_SetParam("Layer", "Bottom");
                // Reading the value back after the set shows the named parameter is the one
                // written.
                Assert.Equal("Bottom", c1.ECAD_GetParam("Layer"));
                // Index 0, the Default Variant, has no components.
                Assert.Empty(project.AssemblyCADDocList[0].AssemblyPart.ComponentPartDic);
                // Full has four components across its part-number lists. R1 and R2 share the
                // RES-10K list, so the lists are summed rather than counted.
                Assert.Equal(4, project.AssemblyCADDocList[2].AssemblyPart.ComponentPartDic.Values.Sum(l => l.Count));
            }
        }
    }
}
