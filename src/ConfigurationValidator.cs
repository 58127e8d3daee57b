/*
 * Validates the stored VPN profile, meaning its tunnel configuration, traffic rules, the trusted
 * server certificate and the client certificate, and reports each outcome as a PROFILE_CONF_STATUS
 * value instead of throwing. Configuration is read from LiteDb when that is enabled and from the
 * user or device registry profile otherwise, then deserialized with XmlSerializer. Certificate
 * checks scan a Windows X509 store and keep the matching certificate with the latest expiry date.
 * They switch to the logged-in user's identity when they need that user's store.
 * ValidateDeviceConfigurationStatus and IsDeviceConfigurationPresent run the checks in order and
 * merge the results with bitwise OR.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using VPNCommon;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.AccessControl;
using System.Security.Principal;

namespace VPNUtils
{
    /// <summary>
    /// This class contains functions to validate tunnel service configurations
    /// </summary>
    public static class ConfigurationValidator
    {
        /// <summary>
        /// Shared logger used by every method here to trace matches and to record caught
        /// exceptions.
        /// </summary>
        static readonly Log4Net Log = Log4Net.GetLogger();

        /// <param name="userProfile">
        /// true - User Profile
        /// false - Device Profile
        /// </param>
        public static PROFILE_CONF_STATUS ValidateVPNCertificatesEx(string clientUDID, bool userProfile, bool impersonateUser)
        {
            // Starts as success and is only downgraded, so reaching the end without a failure
            // branch reports ConfigurationPresent.
            PROFILE_CONF_STATUS status = PROFILE_CONF_STATUS.ConfigurationPresent;
            // Stays null unless impersonation actually starts, which lets the finally block skip
            // reverting when nothing was impersonated.
            ImpersonationHelper impersonationHelper = null;
            try
            {  
                // A device profile reads the machine's personal store and a user profile reads the
                // CurrentUser personal store.
                StoreLocation storeLocation = StoreLocation.LocalMachine;
                if (userProfile)
                {
                    storeLocation = StoreLocation.CurrentUser;
                }
                // Impersonation applies only to user profiles. Under it, CurrentUser resolves to
                // the logged-in user's store rather than the service account's, and a device
                // profile never impersonates even when impersonateUser is true.
                if ((userProfile) && (impersonateUser))
                {
                    impersonationHelper = new ImpersonationHelper();
                    storeLocation = StoreLocation.CurrentUser;
                    impersonationHelper.ImpersonateLoggedInUser();
                }
                // A null, empty or whitespace UDID skips the store entirely and is reported as
                // ClientCertificateInvalid.
                if (!String.IsNullOrWhiteSpace(clientUDID))
                {
                    // Starting at DateTime.MinValue means the first matching certificate always
                    // wins the comparison.
                    DateTime maxExpiryDate = DateTime.MinValue;
                    X509Store store = new X509Store(StoreName.My, storeLocation);
                    store.Open(OpenFlags.ReadOnly);
                    X509Certificate2 clientCertificate = null;
                    foreach (var certificate in store.Certificates)
                    {
                        // The subject must contain both the UDID and the fixed gateway name,
                        // compared case-insensitively by upper-casing both sides. The strict
                        // less-than keeps the certificate with the latest NotAfter, and on equal
                        // dates the one found first. For example, matches expiring in March and
                        // then June end with the June one.
                        if ((certificate.SubjectName.Name.ToUpper().Contains(clientUDID.ToUpper()))
                            && (certificate.SubjectName.Name.ToUpper().Contains("vpn.gateway.example".ToUpper()))
                            && ((maxExpiryDate) < (certificate.NotAfter)))
                        {
                            maxExpiryDate = certificate.NotAfter;
                            clientCertificate = certificate;
                            Log.TraceLog("ValidateVPNCertificatesEx::Found Matching Client Certificate with thumbprint {0} Expiry date {1}", certificate.Thumbprint, certificate.NotAfter);
                        }
                    }
                    store.Close();

                    // No match at all and a best match that has already expired both produce
                    // ClientCertificateInvalid. Only NotAfter is compared against local time, and
                    // no chain is built here.
                    if (clientCertificate == null)
                    {
                        status = PROFILE_CONF_STATUS.ClientCertificateInvalid;
                        Log.DebugLog("Client Certificate is null");
                    }
                    else if (clientCertificate.NotAfter <= DateTime.Now)
                    {
                        status = PROFILE_CONF_STATUS.ClientCertificateInvalid;
                        Log.WarnLog("Client Certificate chain is Expired");
                    }
                }
                else
                {
                    status = PROFILE_CONF_STATUS.ClientCertificateInvalid;
                    Log.DebugLog("Deviceudid is null");
                }
            }
            catch (CryptographicException cryptoEx)
            {
                Log.LogException(cryptoEx, "ValidateVPNCertificatesEx");
                status = PROFILE_CONF_STATUS.NonTransientError;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "ValidateVPNCertificatesEx");
                status = PROFILE_CONF_STATUS.NonTransientError;
            }
            finally
            {
                // Runs on success and on failure, so the thread never stays impersonated after the
                // method returns.
                impersonationHelper?.RevertImpersonation();
            }
            return status;
        }

        /// <summary>
        /// We need impersonation here as the server certificate needs to be verified
        /// from User's certificate store as the trusted certificate will be installed in the 
        /// user's certificate store
        /// </summary>
        /// <param name="serverName">Name of the VPN server</param>
        public static PROFILE_CONF_STATUS ValidateServerCertificate(string serverName)
        {
            // Uses the same best-match-by-expiry scheme as the client check, but against the
            // trusted root store and matching only on the server name.
            PROFILE_CONF_STATUS status = PROFILE_CONF_STATUS.ConfigurationPresent;
            DateTime maxExpiryDate = DateTime.MinValue;
            ImpersonationHelper impersonationHelper = null;
            try
            {
                StoreLocation loc = StoreLocation.CurrentUser;

                // Impersonation happens only when user profiles are enabled and someone is logged
                // in interactively. Otherwise the CurrentUser store of the calling account is
                // read.
                if (Util.IsUserProfileEnable() && Util.IsInteractiveUserLoggedIn())
                {
                    impersonationHelper = new ImpersonationHelper();
                    loc = StoreLocation.CurrentUser;
                    impersonationHelper.ImpersonateLoggedInUser();
                }

                // A blank server name is reported as ServerCertificateNull, which is the same
                // status as finding no certificate.
                if (String.IsNullOrWhiteSpace(serverName))
                {
                    status = PROFILE_CONF_STATUS.ServerCertificateNull;
                }
                else
                {
                    X509Store store = new X509Store(StoreName.Root, loc);
                    store.Open(OpenFlags.ReadOnly);
                    X509Certificate2 serverCertificate = null;
                    foreach (var cert in store.Certificates)
                    {
                        // Matching is a case-insensitive substring test on the subject, so a
                        // subject that merely contains the server name also qualifies. The
                        // latest-expiring match is kept.
                        if ((cert.SubjectName.Name.ToUpper().Contains(serverName.ToUpper()))
                            && ((maxExpiryDate) < (cert.NotAfter)))
                        {
                            maxExpiryDate = cert.NotAfter;
                            serverCertificate = cert;
                        }
                    }
                    store.Close();
                    if (serverCertificate == null)
                    {
                        status = PROFILE_CONF_STATUS.ServerCertificateNull;
                    }
                    else if (!serverCertificate.Verify())
                    {
                        status = PROFILE_CONF_STATUS.ServerCertificateInvalid;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "ValidateServerCertificate");
                status = PROFILE_CONF_STATUS.NonTransientError;
            }
            finally
            {
                impersonationHelper?.RevertImpersonation();
            }
            return status;
        }

        /// <summary>
        /// Same lookup as ValidateServerCertificate, except the caller chooses the store location
        /// and no identity switch is made. It suits callers that already run under the right
        /// account or want the machine store.
        /// </summary>
        public static PROFILE_CONF_STATUS ValidateServerCertificateNoImpersonate(string serverName, StoreLocation storeLocation)
        {
            PROFILE_CONF_STATUS status = PROFILE_CONF_STATUS.ConfigurationPresent;
            DateTime maxExpiryDate = DateTime.MinValue;
            try
            {
                // A null name also lands here, which is how a tunnel configuration with no Server
                // value ends up as ServerCertificateNull.
                if (String.IsNullOrWhiteSpace(serverName))
                {
                    status = PROFILE_CONF_STATUS.ServerCertificateNull;
                    Log.TraceLog("Server certificate from User Store of Trusted root {0}", status);
                }
                else
                {
                    // Looks in the trusted root store of the caller-chosen location.
                    X509Store store = new X509Store(StoreName.Root, storeLocation);
                    store.Open(OpenFlags.ReadOnly);
                    X509Certificate2 serverCertificate = null;
                    foreach (var cert in store.Certificates)
                    {
                        if ((cert.SubjectName.Name.ToUpper().Contains(serverName.ToUpper()))
                            && ((maxExpiryDate) < (cert.NotAfter)))
                        {
                            maxExpiryDate = cert.NotAfter;
                            serverCertificate = cert;
                        }
                    }

                    store.Close();
                    // Each failure outcome is traced with the resulting status so the chosen
                    // store's result can be followed in logs.
                    if (serverCertificate == null)
                    {
                        status = PROFILE_CONF_STATUS.ServerCertificateNull;
                        Log.TraceLog("Server certificate from User Store of Trusted root {0}", status);
                    }
                    else if (!serverCertificate.Verify())
                    {
                        status = PROFILE_CONF_STATUS.ServerCertificateInvalid;
                        Log.TraceLog("Server certificate from User Store of Trusted root {0}", status);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "ValidateServerCertificate");
                status = PROFILE_CONF_STATUS.NonTransientError;
            }
            return status;
        }

        /// <summary>
        /// This function validates tunnel client's server configuration received from management
        /// server
        /// </summary>
        public static PROFILE_CONF_STATUS ValidateTunnelConfigurationEx(out TunnelConfiguration tc, bool bUserProfile)
        {
            // The out value is cleared first so that every early return and every exception path
            // leaves the caller with null or a fully loaded object.
            tc = null;
            XmlSerializer xm = new XmlSerializer(typeof(TunnelConfiguration));
            object tunCfgXml = null;
            try
            {
                // With LiteDb enabled, a stored configuration ends the search immediately. A null
                // result falls through to the registry as a second source.
                if (Configuration.GetInstance().UseLiteDb())
                {
                    tc = Utilities.LoadTunnelConfigurationFromLiteDb(bUserProfile);
                    if (tc != null)
                        return PROFILE_CONF_STATUS.ConfigurationPresent;
                }
                if (tc == null)
                {
                    // The user-profile flag picks the registry hive. The value may come back as
                    // one string or as an array of string fragments.
                    if (bUserProfile)
                    {
                        tunCfgXml = Util.FetchConfigurationFromUserProfileRegistry("TunnelConfiguration", string.Empty, typeof(string[]));
                    }
                    else
                    {
                        tunCfgXml = Util.FetchConfigurationFromDeviceProfileRegistry("TunnelConfiguration", string.Empty, typeof(string[]));
                    }
                    // Only a blank single string is reported as TunnelConfigurationEmpty. A null
                    // value falls into string.Concat with a null array, which throws, and the
                    // general catch reports that as NonTransientError.
                    if (((tunCfgXml is string) && (String.IsNullOrWhiteSpace(tunCfgXml as string))))
                    {
                        return PROFILE_CONF_STATUS.TunnelConfigurationEmpty;
                    }
                    // Array fragments are joined in order into one XML document before
                    // deserializing.
                    using (StringReader sr = new StringReader(tunCfgXml is string ? tunCfgXml as string : string.Concat(tunCfgXml as string[])))
                    {
                        tc = (TunnelConfiguration)xm.Deserialize(sr);
                    }
                }
                return PROFILE_CONF_STATUS.ConfigurationPresent;
            }
            catch (InvalidOperationException)
            {
                return PROFILE_CONF_STATUS.RegistryFailedToParse;
            }
            catch (Exception)
            {
                return PROFILE_CONF_STATUS.NonTransientError;
            }
        }

        /// <summary>
        /// Loads traffic rules by the same LiteDb-then-registry route as
        /// ValidateTunnelConfigurationEx. It also requires at least one rule: a loaded but empty
        /// list reports TrafficRulesNullInArrayOfString rather than success.
        /// </summary>
        public static PROFILE_CONF_STATUS ValidateDeviceTrafficRulesEx(out TrafficRules trs, bool userProfile)
        {
            trs = null;
            XmlSerializer xr = new XmlSerializer(typeof(TrafficRules));
            object trafficRulesXml = null;
            try
            {
                if (Configuration.GetInstance().UseLiteDb())
                {
                    trs = Utilities.LoadTrafficRulesFromLiteDb(userProfile);
                    if (trs != null)
                    {
                        // A null TrafficRuleList would throw here and be reported as
                        // NonTransientError by the general catch.
                        if (trs.TrafficRuleList.Count > 0)
                            return PROFILE_CONF_STATUS.ConfigurationPresent;
                        else
                            return PROFILE_CONF_STATUS.TrafficRulesNullInArrayOfString;
                    }
                }
                if (trs == null)
                {
                    if (userProfile)
                    {
                        trafficRulesXml = Util.FetchConfigurationFromUserProfileRegistry("DeviceTrafficRules", string.Empty, typeof(string[]));
                    }
                    else
                    {
                        trafficRulesXml = Util.FetchConfigurationFromDeviceProfileRegistry("DeviceTrafficRules", string.Empty, typeof(string[]));
                    }
                    // Blank registry text means no rules are stored at all, which is
                    // TrafficRulesNull, unlike a parsed document with zero rules.
                    if (((trafficRulesXml is string) && (String.IsNullOrWhiteSpace(trafficRulesXml as string))))
                    {
                        return PROFILE_CONF_STATUS.TrafficRulesNull;
                    }
                    // Fragments from an array value are concatenated before parsing. A null value
                    // throws inside string.Concat and ends as NonTransientError.
                    using (StringReader sr = new StringReader(trafficRulesXml is string ? trafficRulesXml as string : string.Concat(trafficRulesXml as string[])))
                    {
                        trs = (TrafficRules)xr.Deserialize(sr);
                    }
                    if (trs.TrafficRuleList.Count > 0)
                        return PROFILE_CONF_STATUS.ConfigurationPresent;
                    else
                        return PROFILE_CONF_STATUS.TrafficRulesNullInArrayOfString;
                }
                return PROFILE_CONF_STATUS.ConfigurationPresent;
            }
            catch (InvalidOperationException)
            {
                return PROFILE_CONF_STATUS.TrafficRulesRegistryFailedToParse;
            }
            catch (Exception)
            {
                return PROFILE_CONF_STATUS.NonTransientError;
            }
        }

        /// <summary>
        /// Reads the custom configuration to find an alternate server certificate subject name. The
        /// default ServerCertificateSN_NotPresent is returned unless a configuration with a
        /// non-null ServerCertSN is found, and every exception is logged and swallowed.
        /// </summary>
        public static PROFILE_CONF_STATUS GetCustomConfigServerCertSN(out CustomConfiguration custConfig, bool userProfile)
        {
            custConfig = null;
            object customConfigXml = null;
            PROFILE_CONF_STATUS status = PROFILE_CONF_STATUS.ServerCertificateSN_NotPresent;
            try
            {
                if (Configuration.GetInstance().UseLiteDb())
                {
                    custConfig = Utilities.LoadCustomConfigurationFromLiteDb(userProfile);
                    // A LiteDb hit returns at once, even when it has no ServerCertSN. In that case
                    // the registry is not consulted.
                    if (custConfig != null)
                    {
                        if (custConfig.ServerCertSN != null)
                        {
                            Log.TraceLog("ServerCerSN Name {0}", custConfig.ServerCertSN);
                            status = PROFILE_CONF_STATUS.ConfigurationPresent;
                        }

                        return status;
                    }
                }
                if (custConfig == null)
                {
                    XmlSerializer xm = new XmlSerializer(typeof(CustomConfiguration));
                    if (userProfile)
                    {
                        // Unlike the other loaders this passes null as the default value, so a
                        // missing value is skipped by the null check below instead of throwing.
                        customConfigXml = Util.FetchConfigurationFromUserProfileRegistry("CustomConfiguration", null, typeof(string[]));
                    }
                    else
                    {
                        customConfigXml = Util.FetchConfigurationFromDeviceProfileRegistry("CustomConfiguration", null, typeof(string[]));
                    }
                    if (customConfigXml != null)
                    {
                        using (StringReader sr = new StringReader(customConfigXml is string ? customConfigXml as string : string.Concat(customConfigXml as string[])))
                        {
                            // A parse failure here is only logged, and control falls through to
                            // return ServerCertificateSN_NotPresent.
                            try
                            {
                                custConfig = (CustomConfiguration)xm.Deserialize(sr);

                                if ((custConfig) != null)
                                {
                                    if (custConfig.ServerCertSN != null)
                                    {
                                        Log.TraceLog("ServerCerSN Name {0}", custConfig.ServerCertSN);
                                        status = PROFILE_CONF_STATUS.ConfigurationPresent;
                                    }

                                    return status;
                                }


                            }
                            catch (Exception ex)
                            {
                                Log.LogException(ex, "Deserialize ServerCerSN Name");
                            }

                        }
                    }

                }
                return status;
            }
            catch (Exception ex)
            {
                // Logs the exception at trace level and falls through to return the current
                // status.
                Log.TraceLog("GetCustomConfigServerCertSN {0}", ex);
            }

            return status;
        }

        /// <summary>
        /// Runs the full profile check. Both configuration loads run first, so the traffic-rule
        /// result is still part of an early return caused by a bad tunnel configuration.
        /// </summary>
        public static PROFILE_CONF_STATUS ValidateDeviceConfigurationStatus(bool bInteractiveUser)
        {
            TrafficRules trs = null;
            TunnelConfiguration tc = null;
            CustomConfiguration custConfig = null;

            // The user hive is used only when the caller reports an interactive user and user
            // profiles are enabled. Otherwise everything is read from the device profile and the
            // machine stores.
            bool useUserHive = bInteractiveUser && VPNCommon.Util.IsUserProfileEnable();
            PROFILE_CONF_STATUS trafficRulesStatus = ValidateDeviceTrafficRulesEx(out trs, useUserHive);
            PROFILE_CONF_STATUS tunnelConfigStatus = ValidateTunnelConfigurationEx(out tc, useUserHive);
            if (tunnelConfigStatus != VPNCommon.PROFILE_CONF_STATUS.ConfigurationPresent)
            {
                // The statuses are merged with bitwise OR into one returned value. The server and
                // client certificates are not checked without a usable tunnel configuration.
                return tunnelConfigStatus | trafficRulesStatus;
            }
            StoreLocation storeLocation = useUserHive ? StoreLocation.CurrentUser : StoreLocation.LocalMachine;
            // Takes the host part of the Server value, so "vpn.host:443" becomes "vpn.host". A
            // missing configuration or server yields null, which the callee reports as
            // ServerCertificateNull.
            var serverCertStatus = ValidateServerCertificateNoImpersonate(tc?.Server?.Split(':')[0], storeLocation);
            if (serverCertStatus != VPNCommon.PROFILE_CONF_STATUS.ConfigurationPresent)
            {
                // When no valid certificate matches the tunnel host, the ServerCertSN from the
                // custom configuration gets a second lookup in the same store. Its result replaces
                // the first status.
                if (GetCustomConfigServerCertSN(out custConfig, useUserHive) == VPNCommon.PROFILE_CONF_STATUS.ConfigurationPresent)
                {
                    serverCertStatus = ValidateServerCertificateNoImpersonate(custConfig.ServerCertSN, storeLocation);
                }
            }
            // The client certificate is checked only for device profiles: the device UDID against
            // the machine personal store, without impersonation. User-hive results omit the client
            // certificate entirely.
            if (!useUserHive)
            {
                PROFILE_CONF_STATUS clientCertStatus = ValidateTunnelClientCertificates(Util.GetDeviceUdid(), false, false, impersonateUser: false);
                return tunnelConfigStatus | trafficRulesStatus | serverCertStatus | clientCertStatus;
            }
            return tunnelConfigStatus | trafficRulesStatus | serverCertStatus;
        }

        /// <summary>
        /// Wraps the client certificate check with a skip switch. Skipping returns
        /// ClientCertificateInvalid rather than success, so a skipped check never counts as a valid
        /// certificate.
        /// </summary>
        public static PROFILE_CONF_STATUS ValidateTunnelClientCertificates(string deviceUdid, bool bSkipCert, bool bUserProfile, bool impersonateUser)
        {
            //Default to failure case 
            PROFILE_CONF_STATUS certStatus = VPNCommon.PROFILE_CONF_STATUS.ClientCertificateInvalid;
            if (!bSkipCert)
            {
                certStatus = ValidateVPNCertificatesEx(deviceUdid, bUserProfile, impersonateUser);
            }

            return certStatus;
        }

        /// <summary>
        /// A lighter presence check that loads and validates only the traffic rules and the tunnel
        /// configuration, with no certificate lookups, and merges the two statuses with bitwise OR.
        /// </summary>
        public static PROFILE_CONF_STATUS IsDeviceConfigurationPresent(bool bUserProfile)
        {
            TrafficRules trs = null;
            TunnelConfiguration tc = null;

            PROFILE_CONF_STATUS trsStatus = ValidateDeviceTrafficRulesEx(out trs, bUserProfile);
            PROFILE_CONF_STATUS tunStatus = ValidateTunnelConfigurationEx(out tc, bUserProfile);
            return tunStatus | trsStatus;
        }
    }
}
