/*
 * Checks an activation key from the OK click: the handler rejects empty text, waits for
 * Licence.ValidateActivationKey through AsyncHelper.RunSync, and then keeps the dialog open with
 * the error shown, closes it with Cancel, or builds ResultMessage from Licence.Details and closes
 * it with OK.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using log4net;

namespace MiteFen.Licensing
{
    /// <summary>
    /// Asks for an activation key and checks it with Licence.ValidateActivationKey. A rejected key
    /// keeps the dialog open with the reason shown on it; an accepted one closes it with OK and
    /// leaves the text for the user in ResultMessage.
    /// </summary>
    internal class ActivateForm : Form
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private Label _labelKey;
        private TextBox _textKey;
        private Label _labelError;
        private Button _buttonOK;
        private Button _buttonCancel;

        public string ResultMessage { get; private set; }

        public ActivateForm()
        {
            InitializeComponent();
        }

        private void _buttonOK_Click(object sender, EventArgs e)
        {
            // Surrounding spaces from a pasted key are dropped, so a key of only spaces counts as
            // empty and never reaches the check.
            string key = _textKey.Text.Trim();
            if (key.Length == 0)
            {
                ShowError("Please enter your activation key.");
                return;
            }

            // Clears an earlier error before the new check; an empty message leaves the focus
            // where it is.
            ShowError("");
            // Marks the blocking check and keeps OK from being pressed again; the finally block
            // restores both on every exit, the early returns included.
            UseWaitCursor = true;
            _buttonOK.Enabled = false;
            try
            {
                AsyncHelper.RunSync(() => Licence.ValidateActivationKey(key));
            }
            catch (UserCancelException)
            {
                // The key belongs to an expired licence; the expiry message has been shown.
                DialogResult = DialogResult.Cancel;
                return;
            }
            catch (MessageException ex)
            {
                // OK has no DialogResult of its own, so returning here leaves the dialog open for
                // another try; exceptions of other types leave the handler.
                ShowError(ex.Message);
                return;
            }
            finally
            {
                UseWaitCursor = false;
                _buttonOK.Enabled = true;
            }

            LicenceDetails details = Licence.Details;
            log.InfoFormat("Activated, licence expires {0:u}", details.LicenceExpiryDate);
            // The expiry date is shown as day, full month name and year, while the log line above
            // uses the universal sortable format.
            ResultMessage = string.Format("Lormevia Explorer has been activated.\n\nLicensee: {0}\nLicence expires: {1:d MMMM yyyy}",
                details.LicenseeName, details.LicenceExpiryDate);
            DialogResult = DialogResult.OK;
        }

        private void ShowError(string message)
        {
            _labelError.Text = message;
            if (message.Length > 0)
            {
                _textKey.Focus();
                _textKey.SelectAll();
            }
        }

        private void InitializeComponent()
        {
            this._labelKey = new Label();
            this._textKey = new TextBox();
            this._labelError = new Label();
            this._buttonOK = new Button();
            this._buttonCancel = new Button();
            this.SuspendLayout();
            // 
            // _labelKey
            // 
            this._labelKey.AutoSize = true;
            this._labelKey.Location = new Point(10, 12);
            this._labelKey.Name = "_labelKey";
            this._labelKey.Text = "Enter your activation key:";
            // 
            // _textKey
            // 
            this._textKey.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this._textKey.Location = new Point(12, 30);
            this._textKey.MaxLength = 100;
            this._textKey.Name = "_textKey";
            this._textKey.Size = new Size(330, 20);
            this._textKey.TabIndex = 0;
            // 
            // _labelError
            // 
            this._labelError.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this._labelError.ForeColor = Color.Red;
            this._labelError.Location = new Point(10, 56);
            this._labelError.Name = "_labelError";
            this._labelError.Size = new Size(332, 40);
            // 
            // _buttonOK
            // 
            this._buttonOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this._buttonOK.Location = new Point(166, 102);
            this._buttonOK.Name = "_buttonOK";
            this._buttonOK.Size = new Size(85, 25);
            this._buttonOK.TabIndex = 1;
            this._buttonOK.Text = "OK";
            this._buttonOK.UseVisualStyleBackColor = true;
            this._buttonOK.Click += new EventHandler(this._buttonOK_Click);
            // 
            // _buttonCancel
            // 
            this._buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this._buttonCancel.DialogResult = DialogResult.Cancel;
            this._buttonCancel.Location = new Point(257, 102);
            this._buttonCancel.Name = "_buttonCancel";
            this._buttonCancel.Size = new Size(85, 25);
            this._buttonCancel.TabIndex = 2;
            this._buttonCancel.Text = "Cancel";
            this._buttonCancel.UseVisualStyleBackColor = true;
            // 
            // ActivateForm
            // 
            this.AcceptButton = this._buttonOK;
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.CancelButton = this._buttonCancel;
            this.ClientSize = new Size(354, 137);
            this.Controls.Add(this._labelKey);
            this.Controls.Add(this._textKey);
            this.Controls.Add(this._labelError);
            this.Controls.Add(this._buttonOK);
            this.Controls.Add(this._buttonCancel);
            this.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ActivateForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Activate Lormevia Explorer";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
