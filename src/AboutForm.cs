/*
 * An About dialog that shows the product name, version, web and support links, and the current
 * licence state, with buttons to activate a licence or check for updates. On load it waits for a
 * server check of the activation, then InitDisplay fills the licence panel. Activated or expired
 * licences show full details; otherwise the panel shrinks to a trial notice.
 * ShowHideLicenceDetails collapses or restores the table rows and resizes the form by a fixed 50
 * pixels, using _licenceDetailsShown to resize only when the state actually changes.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;


using MiteFen.Licensing;


namespace MiteFen
{
	internal partial class AboutForm : Form
	{
		private Manager _manager;
		/// <summary>
		/// Whether the form is currently sized to show the details rows; it changes only inside
		/// ShowHideLicenceDetails.
		/// </summary>
		private bool _licenceDetailsShown;

		public AboutForm(Manager manager)
		{
			InitializeComponent();
			labelName.Text = "Lormevia Explorer";
			_manager = manager;
			labelVersion.Text = "Version " + GL.ApplicationVersion.ToText();
			_licenceDetailsShown = true;		// Initially licence details is shown as visible - to make the form long enough to host its own controls under labels in any screen resolution
		}

		private void linkLormevia_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			Process.Start("http://www.lormevia.example");
		}

		private void linkSupport_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			Process.Start("mailto:support@lormevia.example");
		}

		private void InitDisplay()
		{
			if (GL.AlreadyUpdated) buttonCheckUpdates.Enabled = false;

			if (Licence.Status == ELicenceStatus.Activated || Licence.Status == ELicenceStatus.Expired)
			{
				ShowHideLicenceDetails(true);
				buttonActivate.Text = "Change or Renew Licence";
				LicenceDetails details = Licence.Details;
				// Activated or expired status is expected to carry details, so null is raised as
				// an error rather than shown as blank fields.
				if (details == null) throw new UnexpectedException("No licence details");
				labelStatus.Text = details.IsCorporate ? "Corporate Licence" : "Personal Licence";
				labelExpiryDate.Text = details.LicenceExpiryDate.ToString("d MMMM yyyy");
				if (Licence.Status == ELicenceStatus.Expired)
				{
					labelExpires.Text = "Expired:";
					labelExpires.ForeColor = Color.Red;
					labelExpires.Font = new Font(labelExpires.Font, FontStyle.Bold);
					labelExpiryDate.ForeColor = Color.Red;
				}
				else
				{
					labelExpires.Text = "Expires:";
					labelExpires.ForeColor = SystemColors.ControlText;
					labelExpires.Font = new Font(labelExpires.Font, FontStyle.Regular);
					labelExpiryDate.ForeColor = Licence.ExpiresSoon ? Color.Magenta : SystemColors.ControlText;
				}
				textLicensee.Text = details.LicenseeName;
				// Puts the caret at the start so long text shows from its beginning in the
				// borderless box.
				textLicensee.SelectionStart = 0;
				// One admin gives "Admin:", two or more give "Admins:".
				labelAdmins.Text = "Admin" + (details.Admins.Count > 1 ? "s:" : ":");
				textAdmins.Text = String.Join("; ", details.Admins).ToLower();
				textAdmins.SelectionStart = 0;
				textKey.Text = details.LicenceKey;
			}
			else
			{
				ShowHideLicenceDetails(false);
				buttonActivate.Text = "Activate Full Version";
				labelStatus.Text = "TRIAL VERSION\nwith persistent activation reminder";
			}
		}

		private void ShowHideLicenceDetails(bool show)
		{
			labelStatusLabel.Visible = show;
			labelExpires.Visible = show;
			labelExpiryDate.Visible = show;
			labelLicensee.Visible = show;
			textLicensee.Visible = show;
			labelAdmins.Visible = show;
			textAdmins.Visible = show;
			labelKey.Visible = show;
			textKey.Visible = show;

			// Rows 1 to 4 (expiry, licensee, admins, key) collapse to zero height, while row 0
			// stays so the trial text still shows. Column 0 also drops to zero width so the status
			// spans the panel.
			for (int row = 1; row < 5; ++row)
			{
				tableLicenceInfo.RowStyles[row].SizeType = show ? SizeType.AutoSize : SizeType.Absolute;
				if (!show) tableLicenceInfo.RowStyles[row].Height = 0F;
			}
			tableLicenceInfo.ColumnStyles[0].SizeType = show ? SizeType.Percent : SizeType.Absolute;
			tableLicenceInfo.ColumnStyles[0].Width = show ? 20 : 0;

			if (show != _licenceDetailsShown)
			{
				// Hiding while shown gives -50, shrinking the form, panel and button by 50 pixels;
				// showing again adds 50 back.
				int delta = (_licenceDetailsShown ? -1 : 1) * 50;
				this.Height += delta;
				panelLicenceInfo.Height += delta;
				buttonActivate.Height += delta;
				_licenceDetailsShown = show;
			}
		}

		private void About_Load(object sender, EventArgs e)
		{
			// Blocks until the server check finishes so InitDisplay reads the refreshed
			// Licence.Status.
			AsyncHelper.RunSync(() => Licence.CheckActivationOnServer());
			InitDisplay();
		}

		private void buttonActivate_Click(object sender, EventArgs e)
		{
			_manager.ExecuteCommand(Command.Activate, null, "checked");
			// Redraws so a licence change from the activation command shows without reopening the
			// dialog.
			InitDisplay();
		}

		private void buttonUpdates_Click(object sender, EventArgs e)
		{
			_manager.ExecuteCommand(Command.CheckForUpdates, null, null);
		}

	}

}
