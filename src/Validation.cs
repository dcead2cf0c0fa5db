/*
 * Builds form-encoded request bodies for each activation operation, posts them to the activation
 * server, and turns the XML reply into a Result. The nine-argument GetActivationServerParameters
 * records the activation code being sent in the static ActivationCode. Validate then posts the
 * body, deserializes the reply into a response type chosen by operation and hands it to one of the
 * Parse methods. Those methods call AuthenticateServer, which compares a signed valcode in the
 * reply with ActivationCode, so parameters for a request must be built before that request is
 * validated, and concurrent requests share that one field. Protocol, server URL and software
 * version are read lazily and cached in static fields. DecodeLicenseToken separately checks an
 * activation code's checksum and extracts a quantity from it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Serialization;
using WDException;
using WDIO;
using WDLocale;
using WDNet;
using WDUtilities;

namespace WDActivation
{
    /// <summary>
    /// Every member is static, so ActivationCode and the cached settings are shared by all callers
    /// in the process.
    /// </summary>
    public class Validation
    {
        // Public key for RSA encryption/decryption.
        // Crypto type: RSA  Key size: 2048
        // This is the hard-coded key for public key cryptosystem. This is of the formatted
        // XML representation of RSAKeyValue.
        // This way it can be embedded in the code as string for display or copyability.
        protected const string PublicKey = "<RSAKeyValue><Modulus>2LDoFgxM/OxfGyvgnAiFuu4xxYggYJ9I72NR8eUdcRDm4l/5BRfi5CRQVcXs7GLb0RU+b23Wxx+5sooU5QoutAy5NOWT7Lv4STo8Ky+sBnPqoA1aHyLyoqNevhqNBi+lJQcTtXzL+ouTVSF6Kbpju5tZGvNAN7Hud8IfMpZggxrStHtMkypq+k80QTrBsV7POGcSr0tCHfUK2APds2ZUHGx9XBLCx5593RahzQXb/FCrzN2jCldOMHi1YkhHFw9doi93us/kyHuII8vDeBSio++YZMj823lWN/rmTKf5tkND/ainwLO6L14X6YBljedRIv0cVILJyRMSCdOVXXAHQQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        // This hash of type XmlSerializer serves as a caching mechanism (caching the type info).
        private static readonly ConcurrentDictionary<Type, XmlSerializer> _xmlSerializerCache = new ConcurrentDictionary<Type, XmlSerializer>();

        /// <summary>
        /// Used by ServerURL only when the ActivationURL app setting is missing or empty.
        /// </summary>
        protected static readonly string ActivationServerURL = "https://activation.example/activation/index.aspx/";

       
        /// <summary>
        /// Composite-format templates keyed by operation, with one entry for each of the eleven
        /// ActivationOperation values; placeholders are filled positionally by the
        /// GetActivationServerParameters overloads, which then append operation, protocol and ver.
        /// </summary>
        protected static readonly Dictionary<ActivationOperation, string> ActivationParamInfo = new Dictionary<ActivationOperation, string>()
        {
            {
                ActivationOperation.ManualActivation, "actcode={0}&email={1}&installid={2}&computername={3}"
            },
            {
                ActivationOperation.PurchaseActivation, "actcode={0}&email={1}&installid={2}&computername={3}"
            },
            {
                ActivationOperation.PurchaseActivation2, "actcode={0}&email={1}&installid={2}&computername={3}"
            },
            {
                ActivationOperation.RevalidateActivation, "actcode={0}&email={1}&installid={2}&computername={3}"
            },
            {
                ActivationOperation.QueryByInstallID, "installid={0}&computername={1}"
            },
            {
                ActivationOperation.QueryBySerialNo, "pid={0}&modelno={1}&serialno={2}&installid={3}"
            },
            {
                ActivationOperation.ActCodeBySerial, "autoactivation={0}&pid={1}&modelno={2}&serialno={3}&firstname={4}&lastname={5}&email={6}&lang={7}&installid={8}&computername={9}"
            },
            {
                ActivationOperation.Deactivate, "actcode={0}&installid={1}"
            },
            {
                ActivationOperation.UpdateInstallID, "actcode={0}&oldinstallid={1}&installid={2}"
            },
            {
                ActivationOperation.PurchaseActivationRetry, "actcode={0}&email={1}&installid={2}&computername={3}"
            },
            {
                ActivationOperation.RevalidateActivationRetry, "actcode={0}&email={1}&installid={2}&computername={3}"
            },
        };

        /// <summary>
        /// Default for Protocol when the ActivationProtocol app setting is missing or empty.
        /// </summary>
        protected static readonly string ActivationServerProtocol = "1.0";

        /// <summary>
        /// An empty string means not yet loaded; Protocol and ServerURL replace empty config values
        /// with defaults, so they resolve once, while SWVersion is queried again on each access for
        /// as long as it stays empty.
        /// </summary>
        protected static string _protocol = string.Empty;
        /// <summary>
        /// Passed with the entry assembly to ComponentInfo.GetProductVersion by SWVersion.
        /// </summary>
        protected static string UpgradeCode = "{FA9A7E5F-22EE-4293-B0D9-3724E4439792}";
        protected static string _swVersion = string.Empty;
        protected static string _serverURL = string.Empty;

        /// <summary>
        /// The code AuthenticateServer expects to find inside the server's valcode; it is set by
        /// the nine-argument GetActivationServerParameters and overwritten with the reply's ActCode
        /// by ParseActivateBySerialResponse and ParseQueryByInstallIDResponse.
        /// </summary>
        protected static string ActivationCode = string.Empty;

        // XML responses from server
        [XmlRoot(ElementName = "ActivationResult")]
        public class Response
        {
            /// <summary>
            /// Kept as text; ActivationCodes.GetActivationResultCode turns it into an
            /// ActivationResultCode.
            /// </summary>
            [XmlElement(ElementName = "ResultCode")]
            public string ResultCode { get; set; }

            /// <summary>
            /// Only written to the log by Validate.
            /// </summary>
            [XmlElement(ElementName = "ResultMsg")]
            public string ResultMsg { get; set; }
        }

        /// <summary>
        /// Shares the ActivationResult root with Response, so the same XML document can be read as
        /// either type.
        /// </summary>
        [XmlRoot(ElementName = "ActivationResult")]
        public class ActivationResponse : Response
        {
            [XmlElement(ElementName = "RemainingLicense")]
            public string RemainingLicense { get; set; }
        }

        /// <summary>
        /// Root element DeactivateResult; it does not derive from ValCodeResponse, so
        /// AuthenticateServer accepts it without a valcode.
        /// </summary>
        [XmlRoot(ElementName = "DeactivateResult")]
        public class DeactivateResponse : ActivationResponse
        {}

        /// <summary>
        /// Any reply deserialized as this type or a subtype goes through the valcode check in
        /// AuthenticateServer.
        /// </summary>
        [XmlRoot(ElementName = "ActivationResult")]
        public class ValCodeResponse : Response
        {
            [XmlElement(ElementName = "ValCode")]
            public string ValCode { get; set; }
        }

        /// <summary>
        /// Derives from ValCodeResponse rather than ActivationResponse, so RemainingLicense is
        /// declared again here.
        /// </summary>
        [XmlRoot(ElementName = "ActivationResult")]
        public class ActivateBySerialResponse : ValCodeResponse
        {
            [XmlElement(ElementName = "ActCode")]            
            public string ActCode { get; set; }

            [XmlElement(ElementName = "RemainingLicense")]
            public string RemainingLicense { get; set; }
        }

        [XmlRoot(ElementName = "ActivationResult")]
        public class QueryByInstallIDResponse : ValCodeResponse
        {
            [XmlElement(ElementName = "ActCode")]
            public string ActCode { get; set; }

            [XmlElement(ElementName = "Email")]
            public string Email { get; set; }
        }

        /// <summary>
        /// Root QueryResult and no ValCode, so ParseQueryBySerialResponse never rejects it on
        /// authentication.
        /// </summary>
        [XmlRoot(ElementName = "QueryResult")]
        public class QueryBySerialResponse : Response
        {
            [XmlElement(ElementName = "SerialStatus")]
            public string SerialStatus { get; set; }
        }

        /// <summary>
        /// Root UpdateResult; it only adds the root name, so Response's members are all it reads.
        /// </summary>
        [XmlRoot(ElementName = "UpdateResult")]
        public class UpdateResponse : Response
        {}

        /// <summary>
        /// Framework-built serializers from an XmlTypeMapping are not reused automatically, so this
        /// cache avoids generating a new one per request; two threads racing on the same type may
        /// both build one, and the indexer keeps the last.
        /// </summary>
        public static XmlSerializer CreateXmlSerializer(Type type)
        {
            XmlSerializer serializer;
            if (_xmlSerializerCache.TryGetValue(type, out serializer))
            {
                return serializer;
            }

            XmlReflectionImporter importer = new XmlReflectionImporter();
            XmlTypeMapping mapping = importer.ImportTypeMapping(type);
            serializer = new XmlSerializer(mapping);
            return _xmlSerializerCache[type] = serializer;
        }

        /// <summary>
        /// Returns true for replies that are not ValCodeResponse and for result codes outside the
        /// three checked ones. For those three, the valcode must be present, decode with PublicKey,
        /// and yield exactly ActivationCode. Example: request code X, valcode decodes to X plus a
        /// timestamp within 12 hours, giving true.
        /// </summary>
        public static bool AuthenticateServer(ActivationResultCode resultCode, Response response)
        {
            ValCodeResponse valResponse = response as ValCodeResponse;
            if (valResponse == null)
            {
                return true;
            }

            bool authentic = true;

            try
            {
                string valCode = valResponse.ValCode;
                string decodedActivationCode;

                // Any result code not listed here leaves authentic true without looking at the
                // valcode.
                switch (resultCode)
                {
                    case ActivationResultCode.ActivateSuccess:
                    case ActivationResultCode.QueryByInstallIDVerfified:
                    case ActivationResultCode.ActivateValidNoRecord:

                        if (string.IsNullOrEmpty(valCode))
                        {
                            authentic = false;
                        }
                        else
                        {
                            // DecodeValcode returns 0 only when the delimiter is found and the
                            // embedded timestamp is within 43200 seconds of now; it returns -1 or
                            // -2 otherwise.
                            if (Utilities.DecodeValcode(valCode, PublicKey, out decodedActivationCode) == 0)
                            {
                                if (ActivationCode != decodedActivationCode)
                                {
                                    // We received an invalid response.
                                    authentic = false;
                                }
                            }
                            else
                            {
                                // The valcode could not be decoded or verified.
                                authentic = false;
                            }
                        }
                        break;
                }
            }
            catch (Exception err)
            {
                // Any exception counts as a failed check and is logged rather than rethrown.
                authentic = false;
                EventLogger.Singleton.LogError("Validation.AuthenticateServer", err.ToString());
            }

            return authentic;
        }

        /// <summary>
        /// Returns null when authentication fails or any step throws, and Validate passes that null
        /// back to its caller.
        /// </summary>
        public static Result ParseActivateBySerialResponse(ActivateBySerialResponse response)
        {
            ActivateResult activateResult = null;
            
            try
            {
                ActivationResultCode resultCode = ActivationCodes.GetActivationResultCode(response.ResultCode);
                // Replaces the empty code recorded when the ActCodeBySerial parameters were built,
                // so the valcode is compared with the code the server returned.
                ActivationCode = response.ActCode;

                if (AuthenticateServer(resultCode, response))
                {
                    // valcode is valid..
                    activateResult = new ActivateResult();

                    activateResult.Code = resultCode;
                    activateResult.ActCode = response.ActCode;
                    activateResult.RemainingLicense = response.RemainingLicense;

                    EventLogger.Singleton.LogInformation("Validation.ParseActivateBySerialResponse", string.Format("Activation successful.  Remaining licenses={0}", activateResult.RemainingLicense));
                }
            }
            catch (Exception err)
            {
                EventLogger.Singleton.LogError("Validation.ParseActivateBySerialResponse", err.ToString());
            }

            return activateResult;
        }

        /// <summary>
        /// Follows the same pattern as ParseActivateBySerialResponse, with ActivationCode taken
        /// from the reply before the valcode check.
        /// </summary>
        public static Result ParseQueryByInstallIDResponse(QueryByInstallIDResponse response)
        {
            QueryByInstallIDResult queryResult = null;

            try
            {
                ActivationResultCode resultCode = ActivationCodes.GetActivationResultCode(response.ResultCode);
                ActivationCode = response.ActCode;

                if (AuthenticateServer(resultCode, response))
                {
                    queryResult = new QueryByInstallIDResult();

                    queryResult.Code = resultCode;
                    queryResult.ActCode = response.ActCode;
                    queryResult.Email = response.Email;

                    // This is for previously Valcode encrypted Email.
                    string decryptedEmail;
                    // Decoding is tried only for a non-empty value that is not a valid address; if
                    // decoding fails, the encoded text is kept as the Email.
                    if ((!string.IsNullOrEmpty(queryResult.Email)) && (!StringUtils.IsValidEmailAddress(response.Email)))
                    {
                        if (Utilities.DecodeValcode(response.Email, PublicKey, out decryptedEmail) == 0)
                        {
                            queryResult.Email = decryptedEmail;
                        }
                    }
                }
            }
            catch (Exception err)
            {
                EventLogger.Singleton.LogError("Validation.ParseQueryByInstallIDResponse", err.ToString());
            }

            return queryResult;
        }

        /// <summary>
        /// QueryBySerialResponse carries no valcode, so the result is null only when an exception
        /// is caught.
        /// </summary>
        public static QueryBySerialResult ParseQueryBySerialResponse(QueryBySerialResponse response)
        {
            QueryBySerialResult queryResult = null;

            try
            {
                ActivationResultCode resultCode = ActivationCodes.GetActivationResultCode(response.ResultCode);

                if (AuthenticateServer(resultCode, response))
                {
                    queryResult = new QueryBySerialResult();

                    queryResult.Code = resultCode;
                    queryResult.SerialStatus = response.SerialStatus;

                    EventLogger.Singleton.LogInformation("Validation.ParseQueryBySerialResponse", string.Format("Remaining licenses={0}", queryResult.SerialStatus));
                }
            }
            catch (Exception err)
            {
                EventLogger.Singleton.LogError("Validation.ParseQueryBySerialResponse", err.ToString());
            }

            return queryResult;
        }

        /// <summary>
        /// Validate uses this for Response, DeactivateResponse and UpdateResponse, none of which is
        /// a ValCodeResponse, so the Result carries only the mapped code.
        /// </summary>
        public static Result ParseDefaultResponse(Response response)
        {
            Result result = null;

            try
            {
                ActivationResultCode resultCode = ActivationCodes.GetActivationResultCode(response.ResultCode);

                if (AuthenticateServer(resultCode, response))
                {
                    result = new Result();

                    result.Code = resultCode;
                }
            }
            catch (Exception err)
            {
                EventLogger.Singleton.LogError("Validation.ParseDefaultResponse", err.ToString());
            }

            return result;
        }

        /// <summary>
        /// Accepts the server certificate only when the framework reports no SSL policy errors.
        /// </summary>
        private static bool CertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chainSsl, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Returns a NoInternetAccess result without contacting the server when there is no
        /// connection. Otherwise it posts parameters to ServerURL and parses the reply by operation
        /// type. Network and deserialization exceptions are not caught here and reach the caller
        /// after the handler is detached. A null result means the reply failed authentication or
        /// parsing.
        /// </summary>
        public static Result Validate( ActivationOperation type, string parameters)
        {
            Result result = null;            

            if (!NetworkUtilities.IsInternetConnected())
            {
                // Notify user that there's no internet access.
                result = new Result();
                result.Code = ActivationResultCode.NoInternetAccess;

                EventLogger.Singleton.LogError("Validation.Validate", String.Format("Code={0}", result.Code.ToString()));
                return result;
            }

            try
            {
                // Attached for this call and detached in finally; ServicePointManager settings are
                // process-wide, so they also apply to other requests made meanwhile.
                ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(CertificateValidationCallback);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3;

                HttpWebRequest hwRequest = (HttpWebRequest)WebRequest.Create(ServerURL);

                // Encode the field values into a byte array.
                byte[] bodyBytes = UTF8Encoding.UTF8.GetBytes(parameters);

                // Send the request to the server
                hwRequest.Method = "POST";
                hwRequest.ContentType = "application/x-www-form-urlencoded;charset=utf-8";
                // This is the byte count rather than the character count; for example, a two-byte
                // UTF-8 letter in a name adds two to the length.
                hwRequest.ContentLength = bodyBytes.Length;

                // Write the request
                using (Stream requestStream = hwRequest.GetRequestStream())
                {
                    // Applies only to PurchaseActivation, not to PurchaseActivation2 or
                    // PurchaseActivationRetry, and happens after the request stream is opened but
                    // before the body is written.
                    if (ActivationOperation.PurchaseActivation == type)
                    {
                        // Add wait to give time for the closebyorder thread to complete.
                        System.Threading.Thread.Sleep(5000);
                    }

                    requestStream.Write(bodyBytes, 0, bodyBytes.Length);
                }

                // Read the response
                using (HttpWebResponse hwResponse = (HttpWebResponse)hwRequest.GetResponse())
                {
                    using (StreamReader sReader = new StreamReader(hwResponse.GetResponseStream()))
                    {
                        Response response = null;

                        // Manual, Purchase and Revalidate operations fall to the default case and
                        // are read as the base Response, which has no ValCode, so
                        // AuthenticateServer does no valcode check for them.
                        switch (type)
                        {
                            case ActivationOperation.ActCodeBySerial:
                                {
                                    // A reply whose root element does not match the chosen type
                                    // makes Deserialize throw, and that exception leaves Validate.
                                    XmlSerializer serializer = CreateXmlSerializer(typeof(ActivateBySerialResponse));
                                    response = (ActivateBySerialResponse)serializer.Deserialize(sReader);
                                    result = ParseActivateBySerialResponse((ActivateBySerialResponse)response);
                                }
                                break;

                            case ActivationOperation.QueryByInstallID:
                                {
                                    XmlSerializer serializer = CreateXmlSerializer(typeof(QueryByInstallIDResponse));
                                    response = (QueryByInstallIDResponse)serializer.Deserialize(sReader);
                                    result = ParseQueryByInstallIDResponse((QueryByInstallIDResponse)response);
                                }
                                break;

                            case ActivationOperation.QueryBySerialNo:
                                {
                                    XmlSerializer serializer = CreateXmlSerializer(typeof(QueryBySerialResponse));
                                    response = (QueryBySerialResponse)serializer.Deserialize(sReader);
                                    result = ParseQueryBySerialResponse((QueryBySerialResponse)response);
                                }
                                break;

                            case ActivationOperation.Deactivate:
                                {
                                    XmlSerializer serializer = CreateXmlSerializer(typeof(DeactivateResponse));
                                    response = (DeactivateResponse)serializer.Deserialize(sReader);
                                    result = ParseDefaultResponse(response);
                                }
                                break;

                            case ActivationOperation.UpdateInstallID:
                                {
                                    XmlSerializer serializer = CreateXmlSerializer(typeof(UpdateResponse));
                                    response = (UpdateResponse)serializer.Deserialize(sReader);
                                    result = ParseDefaultResponse(response);
                                }
                                break;

                            default:
                                {
                                    XmlSerializer serializer = CreateXmlSerializer(typeof(Response));
                                    response = (Response)serializer.Deserialize(sReader);
                                    result = ParseDefaultResponse(response);
                                }
                                break;
                        }

                        // Logs the raw server code and message even when the Parse method returned
                        // null.
                        EventLogger.Singleton.LogInformation("Validation.Validate", string.Format("Request = {0}, response code = {1}, message = {2}", type.ToString(), response.ResultCode, response.ResultMsg));
                    }
                }
            }
            finally
            {
                // Delegates built from the same static method compare equal, so this removes the
                // handler added above.
                ServicePointManager.ServerCertificateValidationCallback -= new RemoteCertificateValidationCallback(CertificateValidationCallback);
            }

            return result;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Existing API signature.")]
        public static int DecodeLicenseToken(string activationCode)
        {
            // Uppercases, trims and strips dashes first, so a dashed form such as
            // XXXXX-XXXXX-XXXXX is accepted; a null argument throws.
            activationCode = activationCode.ToUpper().Trim().Replace("-", string.Empty);

            // Fourteen letters plus one check letter.
            if (activationCode.Length != 15)
            {
                return -1;
            }

            int sum = 0;
            for (int i = 0; i < 15 - 1; i++)
            {
                int ch = activationCode[i];
                // Only the first fourteen characters are range-checked; a non-letter check
                // character yields a value outside 0-25 and fails the comparison below.
                if (ch < 'A' || ch > 'Z')
                {
                    return -1;
                }

                sum = sum + ch - 'A';
            }

            // check digit is valid
            int chk = activationCode[15 - 1] - 'A';
            // Example: AAAAAAABAAADAAE has letter values 1 and 3 among the first fourteen, sum 4,
            // and the check letter E is 4, so it passes.
            if (chk != sum % 26)
            {
                return -1;
            }

            // Extract the Qty value.  That is encoded in characters 8 and 12.
            int qty = (activationCode[7] - 'A') * 26 + activationCode[11] - 'A';

            // Range is 0 to 675; for the example above this gives 1*26 + 3 = 29.
            return qty;
        }

        /// <summary>
        /// Read once from the ActivationProtocol app setting, falling back to 1.0, then cached for
        /// the process.
        /// </summary>
        public static string Protocol
        {
            get
            {
                if (string.IsNullOrEmpty(_protocol))
                {
                    _protocol = ConfigurationManager.AppSettings["ActivationProtocol"];
                    if (string.IsNullOrEmpty(_protocol))
                    {
                        _protocol = ActivationServerProtocol;
                    }
                }
                return _protocol;
            }
        }

        /// <summary>
        /// Product version looked up with UpgradeCode and the entry assembly; sent as ver on every
        /// request.
        /// </summary>
        public static string SWVersion
        {
            get
            {
                if (string.IsNullOrEmpty(_swVersion))
                {
                    Assembly assembly = Assembly.GetEntryAssembly();
                    _swVersion = ComponentInfo.GetProductVersion(UpgradeCode, assembly);
                }
                return _swVersion;
            }
        }

        /// <summary>
        /// Read once from the ActivationURL app setting, falling back to ActivationServerURL, then
        /// cached.
        /// </summary>
        public static string ServerURL
        {
            get
            {
                if (string.IsNullOrEmpty(_serverURL))
                {
                    _serverURL = ConfigurationManager.AppSettings["ActivationURL"];
                    if (string.IsNullOrEmpty(_serverURL))
                    {
                        _serverURL = ActivationServerURL;
                    }
                }
                return _serverURL;
            }
        }

        public static string GetActivationServerParameters(ActivationOperation type, string activationCode, string emailAddress)
        {
            // Fills only the code and email, leaving names, product fields, serial and locale
            // empty.
            return GetActivationServerParameters(type, activationCode, emailAddress, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Existing API signature.")]
        public static string GetActivationServerParameters(ActivationOperation type, string activationCode, string oldInstallationID, string newInstallationID)
        {
            // Only for UpdateInstallID, whose template has three placeholders; a template that
            // uses {3} makes string.Format throw a FormatException. ActivationCode is left
            // unchanged.
            string paramString = string.Format(ActivationParamInfo[type], activationCode, oldInstallationID, newInstallationID);
            // Example suffix with no config setting: &operation=UpdateInstallID&protocol=1.0&ver=
            // followed by SWVersion.
            paramString += string.Format("&operation={0}&protocol={1}&ver={2}", type.ToString(), Protocol, SWVersion);
            return paramString;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Existing API signature.")]
        public static string GetActivationServerParameters(ActivationOperation type, string activationCode, string emailAddress, string firstName, string lastName, string pid, string modelNo, string serialNo, string locale)
        {
            // Stays empty for UpdateInstallID, which has no case here, so no suffix is added and
            // an empty string is returned.
            string paramString = string.Empty;
            string encryptedSerial;

            switch (type)
            {
                case ActivationOperation.ManualActivation:
                case ActivationOperation.PurchaseActivation:
                case ActivationOperation.PurchaseActivation2:
                case ActivationOperation.RevalidateActivation:
                case ActivationOperation.PurchaseActivationRetry:
                case ActivationOperation.RevalidateActivationRetry:

                    // This is the value AuthenticateServer later expects inside the valcode.
                    ActivationCode = activationCode;// Record request code

                    // Example for ManualActivation with code C and email E:
                    // actcode=C&email=E&installid=, then Activation.InstallationID,
                    // &computername=, Activation.ComputerID, then the suffix.
                    paramString = string.Format(ActivationParamInfo[type], ActivationCode, emailAddress, Activation.InstallationID, Activation.ComputerID);
                    break;

                case ActivationOperation.QueryByInstallID:

                    // Cleared here; ParseQueryByInstallIDResponse replaces it with the reply's
                    // ActCode before checking.
                    ActivationCode = string.Empty;// Record request code

                    paramString = string.Format(ActivationParamInfo[type], Activation.InstallationID, Activation.ComputerID);
                    break;

                case ActivationOperation.QueryBySerialNo:

                    ActivationCode = string.Empty;// Record request code

                    // serialNo may hold several comma-separated serials, each encrypted
                    // separately.
                    encryptedSerial = GetEncryptedSerialNo(serialNo);

                    paramString = string.Format(ActivationParamInfo[type], pid, modelNo, encryptedSerial, Activation.InstallationID);
                    break;

                case ActivationOperation.ActCodeBySerial:

                    ActivationCode = string.Empty;// Record request code

                    encryptedSerial = GetEncryptedSerialNo(serialNo);

                    // The literal 1 fills the autoactivation placeholder.
                    paramString = string.Format(ActivationParamInfo[type], 1, pid, modelNo, encryptedSerial, firstName, lastName, emailAddress, locale, Activation.InstallationID, Activation.ComputerID);
                    break;

                case ActivationOperation.Deactivate:

                    ActivationCode = string.Empty;// Record request code

                    paramString = string.Format(ActivationParamInfo[type], activationCode, Activation.InstallationID);
                    break;
            }

            if (!string.IsNullOrEmpty(paramString))
            {
                paramString += string.Format("&operation={0}&protocol={1}&ver={2}", type.ToString(), Protocol, SWVersion);
            }

            return paramString;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Existing API signature.")]
        private static string GetEncryptedSerialNo(string serialNo)
        {
            string encryptedSerials = string.Empty;

            string[] serials = StringUtils.Tokenize(serialNo, new char[] { ',' });
            if (serials != null)
            {
                string encryptedSerial;
                foreach (string serial in serials)
                {
                    encryptedSerial = Utilities.GenerateEncryptedSerial(serial, PublicKey);

                    if (string.IsNullOrEmpty(encryptedSerials))
                    {
                        encryptedSerials = encryptedSerial;
                    }
                    else
                    {
                        encryptedSerials += ',' + encryptedSerial;
                    }
                }
            }
            return encryptedSerials;
        }
    }
}
