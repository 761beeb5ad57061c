/*
 * Builds and shows a fixed-size modal dialog that asks an OK/Cancel question. The title appears
 * both in the caption and as a bold heading, and the content sits in a read-only scrolling text
 * box. The caller gets back which button closed the dialog.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Utility
{
    /// <summary>
    /// Modal OK/Cancel question with a title and a longer text (the update prompt).
    /// </summary>
    public class FormSelect : Form
    {
        private readonly Label lblTitle = new Label();
        private readonly TextBox txtContent = new TextBox();
        private readonly Button btnOK = new Button();
        private readonly Button btnCancel = new Button();

        public FormSelect(string title, string content, string okText, string cancelText)
        {
            Text = title;
            ClientSize = new Size(400, 250);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;

            lblTitle.Text = title;
            lblTitle.Font = new Font("微软雅黑", 12F, FontStyle.Bold);
            lblTitle.SetBounds(20, 15, 360, 28);
            txtContent.Text = content;
            txtContent.Multiline = true;
            txtContent.ReadOnly = true;
            txtContent.ScrollBars = ScrollBars.Vertical;
            txtContent.SetBounds(20, 50, 360, 135);
            btnOK.Text = okText;
            // Setting DialogResult on each button makes a click close the modal dialog and return
            // that value from ShowDialog, without a Click handler.
            btnOK.DialogResult = DialogResult.OK;
            btnOK.SetBounds(180, 200, 95, 32);
            btnCancel.Text = cancelText;
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.SetBounds(285, 200, 95, 32);

            Controls.AddRange(new Control[] { lblTitle, txtContent, btnOK, btnCancel });
            // Enter answers OK and Escape answers Cancel, and closing with the caption's X also
            // returns Cancel.
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        public static DialogResult showFormSelect(IWin32Window owner, string title, string content, string okText, string cancelText)
        {
            using (FormSelect form = new FormSelect(title, content, okText, cancelText))
            {
                // With no owner, ShowDialog uses the active window as owner. A form shown with
                // ShowDialog is hidden, not disposed, on close, so the using block disposes it
                // after the result is read.
                return owner == null ? form.ShowDialog() : form.ShowDialog(owner);
            }
        }
    }
}
