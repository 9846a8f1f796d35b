/*
 * Checks a signed licence token against an embedded RSA key and turns its Base64 JSON payload into
 * an object only when the signature verifies; otherwise it returns null. SignedToken pairs the
 * payload text with its Base64 signature. The signature covers the payload's Base64 text as
 * stored, not the decoded JSON.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace MiteFen.Licensing
{
    public class SignedToken
    {
        public string Data { get; set; }
        public string Signature { get; set; }
    }

    internal class Crypto
    {
        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// If Data or Signature is empty, or the signature is not valid Base64, both byte arrays
        /// stay null and the method returns null without calling VerifyData.
        /// </summary>
        public static T TokenToObject<T>(SignedToken token) where T : class
        {
            if (token == null)
                throw new ArgumentNullException(nameof(token));
            var rsaProvider = new RSACryptoServiceProvider();
            rsaProvider.FromXmlString(Utils.UnescapeXmlString("&lt;RSAKeyValue&gt;&lt;Modulus&gt;vcEplXAiYEaOczWpyqq7ZQl8T2KLeYx4RUvl3piLXAM5otD1MOh/cuwBU5UfO7J4TOV9eYHqe21N6rn4O4k//BLXU/GSb86wEHZiiRuujW4I98ggLyrGIHw8G2OSRMU/jTOZcqj5U4zDrbFcihQZDnMFAOi2B6xUevsOXYSU/vqwbzTVTDZBHzRSbznlk7+y+692p/ZnZYwI3C40XPznwFqV9JIsAG7M3KIdxi6+MOURf8h7NenJ42/7pbnhABLfyKrLLNWGVSDAnob4RQCAOaMCf4y8vR1QJmzO/yn9+iK8X8Z9gc8/FeFrg2aiaHSKrwigJwdRrO/xxZoh7agNXw==&lt;/Modulus&gt;&lt;Exponent&gt;AQAB&lt;/Exponent&gt;&lt;/RSAKeyValue&gt;"));
            byte[] signature = null;
            byte[] data = null;
            try
            {
                if (!string.IsNullOrEmpty(token.Signature) && !string.IsNullOrEmpty(token.Data))
                {
                    signature = System.Convert.FromBase64String(token.Signature);
                    // The signed bytes are the UTF-8 of the Base64 string itself, which is why the
                    // payload is decoded only after verification passes.
                    data = Encoding.UTF8.GetBytes(token.Data);
                }
            }
            catch (Exception ex)
            {
                log.Error("Invalid token data", ex);
            }
            // Verification hashes with SHA-256. The JSON parse sits outside the try, so a payload
            // that verifies but does not parse throws to the caller.
            if (signature != null && data != null && rsaProvider.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature))
                return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(System.Convert.FromBase64String(token.Data)));
            else
                return null;
        }


        public static JsonSerializerSettings GetJsonSerializerSettings()
        {
            // Property names are camel-cased, dates use a date-only format, and null values are
            // written out.
            return new JsonSerializerSettings() { ContractResolver = new CamelCasePropertyNamesContractResolver(), DateFormatString = "yyyy-MM-dd", NullValueHandling = NullValueHandling.Include };
        }
    }
}
