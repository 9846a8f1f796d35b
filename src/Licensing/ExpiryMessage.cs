/*
 * Builds and shows one expiry notice from the licence details, owned by the active Excel window: a
 * past date gives a warning naming it, otherwise an information box counting the days left, each
 * ending with who should renew.
 */
using System;
using System.Windows.Forms;

namespace MiteFen.Licensing
{
    /// <summary>
    /// Tells the user that the licence has expired or expires within the month, and who can renew
    /// it.
    /// </summary>
    internal static class ExpiryMessage
    {
        public static void Show(LicenceDetails details)
        {
            // TimeSpan.Days keeps whole days and drops the fraction, so an expiry 1.9 days after
            // the current UTC time counts as 1 and reads "in 1 day".
            int days = (details.LicenceExpiryDate - DateTime.UtcNow).Days;
            string text;
            if (days < 0)
                text = string.Format("Your Lormevia Explorer licence expired on {0:d MMMM yyyy}.\n\n"
                    + "Lormevia Explorer now runs as the trial version with the activation reminder.", details.LicenceExpiryDate);
            else
                text = string.Format("Your Lormevia Explorer licence expires on {0:d MMMM yyyy} ({1}).", details.LicenceExpiryDate,
                    days == 0 ? "today" : days == 1 ? "in 1 day" : "in " + days + " days");

            // The administrators are named only for a corporate licence with at least one of them;
            // any other case tells the user to renew it.
            if (details.IsCorporate && details.Admins != null && details.Admins.Count > 0)
                text += "\n\nPlease ask your licence administrator to renew it: " + string.Join("; ", details.Admins).ToLower();
            else
                text += "\n\nPlease renew it at www.lormevia.example and enter the key with Activate in the ribbon.";

            MessageBox.Show(GL.ExcelWindow, text, "Lormevia Explorer", MessageBoxButtons.OK,
                days < 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }
    }
}
