using System.Drawing;
using System.Windows.Forms;

namespace RegClass
{
    /// <summary>
    /// Shows a licence message with the answers that its mode offers. A missing, failing, busy or
    /// doubled licence file (T1, T2, T3, T9): Yes picks a licence file, Cancel gives up. A licence
    /// with a notice (T4, T7, T8): Yes picks a new licence file, No goes on without a licence, OK
    /// keeps this licence. The licence info (T10): OK.
    /// </summary>
    public class LicenseWarningF : Form
    {
        public LicenseWarningF(string text, DlgMode mode)
        {
            Text = "Land4 license";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.AutoSize = true;
            buttons.Anchor = AnchorStyles.Right;
            switch (mode)
            {
                case DlgMode.T10:
                    {
                        AcceptButton = AddButton(buttons, "OK", DialogResult.OK);
                        break;
                    }
                case DlgMode.T4:
                case DlgMode.T7:
                case DlgMode.T8:
                    {
                        AcceptButton = AddButton(buttons, "Keep this license", DialogResult.OK);
                        AddButton(buttons, "Load a new license file...", DialogResult.Yes);
                        AddButton(buttons, "Continue without a license", DialogResult.No);
                        break;
                    }
                default:
                    {
                        AcceptButton = AddButton(buttons, "Load a license file...", DialogResult.Yes);
                        CancelButton = AddButton(buttons, "Cancel", DialogResult.Cancel);
                        break;
                    }
            }

            Label message = new Label();
            message.Text = text.Trim();
            message.AutoSize = true;
            message.MaximumSize = new Size(520, 0);

            TableLayoutPanel layout = new TableLayoutPanel();
            layout.AutoSize = true;
            layout.Padding = new Padding(12);
            layout.Controls.Add(message, 0, 0);
            layout.Controls.Add(buttons, 0, 1);
            Controls.Add(layout);
        }

        static Button AddButton(FlowLayoutPanel buttons, string text, DialogResult result)
        {
            Button button = new Button();
            button.Text = text;
            button.AutoSize = true;
            button.DialogResult = result;
            buttons.Controls.Add(button);
            return button;
        }
    }
}
