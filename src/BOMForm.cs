/*
 * Shows one BOM report per variant: the variant combo box picks a report by position, the rows
 * list shows that report's rows, and the details list shows the property comparison of the
 * selected row. The reports and variants lists must be in the same order, because the Report
 * property indexes reports with the combo box's selected index. Cells whose status is a difference
 * are drawn in red. When a row's PLM part reads "Missing" and its component is found in the
 * variant's assembly, the button creates that part in PLM, writes the new part number into the row
 * and redraws the rows.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using WelneZo.PLM_Structure;

namespace WelneZo
{
    /// <summary>
    /// Shows the BOM report of the chosen variant, the detail lines of the selected row, and creates
    /// in PLM the part of a component whose part is missing there.
    /// </summary>
    class BOMForm : Form
    {
        private ProjectCADDoc project;
        private List<BOMReportCommnad.BOMReport> reports;
        private ComboBox variantComboBox = new ComboBox() { Name = "variantComboBox", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(10, 10), Width = 300 };
        private ListView rowsListView = new ListView() { Name = "rowsListView", Location = new Point(10, 40), Size = new Size(860, 260) };
        private ListView detailsListView = new ListView() { Name = "detailsListView", Location = new Point(10, 310), Size = new Size(860, 140) };
        private Button createPartButton = new Button() { Name = "createPartButton", Text = "Create PLM part", Location = new Point(10, 460), Width = 140, Enabled = false };

        public BOMForm(ProjectCADDoc project, List<BOMReportCommnad.BOMReport> reports, List<string> variants)
        {
            this.project = project;
            this.reports = reports;
            Text = "BOM report";
            ClientSize = new Size(880, 500);
            foreach (ListView list in new[] { rowsListView, detailsListView })
            {
                list.View = View.Details;
                list.FullRowSelect = true;
                list.MultiSelect = false;
            }
            foreach (string column in new[] { "RefDes", "PCB part", "PLM part", "Quantity", "PLM state", "Vault state", "BOM PLM", "BOM BOM" })
            {
                rowsListView.Columns.Add(column, 105);
            }
            foreach (string column in new[] { "Type", "PLM property", "PLM value", "PCB property", "PCB value" })
            {
                detailsListView.Columns.Add(column, 170);
            }
            Button closeButton = new Button() { Name = "closeButton", Text = "Close", DialogResult = DialogResult.Cancel, Location = new Point(790, 460) };
            CancelButton = closeButton;
            Controls.AddRange(new Control[] { variantComboBox, rowsListView, detailsListView, createPartButton, closeButton });

            // The handlers are attached before the items and the first selection are set, so
            // selecting index 0 raises SelectedIndexChanged and fills the rows list at once; with
            // no variants nothing is selected and both lists stay empty.
            variantComboBox.SelectedIndexChanged += (sender, e) => ShowRows();
            rowsListView.SelectedIndexChanged += (sender, e) => ShowDetails();
            createPartButton.Click += (sender, e) => CreatePart();
            variantComboBox.Items.AddRange(variants.ToArray());
            if (variants.Count > 0)
            {
                variantComboBox.SelectedIndex = 0;
            }
        }

        private BOMReportCommnad.BOMReport Report
        {
            // Position i of the combo box maps to reports[i], so the variants passed to the
            // constructor must be listed in the reports' order.
            get { return reports[variantComboBox.SelectedIndex]; }
        }

        private BOMReportCommnad.BOMReportRow SelectedRow
        {
            // NewItem stores the report row in the item's Tag, and this cast reads it back; with
            // no selection the result is null.
            get { return (rowsListView.SelectedItems.Count == 0) ? null : (BOMReportCommnad.BOMReportRow)rowsListView.SelectedItems[0].Tag; }
        }

        private static ListViewItem NewItem(object tag, params BOMReportCommnad.BOMStatus[] cells)
        {
            // Without UseItemStyleForSubItems = false the per-cell ForeColor below would be
            // ignored. SubItems[0] is the item's own text, so SubItems[i] lines up with cells[i];
            // eight statuses make eight cells, matching the eight row columns.
            ListViewItem item = new ListViewItem(cells[0].Value) { Tag = tag, UseItemStyleForSubItems = false };
            for (int i = 1; i < cells.Length; i++)
            {
                item.SubItems.Add(cells[i].Value);
            }
            for (int i = 0; i < cells.Length; i++)
            {
                if (cells[i].IsDifference)
                {
                    item.SubItems[i].ForeColor = Color.Red;
                }
            }
            return item;
        }

        private void ShowRows()
        {
            rowsListView.Items.Clear();
            foreach (BOMReportCommnad.BOMReportRow row in Report.BOMRows)
            {
                // Quantity is a number, not a status, so it is wrapped in a status to pass through
                // NewItem like the other cells.
                BOMReportCommnad.BOMStatus quantity = new BOMReportCommnad.BOMStatus(row.Quantity.ToString());
                rowsListView.Items.Add(NewItem(row, row.RefDes, row.PCBPart, row.PLMPart, quantity, row.PLMState, row.VaultState, row.BOMPLM, row.BOMBOM));
            }
            // Rebuilding the items drops the selection, so the details list is refreshed here to
            // clear it and disable the button.
            ShowDetails();
        }

        private void ShowDetails()
        {
            detailsListView.Items.Clear();
            BOMReportCommnad.BOMReportRow row = SelectedRow;
            // Assembly, bare board and schematic rows give no part number, so the button stays
            // disabled for them even when their PLM part is "Missing".
            createPartButton.Enabled = (row != null && PartNumber(row) != null && row.PLMPart.Value == "Missing");
            if (row == null)
            {
                return;
            }
            foreach (BOMReportCommnad.BOMReportDetails details in row.BOMReportDetailsList)
            {
                detailsListView.Items.Add(NewItem(details, details.PLMPropType, details.PLMPropName, details.PLMPropValue, details.PCBPropName, details.PCBPropValue));
            }
        }

        /// <summary>
        /// The part number of the row's component in the assembly of the shown variant; null for
        /// the assembly, bare board and schematic rows.
        /// </summary>
        private string PartNumber(BOMReportCommnad.BOMReportRow row)
        {
            // The assembly whose variant equals the report's variant name is used; if none matches
            // there is no part number.
            AssemblyCADDoc assembly = project.AssemblyCADDocList.FirstOrDefault(a => a.ECAD_RelVariant == Report.VariantName);
            if (assembly == null)
            {
                return null;
            }
            // Returns the key of the first list, in dictionary order, that holds a component with
            // the row's reference designator.
            foreach (KeyValuePair<string, List<ComponentPart>> pair in assembly.AssemblyPart.ComponentPartDic)
            {
                if (pair.Value.Any(c => c.ECAD_RefDes == row.RefDes.Value))
                {
                    return pair.Key;
                }
            }
            return null;
        }

        private void CreatePart()
        {
            BOMReportCommnad.BOMReportRow row = SelectedRow;
            string partNumber = PartNumber(row);
            // If the creation throws, its message is shown and the row is left as it was.
            try
            {
                BOMReportCommnad.CreateMissedCompPart(project, partNumber);
            }
            catch (System.Exception ex)
            {
                Utils.ShowMessage(ex.Message);
                return;
            }
            // With the part number in the PLM part cell the row no longer reads "Missing", so
            // after the redraw the button is disabled for it.
            row.PLMPart = new BOMReportCommnad.BOMStatus(partNumber);
            ShowRows();
        }
    }
}
