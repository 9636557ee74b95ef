/*
 * Fills the About dialog's texts when it loads: the window title comes from the translation table,
 * and the version string is reformatted so that any parenthesised suffix moves to its own line.
 */
using System;
using System.Windows.Forms;
using PullingCollect;

namespace PullingView
{
    public partial class AboutForm : Form
    {
        public AboutForm()
        {
            InitializeComponent();
        }

        private void AboutForm_Load(object sender, EventArgs e)
        {
            Text = Translations.Get("aboutToolStripMenuItem");
            copyrightLabel.Text = $"Copyright © 2009-{Math.Max(DateTime.Now.Year, 2024)}{Environment.NewLine}Example Instruments Ltd.{Environment.NewLine}All rights reserved.";

            var rawVer = PullingErrorReport.GetRawVersionString();
            // Example: "1.2 (beta)" becomes "1.2(beta)" and then "1.2\n(beta)".
            var versionText = rawVer.Replace(" (", "(").Replace("(", "\n(");
            versionLabel.Text = $"PullingView v{versionText}";
        }
    }
}
