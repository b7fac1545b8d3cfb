using System.Globalization;
using System.Resources;
using System.Windows.Forms;

namespace TRANSLATE
{
    /// <summary>
    /// Texts of the program in the current language (resources Strings.restext, one file a language)
    /// </summary>
    public class Translate
    {
        private static ResourceManager Texts = new ResourceManager("TRANSLATE.Strings", typeof(Translate).Assembly);
        private CultureInfo Language = CultureInfo.CurrentUICulture;

        /// <summary>
        /// Get the text of a string ID in the current language
        /// </summary>
        /// <param name="IDS">The string ID</param>
        /// <returns>The text, or IDS itself when there is none</returns>
        public string GetString(string IDS)
        {
            return Texts.GetString(IDS, Language) ?? IDS;
        }

        /// <summary>
        /// Show a text in an error message box
        /// </summary>
        /// <param name="IDS">The string ID or the text</param>
        public void ErrorMessage(string IDS)
        {
            MessageBox.Show(GetString(IDS), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Ask a question with Yes and No
        /// </summary>
        /// <param name="IDS">The string ID of the question</param>
        /// <returns>The answer</returns>
        public DialogResult QuestionMessage(string IDS)
        {
            return MessageBox.Show(GetString(IDS), "Question", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        }

        /// <summary>
        /// Switch the current language
        /// </summary>
        /// <param name="Culture">The culture name, such as it-IT</param>
        public void SetLanguage(string Culture)
        {
            Language = new CultureInfo(Culture);
        }

        /// <summary>
        /// Give the open forms the texts of the current language: each control whose Tag holds a string ID
        /// </summary>
        public void TranslateAll()
        {
            foreach (Form OpenForm in Application.OpenForms)
                TranslateControl(OpenForm);
        }

        private void TranslateControl(Control Item)
        {
            if (Item.Tag is string)
                Item.Text = GetString((string)Item.Tag);
            foreach (Control Child in Item.Controls)
                TranslateControl(Child);
        }
    }
}
