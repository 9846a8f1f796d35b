namespace MiteFen
{
	partial class AboutForm
	{
		private System.ComponentModel.IContainer components = null;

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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AboutForm));
			this.labelName = new System.Windows.Forms.Label();
			this.labelVersion = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.label5 = new System.Windows.Forms.Label();
			this.linkLormevia = new System.Windows.Forms.LinkLabel();
			this.label2 = new System.Windows.Forms.Label();
			this.linkSupport = new System.Windows.Forms.LinkLabel();
			this.label6 = new System.Windows.Forms.Label();
			this.panelLicenceInfo = new System.Windows.Forms.Panel();
			this.tableLicenceInfo = new System.Windows.Forms.TableLayoutPanel();
			this.labelStatusLabel = new System.Windows.Forms.Label();
			this.labelStatus = new System.Windows.Forms.Label();
			this.labelExpires = new System.Windows.Forms.Label();
			this.labelLicensee = new System.Windows.Forms.Label();
			this.labelExpiryDate = new System.Windows.Forms.Label();
			this.textLicensee = new System.Windows.Forms.TextBox();
			this.labelAdmins = new System.Windows.Forms.Label();
			this.textAdmins = new System.Windows.Forms.TextBox();
			this.labelKey = new System.Windows.Forms.Label();
			this.textKey = new System.Windows.Forms.TextBox();
			this._buttonOK = new System.Windows.Forms.Button();
			this.label8 = new System.Windows.Forms.Label();
			this.label9 = new System.Windows.Forms.Label();
			this.buttonActivate = new System.Windows.Forms.Button();
			this.buttonCheckUpdates = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.panelLicenceInfo.SuspendLayout();
			this.tableLicenceInfo.SuspendLayout();
			this.SuspendLayout();
			// 
			// labelName
			// 
			this.labelName.AutoSize = true;
			this.labelName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.labelName.Location = new System.Drawing.Point(87, 15);
			this.labelName.Name = "labelName";
			this.labelName.Size = new System.Drawing.Size(117, 13);
			this.labelName.TabIndex = 0;
			this.labelName.Text = "Lormevia Explorer 3.2";
			// 
			// labelVersion
			// 
			this.labelVersion.AutoSize = true;
			this.labelVersion.Location = new System.Drawing.Point(87, 30);
			this.labelVersion.Name = "labelVersion";
			this.labelVersion.Size = new System.Drawing.Size(42, 13);
			this.labelVersion.TabIndex = 0;
			this.labelVersion.Text = "Version";
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(87, 45);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(302, 13);
			this.label3.TabIndex = 0;
			this.label3.Text = "Add-In to Microsoft® Excel for analysing spreadsheet formulae.";
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(87, 60);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(234, 13);
			this.label4.TabIndex = 0;
			this.label4.Text = "Copyright © 2018 Lormevia Ltd. All rights reserved.";
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Location = new System.Drawing.Point(6, 12);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(75, 46);
			this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
			this.pictureBox1.TabIndex = 1;
			this.pictureBox1.TabStop = false;
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.Location = new System.Drawing.Point(87, 93);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(49, 13);
			this.label5.TabIndex = 0;
			this.label5.Text = "Website:";
			// 
			// linkLormevia
			// 
			this.linkLormevia.ActiveLinkColor = System.Drawing.Color.Blue;
			this.linkLormevia.AutoSize = true;
			this.linkLormevia.LinkBehavior = System.Windows.Forms.LinkBehavior.AlwaysUnderline;
			this.linkLormevia.LinkColor = System.Drawing.Color.Blue;
			this.linkLormevia.Location = new System.Drawing.Point(153, 93);
			this.linkLormevia.Name = "linkLormevia";
			this.linkLormevia.Size = new System.Drawing.Size(87, 13);
			this.linkLormevia.TabIndex = 3;
			this.linkLormevia.TabStop = true;
			this.linkLormevia.Text = "www.lormevia.example";
			this.linkLormevia.VisitedLinkColor = System.Drawing.Color.Blue;
			this.linkLormevia.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLormevia_LinkClicked);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(87, 116);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(47, 13);
			this.label2.TabIndex = 0;
			this.label2.Text = "Support:";
			// 
			// linkSupport
			// 
			this.linkSupport.ActiveLinkColor = System.Drawing.Color.Blue;
			this.linkSupport.AutoSize = true;
			this.linkSupport.LinkBehavior = System.Windows.Forms.LinkBehavior.AlwaysUnderline;
			this.linkSupport.LinkColor = System.Drawing.Color.Blue;
			this.linkSupport.Location = new System.Drawing.Point(153, 116);
			this.linkSupport.Name = "linkSupport";
			this.linkSupport.Size = new System.Drawing.Size(106, 13);
			this.linkSupport.TabIndex = 4;
			this.linkSupport.TabStop = true;
			this.linkSupport.Text = "support@lormevia.example";
			this.linkSupport.VisitedLinkColor = System.Drawing.Color.Blue;
			this.linkSupport.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkSupport_LinkClicked);
			// 
			// label6
			// 
			this.label6.AutoSize = true;
			this.label6.Location = new System.Drawing.Point(87, 149);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(102, 13);
			this.label6.TabIndex = 0;
			this.label6.Text = "Licence information:";
			// 
			// panelLicenceInfo
			// 
			this.panelLicenceInfo.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.panelLicenceInfo.Controls.Add(this.tableLicenceInfo);
			this.panelLicenceInfo.Location = new System.Drawing.Point(90, 165);
			this.panelLicenceInfo.Margin = new System.Windows.Forms.Padding(0);
			this.panelLicenceInfo.Name = "panelLicenceInfo";
			this.panelLicenceInfo.Size = new System.Drawing.Size(310, 90);
			this.panelLicenceInfo.TabIndex = 5;
			// 
			// tableLicenceInfo
			// 
			this.tableLicenceInfo.ColumnCount = 2;
			this.tableLicenceInfo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 19.72789F));
			this.tableLicenceInfo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 80.27211F));
			this.tableLicenceInfo.Controls.Add(this.labelStatusLabel, 0, 0);
			this.tableLicenceInfo.Controls.Add(this.labelStatus, 1, 0);
			this.tableLicenceInfo.Controls.Add(this.labelExpires, 0, 1);
			this.tableLicenceInfo.Controls.Add(this.labelLicensee, 0, 2);
			this.tableLicenceInfo.Controls.Add(this.labelExpiryDate, 1, 1);
			this.tableLicenceInfo.Controls.Add(this.textLicensee, 1, 2);
			this.tableLicenceInfo.Controls.Add(this.labelAdmins, 0, 3);
			this.tableLicenceInfo.Controls.Add(this.textAdmins, 1, 3);
			this.tableLicenceInfo.Controls.Add(this.labelKey, 0, 4);
			this.tableLicenceInfo.Controls.Add(this.textKey, 1, 4);
			this.tableLicenceInfo.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tableLicenceInfo.Location = new System.Drawing.Point(0, 0);
			this.tableLicenceInfo.Margin = new System.Windows.Forms.Padding(0);
			this.tableLicenceInfo.Name = "tableLicenceInfo";
			this.tableLicenceInfo.RowCount = 5;
			this.tableLicenceInfo.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLicenceInfo.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLicenceInfo.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLicenceInfo.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLicenceInfo.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLicenceInfo.Size = new System.Drawing.Size(306, 86);
			this.tableLicenceInfo.TabIndex = 6;
			// 
			// labelStatusLabel
			// 
			this.labelStatusLabel.AutoSize = true;
			this.labelStatusLabel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.labelStatusLabel.Location = new System.Drawing.Point(0, 0);
			this.labelStatusLabel.Margin = new System.Windows.Forms.Padding(0);
			this.labelStatusLabel.Name = "labelStatusLabel";
			this.labelStatusLabel.Size = new System.Drawing.Size(60, 13);
			this.labelStatusLabel.TabIndex = 0;
			this.labelStatusLabel.Text = "Status:";
			this.labelStatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// labelStatus
			// 
			this.labelStatus.AutoSize = true;
			this.labelStatus.Dock = System.Windows.Forms.DockStyle.Fill;
			this.labelStatus.Location = new System.Drawing.Point(60, 0);
			this.labelStatus.Margin = new System.Windows.Forms.Padding(0);
			this.labelStatus.Name = "labelStatus";
			this.labelStatus.Padding = new System.Windows.Forms.Padding(1, 0, 0, 0);
			this.labelStatus.Size = new System.Drawing.Size(246, 13);
			this.labelStatus.TabIndex = 0;
			this.labelStatus.Text = "Personal Licence";
			this.labelStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// labelExpires
			// 
			this.labelExpires.AutoSize = true;
			this.labelExpires.Dock = System.Windows.Forms.DockStyle.Fill;
			this.labelExpires.Location = new System.Drawing.Point(0, 13);
			this.labelExpires.Margin = new System.Windows.Forms.Padding(0);
			this.labelExpires.Name = "labelExpires";
			this.labelExpires.Size = new System.Drawing.Size(60, 13);
			this.labelExpires.TabIndex = 0;
			this.labelExpires.Text = "Expires:";
			this.labelExpires.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// labelLicensee
			// 
			this.labelLicensee.AutoSize = true;
			this.labelLicensee.Dock = System.Windows.Forms.DockStyle.Fill;
			this.labelLicensee.Location = new System.Drawing.Point(0, 26);
			this.labelLicensee.Margin = new System.Windows.Forms.Padding(0);
			this.labelLicensee.Name = "labelLicensee";
			this.labelLicensee.Size = new System.Drawing.Size(60, 13);
			this.labelLicensee.TabIndex = 0;
			this.labelLicensee.Text = "Licensee:";
			// 
			// labelExpiryDate
			// 
			this.labelExpiryDate.AutoSize = true;
			this.labelExpiryDate.Dock = System.Windows.Forms.DockStyle.Fill;
			this.labelExpiryDate.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.labelExpiryDate.ForeColor = System.Drawing.Color.Magenta;
			this.labelExpiryDate.Location = new System.Drawing.Point(60, 13);
			this.labelExpiryDate.Margin = new System.Windows.Forms.Padding(0);
			this.labelExpiryDate.Name = "labelExpiryDate";
			this.labelExpiryDate.Padding = new System.Windows.Forms.Padding(1, 0, 0, 0);
			this.labelExpiryDate.Size = new System.Drawing.Size(246, 13);
			this.labelExpiryDate.TabIndex = 0;
			this.labelExpiryDate.Text = "1 May 2017";
			this.labelExpiryDate.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// textLicensee
			// 
			this.textLicensee.BackColor = System.Drawing.SystemColors.ButtonFace;
			this.textLicensee.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.textLicensee.Dock = System.Windows.Forms.DockStyle.Fill;
			this.textLicensee.Location = new System.Drawing.Point(63, 26);
			this.textLicensee.Margin = new System.Windows.Forms.Padding(3, 0, 3, 0);
			this.textLicensee.MaxLength = 1000;
			this.textLicensee.Name = "textLicensee";
			this.textLicensee.Size = new System.Drawing.Size(240, 13);
			this.textLicensee.TabIndex = 1;
			this.textLicensee.Text = "Jane Doe";
			// 
			// labelAdmins
			// 
			this.labelAdmins.AutoSize = true;
			this.labelAdmins.Dock = System.Windows.Forms.DockStyle.Fill;
			this.labelAdmins.Location = new System.Drawing.Point(0, 39);
			this.labelAdmins.Margin = new System.Windows.Forms.Padding(0);
			this.labelAdmins.Name = "labelAdmins";
			this.labelAdmins.Size = new System.Drawing.Size(60, 13);
			this.labelAdmins.TabIndex = 0;
			this.labelAdmins.Text = "Admin(s):";
			// 
			// textAdmins
			// 
			this.textAdmins.BackColor = System.Drawing.SystemColors.ButtonFace;
			this.textAdmins.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.textAdmins.Dock = System.Windows.Forms.DockStyle.Fill;
			this.textAdmins.Location = new System.Drawing.Point(63, 39);
			this.textAdmins.Margin = new System.Windows.Forms.Padding(3, 0, 3, 0);
			this.textAdmins.MaxLength = 1000;
			this.textAdmins.Name = "textAdmins";
			this.textAdmins.Size = new System.Drawing.Size(240, 13);
			this.textAdmins.TabIndex = 1;
			this.textAdmins.Text = "admin@lormevia.example; jane.doe@lormevia.example; support@lormevia.example";
			// 
			// labelKey
			// 
			this.labelKey.AutoSize = true;
			this.labelKey.Dock = System.Windows.Forms.DockStyle.Fill;
			this.labelKey.Location = new System.Drawing.Point(0, 52);
			this.labelKey.Margin = new System.Windows.Forms.Padding(0);
			this.labelKey.Name = "labelKey";
			this.labelKey.Size = new System.Drawing.Size(60, 34);
			this.labelKey.TabIndex = 0;
			this.labelKey.Text = "Key:";
			// 
			// textKey
			// 
			this.textKey.BackColor = System.Drawing.SystemColors.ButtonFace;
			this.textKey.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.textKey.Dock = System.Windows.Forms.DockStyle.Fill;
			this.textKey.Location = new System.Drawing.Point(63, 52);
			this.textKey.Margin = new System.Windows.Forms.Padding(3, 0, 3, 0);
			this.textKey.MaxLength = 1000;
			this.textKey.Name = "textKey";
			this.textKey.Size = new System.Drawing.Size(240, 13);
			this.textKey.TabIndex = 1;
			this.textKey.Text = "XXXX-XXXX-XXXX-XXXX";
			// 
			// _buttonOK
			// 
			this._buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this._buttonOK.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this._buttonOK.Location = new System.Drawing.Point(315, 273);
			this._buttonOK.Name = "_buttonOK";
			this._buttonOK.Size = new System.Drawing.Size(85, 25);
			this._buttonOK.TabIndex = 0;
			this._buttonOK.Text = "OK";
			this._buttonOK.UseVisualStyleBackColor = true;
			// 
			// label8
			// 
			this.label8.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.label8.AutoSize = true;
			this.label8.Location = new System.Drawing.Point(3, 273);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(210, 13);
			this.label8.TabIndex = 0;
			this.label8.Text = "This software is protected by copyright law.";
			// 
			// label9
			// 
			this.label9.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.label9.AutoSize = true;
			this.label9.Location = new System.Drawing.Point(3, 286);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(185, 13);
			this.label9.TabIndex = 0;
			this.label9.Text = "Unauthorised distribution is prohibited.";
			// 
			// buttonActivate
			// 
			this.buttonActivate.Location = new System.Drawing.Point(7, 165);
			this.buttonActivate.Name = "buttonActivate";
			this.buttonActivate.Size = new System.Drawing.Size(74, 90);
			this.buttonActivate.TabIndex = 2;
			this.buttonActivate.Text = "Activate Full Version";
			this.buttonActivate.UseVisualStyleBackColor = true;
			this.buttonActivate.Click += new System.EventHandler(this.buttonActivate_Click);
			// 
			// buttonCheckUpdates
			// 
			this.buttonCheckUpdates.Location = new System.Drawing.Point(7, 91);
			this.buttonCheckUpdates.Name = "buttonCheckUpdates";
			this.buttonCheckUpdates.Size = new System.Drawing.Size(74, 40);
			this.buttonCheckUpdates.TabIndex = 1;
			this.buttonCheckUpdates.Text = "Check for &Updates";
			this.buttonCheckUpdates.UseVisualStyleBackColor = true;
			this.buttonCheckUpdates.Click += new System.EventHandler(this.buttonUpdates_Click);
			// 
			// AboutForm
			// 
			this.AcceptButton = this._buttonOK;
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.CancelButton = this._buttonOK;
			this.ClientSize = new System.Drawing.Size(409, 307);
			this.Controls.Add(this.buttonCheckUpdates);
			this.Controls.Add(this.buttonActivate);
			this.Controls.Add(this.label9);
			this.Controls.Add(this.label8);
			this.Controls.Add(this._buttonOK);
			this.Controls.Add(this.panelLicenceInfo);
			this.Controls.Add(this.linkSupport);
			this.Controls.Add(this.linkLormevia);
			this.Controls.Add(this.pictureBox1);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label6);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.labelVersion);
			this.Controls.Add(this.labelName);
			this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AboutForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "About Lormevia Explorer";
			this.Load += new System.EventHandler(this.About_Load);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.panelLicenceInfo.ResumeLayout(false);
			this.tableLicenceInfo.ResumeLayout(false);
			this.tableLicenceInfo.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private System.Windows.Forms.Label labelName;
		private System.Windows.Forms.Label labelVersion;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.LinkLabel linkLormevia;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.LinkLabel linkSupport;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Panel panelLicenceInfo;
		private System.Windows.Forms.Button _buttonOK;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.Button buttonActivate;
		private System.Windows.Forms.Button buttonCheckUpdates;
		private System.Windows.Forms.TableLayoutPanel tableLicenceInfo;
		private System.Windows.Forms.Label labelStatusLabel;
		private System.Windows.Forms.Label labelStatus;
		private System.Windows.Forms.Label labelExpires;
		private System.Windows.Forms.Label labelLicensee;
		private System.Windows.Forms.Label labelExpiryDate;
		private System.Windows.Forms.TextBox textLicensee;
		private System.Windows.Forms.Label labelAdmins;
		private System.Windows.Forms.TextBox textAdmins;
		private System.Windows.Forms.Label labelKey;
		private System.Windows.Forms.TextBox textKey;
	}
}
