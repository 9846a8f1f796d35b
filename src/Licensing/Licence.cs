/*
 * Tracks whether this installation holds a usable licence, keeping the verified details and a
 * derived status in static state. Every assignment to Details goes through its setter, which
 * re-derives Status and refreshes the ribbon's activation command when the status changes. Tokens
 * come either from the registry through CheckActivation or from the licence server. SaveActivation
 * stores each token in the registry before setting Details, so the stored and in-memory state stay
 * in step. Server requests send the key together with a volume-based machine id and the Windows
 * user name, and GetLocallyStoredKey supplies a key when one must be resent.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using MiteFen.Licensing;
using log4net;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace MiteFen.Licensing
{
    internal static class Licence
    {
        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        private static LicenceDetails _details = null;
        /// <summary>
        /// Status stays NotActivated until Details is first assigned.
        /// </summary>
        private static ELicenceStatus _status = ELicenceStatus.NotActivated;

        public static ELicenceStatus Status { [DebuggerStepThrough] get { return _status; } }
        public static LicenceDetails Details
        {
            [DebuggerStepThrough]
            get { return _details; }
            private set
            {
                var oldStatus = _status;
                _details = value;
                // The checks run in order, so a token for another machine or user reports Invalid
                // even if it has also expired. The machine id must match exactly, while the user
                // name is compared case-insensitively. TimeSpan.Days truncates toward zero: a
                // licence 12 hours past its date gives Days 0 and stays Activated, and it becomes
                // Expired only once a full day has passed.
                if (_details == null)
                    _status = ELicenceStatus.NotActivated;
                else if (_details.MachineId != GetMachineId()
                         || _details.ProductName != "Lormevia Explorer 3+"
                         || string.Compare(_details.UserWindowsName, Environment.UserName, true, CultureInfo.InvariantCulture) != 0)
                {
                    _status = ELicenceStatus.Invalid;
                }
                else if ((_details.LicenceExpiryDate - DateTime.Now).Days < 0)
                    _status = ELicenceStatus.Expired;
                else
                    _status = ELicenceStatus.Activated;

                // Only a real change of status invalidates the ribbon, so repeated checks with the
                // same outcome do not refresh it.
                if (oldStatus != _status)
                    GL.Manager.RibbonInvalidate(Command.Activate);
            }
        }

        /// <summary>
        /// Whole days truncate here: 29.9 days left gives 29 and counts as soon, while 30.5 gives
        /// 30 and does not. Any status other than Activated gives false, so Details is read only
        /// when it has been set.
        /// </summary>
        public static bool ExpiresSoon { get { return Status == ELicenceStatus.Activated ? (Details.LicenceExpiryDate - DateTime.UtcNow).Days < 30 : false; } }
        /// <summary>
        /// True only while Activated with a token less than seven whole days old.
        /// CheckActivationOnServer uses this to skip the server call.
        /// </summary>
        public static bool RecentlyActivated => Status == ELicenceStatus.Activated ? (DateTime.UtcNow - Details.TokenDate).Days < 7 : false;

        public static string GetMachineId()
        {
            // Takes the drive root of the installation path, so "C:\Program Files\App" gives "C:\"
            // and the id follows that volume's serial number.
            string volume = GL.InstallationPath.Split('\\')[0] + "\\";
            StringBuilder label = new StringBuilder(261);
            StringBuilder system = new StringBuilder(261);
            uint serialNumber, maxComponentLength;
            WinAPI.FileSystemFeature flags;
            // A failed call throws from the last Win32 error instead of returning an id.
            if (!WinAPI.GetVolumeInformation(volume, label, label.Capacity, out serialNumber, out maxComponentLength, out flags, system, system.Capacity))
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            // A serial of 0x1234 times 3 is 0x369C, giving "369C": uppercase hex with no leading
            // zeros. The Details setter compares this string with the token's MachineId.
            return (serialNumber * 3).ToString("X");
        }

        private static TokenRequest TokenRequest(string key)
        {
            // The key is trimmed so that pasted whitespace does not alter it, and the version is
            // cut to three components.
            return new TokenRequest { LicenceKey = key.Trim(), MachineId = GetMachineId(), UserWindowsName = Environment.UserName, Version = GL.ApplicationVersion.ToString(3) };
        }

        private static void SaveActivation(SignedToken token)
        {
            // Both registry values are blanked here. TokenToObject then returns null for the empty
            // token, which leaves the status NotActivated.
            if (token == null || string.IsNullOrEmpty(token.Data) || string.IsNullOrEmpty(token.Signature))
            {
                log.Info("Removing licence details"); // Remove the activation details, but don't call the server.
                token = new SignedToken { Data = "", Signature = "" };
            }
            GL.SetApplicationRegistryValue("Activation", token.Data);
            GL.SetApplicationRegistryValue("Signature", token.Signature);
            // The registry is written before verification, so a token that fails verification is
            // still stored while Details becomes null. GetLocallyStoredKey can later read a key
            // from such data.
            Details = Crypto.TokenToObject<LicenceDetails>(token);
        }

        public static void CheckActivation()
        {
            string token = GL.GetApplicationRegistryValueLMCU("Activation") as string;
            string signature = GL.GetApplicationRegistryValueLMCU("Signature") as string;
            // If either value is missing, Details is cleared without attempting verification.
            if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(signature))
            {
                Details = null;
            }
            else
            {
                Details = Crypto.TokenToObject<LicenceDetails>(new SignedToken { Data = token, Signature = signature });
            }
        }

        public static async Task CheckActivationOnServer()
        {
            // A token issued within the last week is accepted without asking the server.
            if (RecentlyActivated) return;

            string activationKey = GetLocallyStoredKey();
            if (activationKey == null) return;

            // Errors are shown only when no licence is loaded, so refreshing an existing
            // activation stays quiet.
            var showErrors = Status == ELicenceStatus.NotActivated;

            try
            {
                using (var client = new WebApiClient())
                {
                    TokenResponse result;
                    // At most two requests are made. If the first key is rejected quietly,
                    // SaveActivation has already replaced Details and the stored token with the
                    // response's, so the next key lookup starts from that state. Any key found is
                    // then tried once more, this time with errors shown.
                    do
                    {
                        result = await client.GetValidLicenceResponse(TokenRequest(activationKey));
                        // Every response is saved, including an empty token, which clears the
                        // stored activation.
                        SaveActivation(result.Token);

                        if (result.InvalidKey && !showErrors)
                        {
                            activationKey = GetLocallyStoredKey();
                            showErrors = activationKey != null; // If there is another key try again, but this time show messages
                        }
                        else
                        {
                            activationKey = null; // mark that there is not anymore a new key to try
                        }
                    }
                    while (activationKey != null);


                    // A rejected key is raised as a MessageException so it follows the same
                    // log-and-maybe-show path as network failures.
                    if (result.InvalidKey)
                        throw new MessageException(result.ErrorMessage);
                    else
                        return;
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Failed to validate licence: {0}", ex.Message);
                // Every exception raised in the try ends here: it is logged, shown only when
                // showErrors is set, and never rethrown.
                if (showErrors)
                    MessageBox.Show(GL.ExcelWindow, string.Format("Failed to validate licence.\n\n{0}", ex.Message), "Lormevia Explorer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
        }

        public static async Task ValidateActivationKey(string key)
        {
            log.Info("Validating activation key");

            TokenResponse result;
            using (var client = new WebApiClient())
            {
                result = await client.GetValidLicenceResponse(TokenRequest(key));
            }

            // When the key matches the active one, the response is saved at once. A rejection of
            // the current key therefore updates the stored state before the exceptions below.
            var newActivation = Details == null || key != Details.LicenceKey;
            if (!newActivation)
                SaveActivation(result.Token);

            if (result.InvalidKey)
                throw new MessageException(result.ErrorMessage);

            var details = Crypto.TokenToObject<LicenceDetails>(result.Token);
            if (details == null)
                throw new MessageException("Activation key not valid");
            if (details.ProductName != "Lormevia Explorer 3+")
            {
                log.ErrorFormat("Received licence for a wrong product: {0}. This product is {1}.", details.ProductName, "Lormevia Explorer 3+");
                throw new MessageException("The activation key is not valid for this version of the program.");
            }
            // This check uses UtcNow with whole days, so a licence only hours past its expiry date
            // still passes.
            if ((details.LicenceExpiryDate - DateTime.UtcNow).Days < 0)
            {
                log.InfoFormat("Licence expired on {0:u}", details.LicenceExpiryDate);
                ExpiryMessage.Show(details);
                // After the expiry message the caller gets a UserCancelException rather than an
                // error text.
                throw new UserCancelException();
            }

            // A new key is saved only after it passes every check, so a failed new key leaves the
            // existing activation in place. Exceptions from the server call itself reach the
            // caller, unlike in CheckActivationOnServer.
            if (newActivation)
                SaveActivation(result.Token);
        }

        /// <summary>
        /// Searches the sources in a fixed order and stops at the first key found. The order is the
        /// current Details, then the key inside the stored activation data, then licence.txt and
        /// license.txt in the installation folder, then the registry values Licence and License.
        /// </summary>
        private static string GetLocallyStoredKey()
        {
            string foundKey = null;

            // First look in registry. Try to find a plain key ...
            if (Details != null) // The current or a cached value.
                foundKey = Details.LicenceKey.WhiteSpaceAsNull();

            if (foundKey == null)
            {
                // Then look if there's a registry value
                var existingActivationData = (GL.GetApplicationRegistryValueLMCU("Activation") as string).WhiteSpaceAsNull();
                if (existingActivationData != null)
                {
                    try // ... in existing activation data, even if signature does not verify
                    {
                        // The payload is decoded the way TokenToObject does but only to read the
                        // key. Bad Base64 or JSON is logged as a warning and the search continues.
                        var jsonData = System.Convert.FromBase64String(existingActivationData);
                        var cachedDetails = JsonConvert.DeserializeObject<LicenceDetails>(Encoding.UTF8.GetString(jsonData));
                        foundKey = cachedDetails.LicenceKey.WhiteSpaceAsNull();
                        if (foundKey != null)
                            log.Info("Read key from invalid activation data");
                    }
                    catch (Exception ex)
                    {
                        log.Warn("Could not get locally stored key from registry", ex);
                    }
                }
            }

            if (foundKey == null)
            {
                // Look for key in "licence.txt" or "license.txt" in the installation folder.
                string licenceFile = null;
                string valueName = null;

                // The first existing file ends the loop even if its text yields no key, so
                // license.txt is read only when licence.txt is absent.
                foreach (var filename in new string[] { "licence.txt", "license.txt" })
                {
                    licenceFile = Path.Combine(GL.InstallationPath, filename);
                    if (File.Exists(licenceFile))
                    {
                        foundKey = File.ReadAllText(licenceFile).WhiteSpaceAsNull();
                        // Clearing valueName makes the closing log report the file path.
                        valueName = null;
                        break;
                    }
                }

                // Check again in registry, with different names
                if (foundKey == null)
                    foundKey = (GL.GetApplicationRegistryValueLMCU("Licence", out valueName) as string).WhiteSpaceAsNull();
                if (foundKey == null)
                    foundKey = (GL.GetApplicationRegistryValueLMCU("License", out valueName) as string).WhiteSpaceAsNull();

                if (foundKey != null)
                    log.InfoFormat("Read key from {0}", valueName ?? licenceFile);
            }
            return foundKey;
        }
    }
}
