/*
 * Shows a modal dialog whose DialogResult tells the caller whether to go on. OK and Cancel close
 * the dialog through their own DialogResult values. Activate runs the manager's activation command
 * and sets OK only if Licence.Status then reads Activated. In firm mode the constructor disables
 * OK and starts a one-second timer, whose Tick counts down on the button text until it enables OK
 * again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MiteFen.Licensing;

namespace MiteFen
{
    /// <summary>
    /// The trial reminder. OK lets the command go on, Activate opens the activation dialog and
    /// lets the command go on once the licence is activated, any other close stops the command.
    /// The firm reminder, shown after many reminders, keeps OK disabled for a few seconds.
    /// </summary>
    internal class NagForm : Form
    {
        private const int FirmDelaySeconds = 5;

        private readonly Manager _manager;
        private int _secondsLeft;

        private Label _labelTitle;
        private Label _labelMessage;
        private Button _buttonActivate;
        private Button _buttonOK;
        private Button _buttonCancel;
        private Timer _timer;
        private System.ComponentModel.IContainer components;

        public NagForm(Manager manager, bool firm)
        {
            _manager = manager;
            InitializeComponent();
            if (firm)
            {
                _secondsLeft = FirmDelaySeconds;
                _buttonOK.Enabled = false;
                _buttonOK.Text = "OK (" + _secondsLeft + ")";
                _timer.Start();
            }
        }

        private void _timer_Tick(object sender, EventArgs e)
        {
            // The decrement comes first. Starting from 5 (shown as "OK (5)"), the first four ticks
            // show 4, 3, 2 and 1. The fifth tick stops the timer, so OK stays disabled for about
            // five seconds.
            if (--_secondsLeft > 0)
            {
                _buttonOK.Text = "OK (" + _secondsLeft + ")";
                return;
            }
            _timer.Stop();
            _buttonOK.Text = "OK";
            _buttonOK.Enabled = true;
        }

        private void _buttonActivate_Click(object sender, EventArgs e)
        {
            _manager.ExecuteCommand(Command.Activate);
            // If activation fails or is cancelled, the dialog stays open so the user can still
            // choose OK or Cancel.
            if (Licence.Status == ELicenceStatus.Activated)
                DialogResult = DialogResult.OK;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._labelTitle = new Label();
            this._labelMessage = new Label();
            this._buttonActivate = new Button();
            this._buttonOK = new Button();
            this._buttonCancel = new Button();
            this._timer = new Timer(this.components);
            this.SuspendLayout();
            // 
            // _labelTitle
            // 
            this._labelTitle.AutoSize = true;
            this._labelTitle.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this._labelTitle.Location = new Point(12, 12);
            this._labelTitle.Name = "_labelTitle";
            this._labelTitle.Text = "Lormevia Explorer - Trial Version";
            // 
            // _labelMessage
            // 
            this._labelMessage.Location = new Point(12, 40);
            this._labelMessage.Name = "_labelMessage";
            this._labelMessage.Size = new Size(336, 60);
            this._labelMessage.Text = "Thank you for trying Lormevia Explorer.\n\n"
                + "This trial version shows this reminder from time to time. "
                + "Activate the full version to remove it.";
            // 
            // _buttonActivate
            // 
            this._buttonActivate.Location = new Point(12, 110);
            this._buttonActivate.Name = "_buttonActivate";
            this._buttonActivate.Size = new Size(150, 25);
            this._buttonActivate.TabIndex = 2;
            this._buttonActivate.Text = "&Activate Full Version";
            this._buttonActivate.UseVisualStyleBackColor = true;
            this._buttonActivate.Click += new EventHandler(this._buttonActivate_Click);
            // 
            // _buttonOK
            // 
            this._buttonOK.DialogResult = DialogResult.OK;
            this._buttonOK.Location = new Point(172, 110);
            this._buttonOK.Name = "_buttonOK";
            this._buttonOK.Size = new Size(85, 25);
            this._buttonOK.TabIndex = 0;
            this._buttonOK.Text = "OK";
            this._buttonOK.UseVisualStyleBackColor = true;
            // 
            // _buttonCancel
            // 
            this._buttonCancel.DialogResult = DialogResult.Cancel;
            this._buttonCancel.Location = new Point(263, 110);
            this._buttonCancel.Name = "_buttonCancel";
            this._buttonCancel.Size = new Size(85, 25);
            this._buttonCancel.TabIndex = 1;
            this._buttonCancel.Text = "Cancel";
            this._buttonCancel.UseVisualStyleBackColor = true;
            // 
            // _timer
            // 
            this._timer.Interval = 1000;
            this._timer.Tick += new EventHandler(this._timer_Tick);
            // 
            // NagForm
            // 
            this.AcceptButton = this._buttonOK;
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.CancelButton = this._buttonCancel;
            this.ClientSize = new Size(360, 147);
            this.Controls.Add(this._labelTitle);
            this.Controls.Add(this._labelMessage);
            this.Controls.Add(this._buttonActivate);
            this.Controls.Add(this._buttonOK);
            this.Controls.Add(this._buttonCancel);
            this.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "NagForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Lormevia Explorer";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
