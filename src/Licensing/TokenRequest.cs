/*
 * Carries the licence server exchange. The request holds the trimmed key plus this machine's
 * identity, and the response returns a signed token or, with InvalidKey set, an error message.
 */
using System;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Windows.Forms;
using log4net;
using Newtonsoft.Json;
using MiteFen.Licensing;

namespace MiteFen.Licensing
{
    public class TokenRequest
    {
        public string LicenceKey { get; set; }

        public string MachineId { get; set; }

        public string UserWindowsName { get; set; }

        public string Version { get; set; }
    }

    public class TokenResponse
    {
        public SignedToken Token { get; set; }

        public string ErrorMessage { get; set; }

        public bool InvalidKey { get; set; }
    }
}
