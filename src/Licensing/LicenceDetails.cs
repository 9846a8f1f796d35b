/*
 * Holds the licence fields read from a verified token. Licence checks MachineId, ProductName and
 * UserWindowsName against this session and uses the two dates for expiry and recency.
 */
using System;
using System.Collections.Generic;

namespace MiteFen.Licensing
{
    public class LicenceDetails
    {
        public string LicenceKey { get; set; }

        public bool IsCorporate { get; set; }

        public string ProductName { get; set; }

        public string LicenseeName { get; set; }

        public DateTime LicenceExpiryDate { get; set; }

        public string UserWindowsName { get; set; }

        public string MachineId { get; set; }

        public List<string> Admins { get; set; }

        public DateTime TokenDate { get; set; }
    }
}
