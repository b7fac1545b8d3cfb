using System;
using System.IO;
using System.Windows.Forms;

namespace HelpFileForm
{
    /// <summary>
    /// Help window that stays in front and shows the help of the current page
    /// </summary>
    public class HelpFileForm : Form
    {
        private TextBox textHelp = new TextBox();

        /// <summary>
        /// Constructor
        /// </summary>
        public HelpFileForm()
        {
            textHelp.Multiline = true;
            textHelp.ReadOnly = true;
            textHelp.ScrollBars = ScrollBars.Vertical;
            textHelp.Dock = DockStyle.Fill;
            Controls.Add(textHelp);
            Text = "Help";
            TopMost = true;
        }

        /// <summary>
        /// Show a text, followed by the help strings of a file when it exists
        /// </summary>
        /// <param name="MessageText">Text to show</param>
        /// <param name="FileName">File with the help strings</param>
        public void Init(string MessageText, string FileName)
        {
            string HelpText = MessageText;
            if (File.Exists(FileName))
                HelpText += Environment.NewLine + Environment.NewLine + File.ReadAllText(FileName);
            textHelp.Text = HelpText;
        }

        /// <summary>
        /// Hide instead of closing, so that the window is shown again at the next help
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
