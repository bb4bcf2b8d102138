/*
 * Dialog that names the baseline of one configuration, prefilled with the configuration's name,
 * and offers an overwrite check box for the schematic and for the PCB only when that document
 * belongs to the configuration. Apply runs on FormClosed, whichever way the form is closed, and
 * writes the baseline name and comment to every document whose configuration matches. It then
 * copies both check boxes into the documents' Overwrite flags.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using WelneZo.PLM_Structure;

namespace WelneZo
{
    /// <summary>
    /// Names the baseline of a release and, for the schematic and PCB documents of its
    /// configuration, chooses between overwriting their files and a new generation.
    /// </summary>
    class BaseLineForm : Form
    {
        private ProjectCADDoc project;
        private string configName;
        private TextBox baselineTextBox = new TextBox() { Name = "baselineTextBox" };
        private TextBox commentTextBox = new TextBox() { Name = "commentTextBox" };
        private CheckBox overwriteSchematicCheckBox = new CheckBox() { Name = "overwriteSchematicCheckBox", Text = "Overwrite the files" };
        private CheckBox overwritePcbCheckBox = new CheckBox() { Name = "overwritePcbCheckBox", Text = "Overwrite the files" };

        public BaseLineForm(ProjectCADDoc project, string configName)
        {
            this.project = project;
            this.configName = configName;
            Text = "Baseline of " + configName;
            baselineTextBox.Text = configName;
            FormLayout.AddRow(this, "Baseline", baselineTextBox);
            FormLayout.AddRow(this, "Comment", commentTextBox);
            if (project.SchematicCADDoc.ECAD_RelConfig == configName)
            {
                FormLayout.AddRow(this, "Schematic", overwriteSchematicCheckBox);
            }
            if (project.PCBCADDoc.ECAD_RelConfig == configName)
            {
                FormLayout.AddRow(this, "PCB", overwritePcbCheckBox);
            }
            // Only an OK button is added, no Cancel.
            FormLayout.AddButtons(this, false);
            FormClosed += (sender, e) => Apply();
        }

        /// <summary>
        /// Every document of the configuration gets the baseline name and comment.
        /// </summary>
        private void Apply()
        {
            List<PLMItem> documents = new List<PLMItem>() { project.SchematicCADDoc, project.PCBCADDoc, project.FabricationCADDoc };
            documents.AddRange(project.AssemblyCADDocList);
            foreach (PLMItem document in documents)
            {
                // Each listed document is cast to CADDoc to read its configuration, so every entry
                // must implement it or the cast throws.
                if (((CADDoc)document).ECAD_RelConfig == configName)
                {
                    document.PLMBaselineName = baselineTextBox.Text;
                    document.PLMBaselineComment = commentTextBox.Text;
                }
            }
            // A check box that was never shown stays unchecked, so that document's Overwrite is
            // set to false.
            project.SchematicCADDoc.Overwrite = overwriteSchematicCheckBox.Checked;
            project.PCBCADDoc.Overwrite = overwritePcbCheckBox.Checked;
        }
    }
}
