/*
 * Shows the progress of a running search and turns the Stop and Cancel buttons into the actions
 * given to Attach. ShowProgress draws each FinderProgressInfo it receives, and End freezes the
 * status text on Stopping or Cancelling before running the action.
 */
using System;
using System.Windows.Forms;

namespace MiteFen.Dependents
{
    /// <summary>
    /// Progress form of the finder: status text, results found, Stop (keep what was found) and
    /// Cancel (drop everything).
    /// </summary>
    internal class FinderForm : Form, ILongActionForm<FinderProgressInfo>
    {
        Action _stop;
        Action _cancel;
        /// <summary>
        /// Set by End and never cleared, so the status line stops following later reports.
        /// </summary>
        bool _ending;

        public FinderForm(LaunchParams launchParams)
        {
            InitializeComponent();
            Text = "Lormevia Explorer: " + (launchParams.LaunchType == LaunchType.Precedents ? "Precedents" : "Dependents");
            ShowProgress(new FinderProgressInfo());
        }

        public void Attach(Action stop, Action cancel)
        {
            _stop = stop;
            _cancel = cancel;
        }

        public void ShowProgress(FinderProgressInfo info)
        {
            // After Stop or Cancel the form keeps saying so, whatever arrives late.
            if (!_ending)
            {
                _labelStatus.Text = info.Message;
            }
            _labelCount.Text = string.Format("Found: {0:#,##0}", info.Found);
            // The bar runs from 0 to 1000: Value 250 of Maximum 1000 gives 250, and Min caps it
            // when Value passes Maximum.
            _progressBar.Value = info.Maximum > 0 ? (int)Math.Min(1000, info.Value * 1000 / info.Maximum) : 0;
        }

        void End(FinderStatus status, Action action)
        {
            _ending = true;
            _buttonStop.Enabled = false;
            // Cancel stays enabled after Stop, so a stopped search can still be cancelled; after
            // Cancel both buttons are off.
            if (status == FinderStatus.Cancelling)
            {
                _buttonCancel.Enabled = false;
            }
            // A fresh info is built only to read the status's Description text.
            FinderProgressInfo info = new FinderProgressInfo { Status = status };
            _labelStatus.Text = info.Message;
            // Before Attach is called the actions are null, and the buttons only change the form.
            action?.Invoke();
        }

        private void _buttonStop_Click(object sender, EventArgs e)
        {
            End(FinderStatus.Stopping, _stop);
        }

        private void _buttonCancel_Click(object sender, EventArgs e)
        {
            End(FinderStatus.Cancelling, _cancel);
        }

        private Label _labelStatus;
        private Label _labelCount;
        private ProgressBar _progressBar;
        private Button _buttonStop;
        private Button _buttonCancel;

        private void InitializeComponent()
        {
            this._labelStatus = new Label();
            this._labelCount = new Label();
            this._progressBar = new ProgressBar();
            this._buttonStop = new Button();
            this._buttonCancel = new Button();
            this.SuspendLayout();
            // 
            // _labelStatus
            // 
            this._labelStatus.AutoSize = true;
            this._labelStatus.Location = new System.Drawing.Point(12, 12);
            this._labelStatus.Name = "_labelStatus";
            // 
            // _progressBar
            // 
            this._progressBar.Location = new System.Drawing.Point(12, 34);
            this._progressBar.Maximum = 1000;
            this._progressBar.Name = "_progressBar";
            this._progressBar.Size = new System.Drawing.Size(296, 18);
            // 
            // _labelCount
            // 
            this._labelCount.AutoSize = true;
            this._labelCount.Location = new System.Drawing.Point(12, 62);
            this._labelCount.Name = "_labelCount";
            // 
            // _buttonStop
            // 
            this._buttonStop.Location = new System.Drawing.Point(132, 86);
            this._buttonStop.Name = "_buttonStop";
            this._buttonStop.Size = new System.Drawing.Size(85, 25);
            this._buttonStop.TabIndex = 0;
            this._buttonStop.Text = "&Stop";
            this._buttonStop.UseVisualStyleBackColor = true;
            this._buttonStop.Click += new EventHandler(this._buttonStop_Click);
            // 
            // _buttonCancel
            // 
            this._buttonCancel.Location = new System.Drawing.Point(223, 86);
            this._buttonCancel.Name = "_buttonCancel";
            this._buttonCancel.Size = new System.Drawing.Size(85, 25);
            this._buttonCancel.TabIndex = 1;
            this._buttonCancel.Text = "Cancel";
            this._buttonCancel.UseVisualStyleBackColor = true;
            this._buttonCancel.Click += new EventHandler(this._buttonCancel_Click);
            // 
            // FinderForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.CancelButton = this._buttonCancel;
            this.ClientSize = new System.Drawing.Size(320, 123);
            this.Controls.Add(this._labelStatus);
            this.Controls.Add(this._progressBar);
            this.Controls.Add(this._labelCount);
            this.Controls.Add(this._buttonStop);
            this.Controls.Add(this._buttonCancel);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FinderForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
