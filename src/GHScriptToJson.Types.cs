/*
 * Holds the component icon, shared static tracking collections, the small data types that describe
 * additions and connections, and a modal form that collects a three-part script description. The
 * form checks that all three boxes are filled before closing with OK, and GetFormattedDescription
 * then joins the answers into a single line.
 */
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Drawing;
using Grasshopper.Kernel.Types;
using System.Reflection;
using Grasshopper.Kernel.Special;
using System.IO;
using System.Windows.Forms;
using Grasshopper.Kernel.Parameters;
using Grasshopper.GUI.Canvas;
using ValriVan.Prompts;

namespace ValriVan.Components
{
    public partial class GHScriptToJson : GH_Component
    {
        /// <summary>
        /// Loads the icon from an embedded resource and copies it into a new Bitmap, so the
        /// returned image does not depend on the stream, which is disposed when the using block
        /// ends. A missing resource or any load error gives null.
        /// </summary>
        protected override Bitmap Icon
        {
            get
            {
                try
                {
                    System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();

                    using (Stream stream = assembly.GetManifestResourceStream("Wolf.Logo.Creator.bmp"))
                    {
                        if (stream != null)
                        {
                            using (var image = new Bitmap(stream)) return new Bitmap(image);
                        }
                    }
                }
                catch (Exception)
                {
                }

                return null; // Return null if the icon is not found
            }
        }

        // Track created components, by id, for setting their values after creation
        private static readonly Dictionary<int, IGH_DocumentObject> _createdComponents = new();
        /// <summary>
        /// This set and the dictionary above are static, so one copy is shared by every instance of
        /// this component in the process rather than kept per component.
        /// </summary>
        private static readonly HashSet<int> _initializedComponents = new();
        
        /// <summary>
        /// Membership here is tested by exact, case-sensitive comparison of display names under the
        /// default string comparer.
        /// </summary>
        private static readonly HashSet<string> ComponentsNeedingState = new() {
            "Expression",
            "Graph Mapper",
            "Gene Pool",
            "Colour Swatch",
            "Path Mapper",
            "Gradient",
            "Image Sampler",
            "Context Bake",
            "Context Print",
            "Panel"
        };

        public struct Addition
        {
            public string Name { get; set; }
            public int Id { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// The JsonProperty attributes make Newtonsoft.Json read and write the two names as "input"
        /// and "output". ParameterName has no attribute, so it is also serialized under its own
        /// name.
        /// </summary>
        public struct Connection
        {
            public int Id { get; set; }

            [JsonProperty("input")]
            public string InputParameterName { get; set; }

            [JsonProperty("output")]
            public string OutputParameterName { get; set; }

            /// <summary>
            /// Returns a human-readable identifier for this parameter connection
            /// Typically: Output name if available, else Input name
            /// </summary>
            public string ParameterName
            {
                // The output name is preferred. For example, input "A" with output "" gives "A",
                // and both blank gives an empty string.
                get
                {
                    if (!string.IsNullOrWhiteSpace(OutputParameterName))
                        return OutputParameterName;
                    else if (!string.IsNullOrWhiteSpace(InputParameterName))
                        return InputParameterName;
                    else
                        return string.Empty;
                }
                // Only whichever of the two names is null, empty or whitespace gets filled; when
                // both are already set, the assignment has no effect.
                set
                {
                    if (string.IsNullOrWhiteSpace(InputParameterName))
                        InputParameterName = value;
                    if (string.IsNullOrWhiteSpace(OutputParameterName))
                        OutputParameterName = value;
                }
            }
        }



        public struct ConnectionPairing
        {
            public Connection From { get; set; }
            public Connection To { get; set; }
        }


        private class ScriptDescriptionForm : Form
        {
            private TextBox whatDoesTextBox;
            private TextBox inputsTextBox;
            private TextBox outputsTextBox;
            private Button okButton;
            private Button cancelButton;

            /// <summary>
            /// Controls sit at fixed pixel positions in a 500 by 400 window, and nothing anchors or
            /// docks them, so resizing the form does not reflow them.
            /// </summary>
            public ScriptDescriptionForm()
            {
                Text = "Script Description";
                Size = new Size(500, 400);
                StartPosition = FormStartPosition.CenterParent;

                Label whatDoesLabel = new Label
                {
                    Text = "1. What the script does:",
                    Location = new Point(10, 10),
                    Size = new Size(480, 20)
                };

                whatDoesTextBox = new TextBox
                {
                    Location = new Point(10, 35),
                    Size = new Size(460, 60),
                    Multiline = true
                };

                Label inputsLabel = new Label
                {
                    Text = "2. What are the inputs of the script:",
                    Location = new Point(10, 110),
                    Size = new Size(480, 20)
                };

                inputsTextBox = new TextBox
                {
                    Location = new Point(10, 135),
                    Size = new Size(460, 60),
                    Multiline = true
                };

                Label outputsLabel = new Label
                {
                    Text = "3. What are the outputs of the script:",
                    Location = new Point(10, 210),
                    Size = new Size(480, 20)
                };

                outputsTextBox = new TextBox
                {
                    Location = new Point(10, 235),
                    Size = new Size(460, 60),
                    Multiline = true
                };

                // OK has no DialogResult of its own, so clicking it does not close the form until
                // OkButton_Click sets one after validation. Cancel closes the form directly
                // through its DialogResult.
                okButton = new Button
                {
                    Text = "OK",
                    Location = new Point(300, 320),
                    Size = new Size(80, 30)
                };
                okButton.Click += OkButton_Click;

                cancelButton = new Button
                {
                    Text = "Cancel",
                    Location = new Point(390, 320),
                    Size = new Size(80, 30),
                    DialogResult = DialogResult.Cancel
                };

                Controls.Add(whatDoesLabel);
                Controls.Add(whatDoesTextBox);
                Controls.Add(inputsLabel);
                Controls.Add(inputsTextBox);
                Controls.Add(outputsLabel);
                Controls.Add(outputsTextBox);
                Controls.Add(okButton);
                Controls.Add(cancelButton);
            }

            private void OkButton_Click(object sender, EventArgs e)
            {
                // Validate that all fields are filled
                if (string.IsNullOrWhiteSpace(whatDoesTextBox.Text) ||
                    string.IsNullOrWhiteSpace(inputsTextBox.Text) ||
                    string.IsNullOrWhiteSpace(outputsTextBox.Text))
                {
                    // After the warning the form stays open, so the user can complete the empty
                    // fields.
                    MessageBox.Show("All fields must be filled out.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Setting DialogResult on a form shown modally closes it and hands this result
                // back to ShowDialog.
                DialogResult = DialogResult.OK;
            }

            public string GetFormattedDescription()
            {
                // For example, the answers "Sort", "list" and "sorted list" give "What the script
                // does: Sort; inputs: list; outputs: sorted list". The text is inserted as typed,
                // so semicolons the user types look the same as the separators.
                return $"What the script does: {whatDoesTextBox.Text}; inputs: {inputsTextBox.Text}; outputs: {outputsTextBox.Text}";
            }
        }
    }
}
