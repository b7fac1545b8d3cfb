using System.Windows.Forms;

namespace CommonResources
{
    /// <summary>
    /// Small window that shows the step of a long operation
    /// </summary>
    public class ProgressForm : Form
    {
        private Label labelMessage = new Label();

        /// <summary>
        /// Constructor
        /// </summary>
        public ProgressForm()
        {
            labelMessage.Dock = DockStyle.Fill;
            labelMessage.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            Controls.Add(labelMessage);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new System.Drawing.Size(360, 90);
        }

        /// <summary>
        /// Show a message
        /// </summary>
        /// <param name="Message">The message to show</param>
        public void SetMessage(string Message)
        {
            labelMessage.Text = Message;
            labelMessage.Refresh();
        }
    }
}
