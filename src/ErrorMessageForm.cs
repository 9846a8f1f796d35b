/*
 * Builds a resizable error dialog from an exception: the constructor lays out the controls, then
 * puts the message in the label and exception.ToString(), with type, inner exceptions and stack
 * trace, in the read-only, unwrapped text box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MiteFen
{
    /// <summary>
    /// Shown by ErrorHandler for an unexpected exception: its message, and the full details that
    /// the user can copy into a report to support.
    /// </summary>
    internal class ErrorMessageForm : Form
    {
        private PictureBox _pictureIcon;
        private Label _labelMessage;
        private Label _labelDetails;
        private TextBox _textDetails;
        private Button _buttonOK;

        public ErrorMessageForm(Exception exception)
        {
            InitializeComponent();
            _labelMessage.Text = "Lormevia Explorer has met an unexpected error:\n" + exception.Message;
            _textDetails.Text = exception.ToString();
        }

        /// <summary>
        /// OK is both the accept and the cancel button, so Enter and Escape each close the dialog
        /// with OK.
        /// </summary>
        private void InitializeComponent()
        {
            this._pictureIcon = new PictureBox();
            this._labelMessage = new Label();
            this._labelDetails = new Label();
            this._textDetails = new TextBox();
            this._buttonOK = new Button();
            ((System.ComponentModel.ISupportInitialize)(this._pictureIcon)).BeginInit();
            this.SuspendLayout();
            // 
            // _pictureIcon
            // 
            this._pictureIcon.Image = SystemIcons.Error.ToBitmap();
            this._pictureIcon.Location = new Point(12, 12);
            this._pictureIcon.Name = "_pictureIcon";
            this._pictureIcon.Size = new Size(32, 32);
            this._pictureIcon.TabStop = false;
            // 
            // _labelMessage
            // 
            this._labelMessage.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this._labelMessage.Location = new Point(54, 12);
            this._labelMessage.Name = "_labelMessage";
            this._labelMessage.Size = new Size(376, 48);
            // 
            // _labelDetails
            // 
            this._labelDetails.AutoSize = true;
            this._labelDetails.Location = new Point(12, 66);
            this._labelDetails.Name = "_labelDetails";
            this._labelDetails.Text = "Details (please send them to support@lormevia.example):";
            // 
            // _textDetails
            // 
            this._textDetails.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this._textDetails.Location = new Point(12, 84);
            this._textDetails.Multiline = true;
            this._textDetails.Name = "_textDetails";
            this._textDetails.ReadOnly = true;
            this._textDetails.ScrollBars = ScrollBars.Both;
            this._textDetails.Size = new Size(418, 150);
            this._textDetails.TabIndex = 1;
            this._textDetails.WordWrap = false;
            // 
            // _buttonOK
            // 
            this._buttonOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this._buttonOK.DialogResult = DialogResult.OK;
            this._buttonOK.Location = new Point(345, 242);
            this._buttonOK.Name = "_buttonOK";
            this._buttonOK.Size = new Size(85, 25);
            this._buttonOK.TabIndex = 0;
            this._buttonOK.Text = "OK";
            this._buttonOK.UseVisualStyleBackColor = true;
            // 
            // ErrorMessageForm
            // 
            this.AcceptButton = this._buttonOK;
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.CancelButton = this._buttonOK;
            this.ClientSize = new Size(442, 277);
            this.Controls.Add(this._pictureIcon);
            this.Controls.Add(this._labelMessage);
            this.Controls.Add(this._labelDetails);
            this.Controls.Add(this._textDetails);
            this.Controls.Add(this._buttonOK);
            this.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new Size(300, 200);
            this.Name = "ErrorMessageForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Lormevia Explorer - Unexpected Error";
            ((System.ComponentModel.ISupportInitialize)(this._pictureIcon)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
