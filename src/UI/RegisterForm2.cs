/*
 * Lists the project, its documents and each assembly's parts as labelled rows, giving every
 * document a combo box of project configurations. The first entry is empty, for no configuration.
 * The selections are written to the documents only when the form closes with OK. The clear button
 * resets the project's PLM links and rebuilds the whole form from the resulting project.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using WelneZo.PLM_Structure;

namespace WelneZo.UI
{
    /// <summary>
    /// Shows the structure to be registered and lets the user give each document its project
    /// configuration. It can also clear the project's links to PLM.
    /// </summary>
    class RegisterForm2 : Form
    {
        private ProjectCADDoc project;
        private Dictionary<ECADDocument, ComboBox> configBoxes = new Dictionary<ECADDocument, ComboBox>();

        public RegisterForm2(ProjectCADDoc project)
        {
            this.project = project;
            Text = "Register the project in PLM";
            Build();
        }

        private void Build()
        {
            // A rebuild must start empty: FormLayout places rows by the control count, and adding
            // a document that is already in the dictionary would throw.
            Controls.Clear();
            configBoxes.Clear();
            List<string> configs = new List<string>() { "" };
            configs.AddRange(DataManager.GetConfigsAndVariants(project.AltProject).Keys);

            FormLayout.AddRow(this, "Project", Node(project));
            AddDocument("Schematic", "schematicConfig", project.SchematicCADDoc, configs);
            AddDocument("PCB", "pcbConfig", project.PCBCADDoc, configs);
            AddDocument("Fabrication", "fabricationConfig", project.FabricationCADDoc, configs);
            // Counts the assemblies so that each combo box gets a distinct name.
            int index = 0;
            foreach (AssemblyCADDoc assembly in project.AssemblyCADDocList)
            {
                AddDocument("Assembly " + assembly.ECAD_RelVariant, "assemblyConfig" + index, assembly, configs);
                FormLayout.AddRow(this, "  Assembly part", Node(assembly.AssemblyPart));
                FormLayout.AddRow(this, "  Schematic part", Node(assembly.AssemblyPart.SchematicPart));
                FormLayout.AddRow(this, "  Bare board part", Node(assembly.AssemblyPart.BareBoardPart));
                index++;
            }
            Button clearButton = new Button() { Name = "clearButton", Text = "Clear PLM links" };
            clearButton.Click += (sender, e) => Clear();
            FormLayout.AddButtons(this, true, clearButton);
        }

        private static Label Node(PLMItem item)
        {
            return new Label() { Text = NodeText(item) };
        }

        private static string NodeText(PLMItem item)
        {
            return item.PLMIsNew ? "new: " + item.PLMItemNumber : item.PLMItemNumber + " (" + item.PLMState + ")";
        }

        private void AddDocument(string label, string name, ECADDocument document, List<string> configs)
        {
            ComboBox box = new ComboBox() { Name = name, DropDownStyle = ComboBoxStyle.DropDownList };
            box.Items.AddRange(configs.ToArray());
            // A stored configuration not in the list gives IndexOf -1, which Max turns into 0, the
            // empty entry.
            box.SelectedIndex = System.Math.Max(0, configs.IndexOf(document.ECAD_RelConfig));
            configBoxes.Add(document, box);
            FormLayout.AddRow(this, label + " " + NodeText(document), box);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancel leaves the configurations unchanged; choosing the empty entry writes an empty
            // configuration.
            if (DialogResult == DialogResult.OK)
            {
                foreach (KeyValuePair<ECADDocument, ComboBox> pair in configBoxes)
                {
                    pair.Key.ECAD_RelConfig = (string)pair.Value.SelectedItem;
                }
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// The links are cleared and saved; the form then shows the fresh structure.
        /// </summary>
        private void Clear()
        {
            // The field is passed by ref, so Build shows whatever project the call leaves in it.
            RegistrationCommand.ClearProjectProperties(ref project);
            Build();
        }
    }
}
