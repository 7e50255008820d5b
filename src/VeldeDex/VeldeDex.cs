/*
 * Parses ticket-response XML into a TokenInfo, renews analytics tokens for stores whose stored
 * expiry is missing or less than a day away, and sends session telemetry events.
 * RefreshCASTokensForAllProviders fetches each qualifying provider's ticket XML and runs it
 * through parseXMLDataAndRturnToken. Only when that parse succeeds does it write back the new
 * expiry and store the raw XML encrypted. The two logging methods share GetAnalyticsProperties,
 * which turns store and user details into the property array sent with each event.
 */
using Dazzle.Model;
using System;
using System.Collections.Generic;
using Analytics;
using Dazzle.Logger;
using Dazzle.Logger.Tracer;
using System.Net.NetworkInformation;
using System.IO;
using System.Xml;
using System.Security.Cryptography.X509Certificates;

namespace VeldeDex
{
    public class VeldeDex
    {
        /// <summary>
        /// This is compared against differences of Unix seconds, so 86400 spans one day.
        /// </summary>
        const int NUMBER_OF_MILLISECONDS_IN_A_DAY = 86400;

        /// <summary>
        /// Walks the XML forward-only. For each known element it steps one node further and takes
        /// that node's value, so it expects the text to sit directly inside the start tag. Unknown
        /// elements are ignored, and a later duplicate element overwrites an earlier one.
        /// </summary>
        public TokenInfo parseXMLDataAndRturnToken(string xmlString)
        {
            TokenInfo token = new TokenInfo();
            try
            {
                using (XmlReader reader = XmlReader.Create(new StringReader(xmlString)))
                {
                    while (reader.Read())
                    {
                        XmlNodeType nType = reader.NodeType;

                        if (nType == XmlNodeType.Element)
                        {
                            if (reader.Name == "ticketresponse")
                            {
                                // A missing or non-success status throws here and is caught below,
                                // so the caller gets null instead of a partly filled token.
                                // Malformed XML ends the same way.
                                if (reader.GetAttribute("status") != "success")
                                {
                                    throw new Exception("Invalid CAS token XML data");
                                }
                            }
                            else if (reader.Name == "customerId")
                            {
                                reader.Read();
                                token.strCustomerId = reader.Value;
                            }
                            else if (reader.Name == "eventHubToken")
                            {
                                reader.Read();
                                token.strEventHubToken = reader.Value;
                            }
                            else if (reader.Name == "eventHubEndpoint")
                            {
                                reader.Read();
                                token.strEventHubEndpoint = reader.Value;
                            }
                            else if (reader.Name == "expiry")
                            {
                                reader.Read();
                                token.strTokenExpiry = reader.Value;
                            }
                            else if (reader.Name == "dsAuth")
                            {
                                reader.Read();
                                token.strDsAuth = reader.Value;
                            }
                        }
                    }

                    return token;
                }
            }
            catch (Exception e)
            {
                DServices.Trace("CAS - parseXMLDataAndRturnToken : Exception with message {0}", e.Message);
                return null;
            }
        }

        public void RefreshCASTokensForAllProviders(IList<IProvider> providersToRefresh)
        {
            // Read once before the loop so every provider is judged against the same instant.
            long currentEpochtimeNow = DateTimeOffset.Now.ToUnixTimeSeconds();
            foreach (IProvider provider in providersToRefresh)
            {
                string CASTokenExpiryValue = provider.GetTokenExpiryValue();
                long CASTokenExpiryEpochValue = 0;
                // A value that isn't a number leaves the expiry at 0. That makes the difference
                // hugely negative and forces a renewal.
                Int64.TryParse(CASTokenExpiryValue, out CASTokenExpiryEpochValue);

                // Providers without an analytics store URL are skipped entirely, whatever their
                // expiry.
                if (provider.GetAnalyticsStoreURL() != null)
                {
                    // Example: an expiry at now plus 3600 gives 3600, which is below 86400, so the
                    // token is renewed. An expiry at now plus 90000 is kept.
                    if (CASTokenExpiryValue.Length == 0 || (CASTokenExpiryEpochValue - currentEpochtimeNow) < NUMBER_OF_MILLISECONDS_IN_A_DAY)
                    {
                        string casTokenInfo = provider.GetCASTokenInfo(false).ToString();
                        if (!string.IsNullOrWhiteSpace(casTokenInfo))
                        {
                            TokenInfo casTokenData = parseXMLDataAndRturnToken(casTokenInfo);
                            // If parsing fails nothing is written, so the stored expiry stays as
                            // it was and the check fires again on the next call.
                            if (casTokenData != null)
                            {
                                provider.SetTokenExpiryValue(casTokenData.strTokenExpiry);
                                // The whole ticket XML, not just the token, is stored, keyed by
                                // the provider's config URL and service record id.
                                ObrotroAnalyticsTokenProtector.CtxEncryptData(provider.ConfigURL, provider.ServiceRecordId, casTokenInfo);
                            }
                        }
                    }
                }
            }
        }
        public void LogSessionCancellationtoCAS(string serviceRecordId, string configURL, string userName)
        {
            CtxAnalytics analytics = CtxAnalytics.GetAnalytics();
            // The correlation id is passed empty, so the helper leaves it out of the properties.
            AnalyticsProperty[] analyticsProperties = GetAnalyticsProperties(serviceRecordId, configURL, userName, string.Empty);

            analytics.LogEventWithProperties(CtxAnalyticsConst.CATEGORY_SESSION, CtxAnalyticsConst.ACTION_TERMINATION, null, 0, analyticsProperties, analyticsProperties.Length, true);
        }

        public void LogTelemetryLaunchStatustoCAS(string status, string serviceRecordId, string configURL, string userName, string correlationId)
        {
            CtxAnalytics analytics = CtxAnalytics.GetAnalytics();
            AnalyticsProperty[] analyticsProperties = GetAnalyticsProperties(serviceRecordId, configURL, userName, correlationId);
            // The launch status goes in the argument slot where the cancellation event passes
            // null.
            analytics.LogEventWithProperties(CtxAnalyticsConst.CATEGORY_SESSION, CtxAnalyticsConst.ACTION_TELEMETRYLAUNCH, status, 0, analyticsProperties, analyticsProperties.Length, true);
        }

        private AnalyticsProperty[] GetAnalyticsProperties(string serviceRecordId, string configURL, string userName, string correlationId)
        {
            Dictionary<string, string> analyticsPropertiesKeyValue = new Dictionary<string, string>()
            {
                ["store_id"] = serviceRecordId,
                ["store_url"] = configURL,
                ["store_username"] = userName,
                ["correlationId"] = correlationId
            };

            int index = 0;
            // The array is sized for all four keys. Blank values are skipped, kept entries are
            // packed from the start, and the array is then cut to the kept entries.
            AnalyticsProperty[] analyticsProperties = new AnalyticsProperty[analyticsPropertiesKeyValue.Count];
            foreach (KeyValuePair<string, string> property in analyticsPropertiesKeyValue)
            {
                if (!string.IsNullOrWhiteSpace(property.Value))
                {
                    analyticsProperties[index].propertyName = property.Key;
                    analyticsProperties[index].propertyValue = property.Value;
                    index++;
                }
            }
            Array.Resize(ref analyticsProperties, index);

            return analyticsProperties;
        }
    }
}
