using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValriVan.Components
{
    /// <summary>
    /// Dialog for the two search thresholds, edited as percentages and read back as fractions
    /// (0.3 = 30%), the form the search engines compare scores with.
    /// </summary>
    public class SearchSettingsForm : Form
    {
        private readonly NumericUpDown searchInput;
        private readonly NumericUpDown keywordInput;

        /// <summary>
        /// AI (semantic) search threshold, 0 to 1.
        /// </summary>
        public double SearchPrecision => (double)searchInput.Value / 100.0;

        /// <summary>
        /// Keyword search threshold, 0 to 1.
        /// </summary>
        public double KeywordPrecision => (double)keywordInput.Value / 100.0;

        public SearchSettingsForm(double searchPrecision, double keywordPrecision)
        {
            Text = "Search Precision Settings";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(300, 130);

            Controls.Add(new Label { Text = "AI search precision (%)", Location = new Point(12, 17), AutoSize = true });
            searchInput = CreateInput(searchPrecision, new Point(200, 14));
            Controls.Add(searchInput);

            Controls.Add(new Label { Text = "Keyword precision (%)", Location = new Point(12, 52), AutoSize = true });
            keywordInput = CreateInput(keywordPrecision, new Point(200, 49));
            Controls.Add(keywordInput);

            var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(132, 92), Size = new Size(75, 25) };
            var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(213, 92), Size = new Size(75, 25) };
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        private static NumericUpDown CreateInput(double fraction, Point location)
        {
            var input = new NumericUpDown
            {
                Minimum = 0,
                Maximum = 100,
                Increment = 5,
                Location = location,
                Width = 88
            };
            input.Value = (decimal)Math.Max(0, Math.Min(100, Math.Round(fraction * 100)));
            return input;
        }
    }
}
