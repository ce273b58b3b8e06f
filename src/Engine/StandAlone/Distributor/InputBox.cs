/*
 * A small modal prompt built entirely in code: a label, a text box holding the default text, and
 * OK and Cancel buttons, each carrying its DialogResult so that a click closes the dialog with
 * that result. The caller shows it with ShowDialog and then reads ReturnText.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Remote.Subscriber
{
    /// <summary>Asks for one line of text: OK gives DialogResult.OK, Cancel DialogResult.Cancel.</summary>
    public class InputBox : Form
    {
        #region Variables
        private TextBox m_TextBox = new TextBox();
        #endregion Variables

        #region Constructors
        public InputBox(string prompt, string title, string defaultText)
        {
            Label label = new Label();
            label.Text = prompt;
            label.SetBounds(10, 10, 300, 20);
            m_TextBox.Text = defaultText;
            m_TextBox.SetBounds(10, 35, 300, 20);
            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(150, 70, 75, 25);
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(235, 70, 75, 25);

            Text = title;
            ClientSize = new Size(320, 105);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            // These make Enter act as OK and Escape act as Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { label, m_TextBox, ok, cancel });
        }
        #endregion Constructors

        #region Properties
        /// <summary>
        /// This returns the box's current text whichever button closed the dialog, so check the
        /// DialogResult before using it.
        /// </summary>
        public string ReturnText { get { return m_TextBox.Text; } }
        #endregion Properties
    }
}
