/*
 * Shows a fixed-size modal message with an optional check box and OK/Cancel buttons, laid out by
 * hand from the message's wrapped height. The caller's setOption callback learns each change of
 * the check box as it happens.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IBM.Rhapsody.VisualStudioExtension.VS2017
{
    /// <summary>
    /// A message with one option and OK/Cancel. The option is written back to the caller each time
    /// it changes, so the caller reads it whatever button closes the dialog.
    /// </summary>
    public class OptionDialog : Form
    {
        public OptionDialog(string title, string message, string option, bool optionValue, bool showOption, Action<bool> setOption)
        {
            var labelMessage = new Label { Text = message, Location = new Point(12, 12), MaximumSize = new Size(460, 0), AutoSize = true };
            // When showOption is false the check box is only hidden, and its row is still kept,
            // because the buttons are placed at top + 30 either way.
            var checkBoxOption = new CheckBox { Text = option, Checked = optionValue, Visible = showOption, AutoSize = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            var buttonOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            var buttonCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            // The handler is attached after the initializer has set Checked to optionValue, so
            // setOption is not called for the starting value. Later toggles reach the caller even
            // if the dialog then closes with Cancel.
            checkBoxOption.CheckedChanged += (sender, e) => setOption(checkBoxOption.Checked);

            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            AcceptButton = buttonOk;
            CancelButton = buttonCancel;
            Controls.AddRange(new Control[] { labelMessage, checkBoxOption, buttonOk, buttonCancel });

            // Height 0 in MaximumSize leaves the height open, so the message wraps at 460 pixels
            // and grows downward. For example, a 30-pixel message gives top 54, buttons at 84 and
            // a client height of 119.
            int top = labelMessage.GetPreferredSize(labelMessage.MaximumSize).Height + 24;
            checkBoxOption.Location = new Point(12, top);
            buttonOk.Location = new Point(316, top + 30);
            buttonCancel.Location = new Point(397, top + 30);
            ClientSize = new Size(484, top + 65);
        }
    }
}
