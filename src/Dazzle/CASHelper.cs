/*
 * Keeps a per-store service token cache current and reports session cancellations to analytics.
 * RefreshTokens reads each provider's stored JSON through ITokenProtector. It asks the provider
 * for a fresh XML ticket response only when that JSON is empty, unreadable, or within a day of
 * expiry. GetUpdatedJsonData converts the XML to JSON, files it under the user name and extracts
 * the endpoint, token and expiry; a successful result is saved back through the protector and
 * passed to the analytics service. DeleteToken removes the stored file, and the static logging
 * pair builds a filtered property array for a termination event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Dazzle.Logger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Analytics;
using static Analytics.GalretiaAnalyticsConst;
using static Analytics.GalretiaAnalytics;
using System.Runtime.Versioning;
using Dazzle.BaseClassLibrary.Interop;

namespace Dazzle
{
    /// <summary>
    /// Shape of the ticket response that GetUpdatedJsonData deserializes from the converted XML;
    /// property names must match the child element names for the mapping to fill them.
    /// </summary>
    public class TokenInfo
    {
        public string eventHubToken { get; set; }
        public string eventHubEndpoint { get; set; }
        /// <summary>
        /// Kept as text here; IsTokenAbsentOrGoingToExpireInADay reads expiry from the stored JSON
        /// instead and parses it as Unix seconds.
        /// </summary>
        public string expiry { get; set; }
    }

    [SupportedOSPlatform("windows")]
    public class CASHelper : ICASHelper
    {
        /// <summary>
        /// Refresh window: a token with less than this many seconds left counts as due for renewal.
        /// </summary>
        private const int NUMBER_OF_SECONDS_IN_A_DAY = 86400;
        private readonly ITokenProtector tokenProtector;
        private readonly IAnalyticsSrv analyticsSrv_;
        /// <summary>
        /// Root element name of the ticket XML, which becomes the top-level JSON key after
        /// conversion.
        /// </summary>
        public const string TicketResponse = "ticketresponse";

        public CASHelper(
            ITokenProtector tokenProtector,
            IAnalyticsSrv analyticsSrv)
        {
            this.tokenProtector = tokenProtector;
            this.analyticsSrv_ = analyticsSrv;
        }

        /// <summary>
        /// Merges a new ticket response into the stored per-user JSON. On success it returns the
        /// merged JSON with tokenInfo set. When the status attribute is not success it returns the
        /// stored data unchanged with tokenInfo null. On a parse failure or a missing key it
        /// returns an empty string with tokenInfo null.
        /// </summary>
        private string GetUpdatedJsonData(string storedJsonData, string xmlString, string username, out TokenInfo tokenInfo)
        {
            try
            {
                var xmldoc = new XmlDocument();
                xmldoc.LoadXml(xmlString);

                // An empty store starts a fresh object so the first token for any user can be
                // added.
                var storedJson = (storedJsonData == string.Empty) ? new JObject() : JObject.Parse(storedJsonData);
                // SerializeXmlNode keeps the root element as a key and writes attributes with an @
                // prefix, hence the @status lookup below.
                var incomingJson = JObject.Parse(JsonConvert.SerializeXmlNode(xmldoc));
                
                tokenInfo = null;
                if (incomingJson[TicketResponse]["@status"].ToString() != "success")
                {
                    return storedJsonData;
                }
                               
                tokenInfo = JsonConvert.DeserializeObject<TokenInfo>(incomingJson[TicketResponse].ToString());
                // The whole converted document, root key included, is stored per user, giving the
                // user, ticketresponse, expiry nesting that the expiry check reads; entries for
                // other users stay as they were.
                storedJson[username] = incomingJson;
                return storedJson.ToString();
            }
            catch (Exception e)
            {
                tokenInfo = null;
                Tracer.DServices.Trace("CAS - GetUpdatedJsonData : Exception with message {0}", e.Message);
                return string.Empty;
            }
        }

        public void RefreshTokens(IList<Model.IProvider> providersToRefresh)
        {
            foreach (var provider in providersToRefresh)
            {
                var storedJsonData = tokenProtector.Retrieve(provider.ConfigURL, provider.ServiceRecordId);
                // A stored token that is still valid for over a day causes no provider call.
                if (storedJsonData == string.Empty || IsTokenAbsentOrGoingToExpireInADay(storedJsonData, provider.UserName))
                {
                    var xmlString = provider.GetAnalyticsServiceTokenInfo(false);
                    if (xmlString != string.Empty)
                    {
                        TokenInfo tokenInfo;
                        string updatedJson = GetUpdatedJsonData(storedJsonData, xmlString, provider.UserName, out tokenInfo);
                        // Both checks matter: a failed status returns the old data but leaves
                        // tokenInfo null, and a parse failure returns empty; neither case saves or
                        // updates analytics.
                        if (updatedJson != string.Empty && tokenInfo != null)
                        {
                            tokenProtector.Save(provider.ConfigURL, provider.ServiceRecordId, updatedJson);
                            analyticsSrv_.UpdateToken(provider.ServiceRecordId, tokenInfo.eventHubEndpoint, tokenInfo.eventHubToken);
                        }                        
                    }
                }
            }
        }

        public void DeleteToken(IList<Model.IProvider> providers)
        {
            foreach (var provider in providers)
            {
                DeleteToken(provider);
            }
        }

        public void DeleteToken(Model.IProvider provider)
        {
            try
            {
                // Only the record id locates the file; the config URL is needed solely for
                // decryption. File.Delete does not throw when the file is already absent.
                File.Delete(tokenProtector.GetFilePath(provider.ServiceRecordId));
            }
            catch (Exception e)
            {                
                Tracer.DServices.Trace("CASHelper Delete Exception : {0}", e.Message);
            }
        }

        /// <summary>
        /// True means the token should be replaced. Example: an expiry of now plus 3600 gives a gap
        /// of 3600, under 86400, so true; now plus 172800 gives false. An unparsable expiry leaves
        /// 0, so the gap is negative and the result true. A missing user or key throws, which also
        /// yields true.
        /// </summary>
        private bool IsTokenAbsentOrGoingToExpireInADay(string jsonDataString, string username)
        {
            try
            {
                long currentTime = DateTimeOffset.Now.ToUnixTimeSeconds();
                long tokenExpiryTime = 0;
                long.TryParse(JObject.Parse(jsonDataString)[username][TicketResponse]["expiry"].ToString(), out tokenExpiryTime);
                 
                long timeGap = tokenExpiryTime - currentTime;

                return timeGap < NUMBER_OF_SECONDS_IN_A_DAY;
            }
            catch (Exception)
            {
                //Any exception while parsing JSON data or converting to long, we need to send new token.
                return true;
            }
        }

        /// <summary>
        /// Sends a termination event carrying only the store id, URL and user name, because the
        /// correlation id and failure code are passed empty.
        /// </summary>
        public static void LogSessionCancellation(String serviceRecordId, String configURL, String userName)
        {
            GalretiaAnalytics analytics = GetAnalytics();
            AnalyticsProperty[] properties = GetAnalyticsProperties(serviceRecordId, configURL, userName, string.Empty, string.Empty);
            analytics.LogEventWithProperties(CATEGORY_SESSION, ACTION_TERMINATION, null, 0, properties, properties.Length, true);
        }
        /// <summary>
        /// Properties with empty or whitespace values are left out, so a cancellation sends no
        /// correlation or failure field.
        /// </summary>
        private static AnalyticsProperty[] GetAnalyticsProperties(String serviceRecordId, String configURL, String userName, String correlationId, String errorCode)
        {
            var properties = new Dictionary<string, string>();
            properties.Add("store_id", serviceRecordId);
            properties.Add("store_url", configURL);
            properties.Add("store_username", userName);
            properties.Add("correlationId", correlationId);
            properties.Add("failureCode", errorCode);
            // i counts kept properties and is the next free slot, so kept entries pack at the
            // front before the array is cut to i; with two empty values, five slots shrink to
            // three.
            int i = 0;
            AnalyticsProperty[] array = new AnalyticsProperty[properties.Count];
            foreach (var p in properties)
            {
                if (!(string.IsNullOrWhiteSpace(p.Value)))
                {
                    array[i].propertyName = p.Key;
                    array[i].propertyValue = p.Value;
                    i++;
                }
            }
            Array.Resize(ref array, i);
            return array;
        }
    }
}
