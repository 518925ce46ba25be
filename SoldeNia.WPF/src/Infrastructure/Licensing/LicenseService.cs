/*
 * Collects CodeMeter licences for the given product codes and keeps the ones valid for this build.
 * A licence must match a product code and must not be an expired trial. Its maintenance end must
 * also be no earlier than the time SystemCommandHelper.GetLinkerTime returns for the entry
 * assembly. HasValidEdgeLicense and SelectLicense apply these rules again later, to the raw
 * licences and to the kept values. Status tells the outcome of the check, and StatusChanged
 * publishes it to whoever waits for it.
 */
using CodeMeter;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.Extensions;
using SoldeNia.WPF.Shared.Helpers;
using SoldeNia.WPF.Shared.Notifications;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;

namespace SoldeNia.WPF.Infrastructure.Licensing
{
    public class LicenseService
    {
        public LicenseService(bool useCodeMeter, IEnumerable<uint> productCodes)
        {
            this.productCodes = productCodes;

            // With useCodeMeter false nothing is read and ValidLicenses stays empty.
            if (useCodeMeter)
            {
                try
                {
                    Codemeter codemeter = new Codemeter();
                    runtimeReachable = codemeter.IsRuntimeReachable;
                    foreach (uint productCode in productCodes)
                        licenses.AddRange(codemeter.GetLicenses(VendorFirmCode, productCode));

                    StringBuilder result = new StringBuilder();
                    foreach (var license in licenses)
                        result.Append(license);

                    EventLogService.WriteEntry("Codemeter", $"Found licenses:\n{result}");
                }
                catch (Exception ex)
                {
                    // A failure is only logged; licences added before it are still filtered below.
                    EventLogService.WriteEntry("Codemeter", $"{ex}\n\n{ex.InnerException?.Message}", EventLogEntryType.Error);
                }

                foreach (License license in licenses)
                {
                    if (IsLicenseValidForThisApplication(license))
                    {
                        bool edge = license.IsFeatureEnabled(4);
                        int channels = 0;
                        try
                        {
                            // Channels are bits 0 to 3 of the map, so 0 to 15; on failure the
                            // count stays 0 and the licence is still kept.
                            channels = (int)license.GetMultiBitFeature(0, 3);
                        }
                        catch
                        {
                            EventLogService.WriteEntry("Codemeter", "Error getting number of channels from license", EventLogEntryType.Error);
                        }

                        // No expiration is passed, so the kept value's Expiration is default and
                        // counts as no expiry in SelectLicense.
                        ValidLicenses.Add(new LicenseInfo(license.ProductCode, license.GetMaintenancePeriodEnd(), channels, edge));
                    }
                }
            }

            Status = !runtimeReachable ? LicenseServiceStatus.NoCodemeter
                : ValidLicenses.Count > 0 ? LicenseServiceStatus.IsActive
                : licenses.Any(l => productCodes.Contains(l.ProductCode) && !IsExpiredTrial(l) && IsPastMaintenancePeriod(l))
                    ? LicenseServiceStatus.LicenseOutdated
                    : LicenseServiceStatus.NoLicense;
            statusChanged.Publish(Status);
        }

        public enum LicenseServiceStatus
        {
            NotChecked,
            IsActive,
            LicenseOutdated,
            NoLicense,
            NoCodemeter
        }

        public LicenseServiceStatus Status { get; }

        public IObservable<LicenseServiceStatus> StatusChanged => statusChanged;
        public List<LicenseInfo> ValidLicenses { get; } = new();
        public LicenseInfo SelectedLicense { get; private set; }
        /// <summary>
        /// Scans every licence read, not ValidLicenses, so product codes are not checked here. Bit
        /// 4 must be set, and the licence must be neither an expired trial nor past maintenance.
        /// </summary>
        public bool HasValidEdgeLicense()
        {
            foreach (License license in licenses)
                if (license.IsFeatureEnabled(4))
                    if (IsExpiredTrial(license) == false && IsPastMaintenancePeriod(license) == false)
                        return true;

            return false;
        }
        public void SelectLicense(LicenseInfo license)
        {
            if (IsLicenseValidForThisApplication(license) == false)
            {
                EventLogService.WriteEntry("Codemeter", $"This license is not valid for this application:\n{license}", EventLogEntryType.Warning);
                return;
            }

            // Contains uses reference equality because LicenseInfo does not override Equals, so
            // only an instance taken from ValidLicenses is selected; anything else is ignored
            // without a log.
            if (ValidLicenses.Contains(license))
            {
                EventLogService.WriteEntry("Codemeter", $"Selected license:\n{license}");
                SelectedLicense = license;
            }
        }

        private bool IsExpiredTrial(License license)
        {
            DateTime activation = license.GetActivation();
            DateTime expiration = license.GetExpiration();

            // A licence counts as a trial when activation and expiration differ; equal dates,
            // including both default, never expire.
            bool isTrial = activation != expiration;
            bool isExpired = expiration <= DateTime.Now;
            return isTrial && isExpired;
        }

        private bool IsLicenseValidForThisApplication(License license)
        {
            return productCodes.Contains(license.ProductCode) && IsExpiredTrial(license) == false && IsPastMaintenancePeriod(license) == false;
        }

        private bool IsLicenseValidForThisApplication(LicenseInfo license)
        {
            if (productCodes.Contains(license.ProductCode) == false)
                return false;

            var expiration = license.Expiration;
            if (expiration != default && expiration <= DateTime.Now)
                return false;

            var entryAssembly = Assembly.GetEntryAssembly();
            var linkerTime = SystemCommandHelper.GetLinkerTime(entryAssembly);
            // A maintenance end equal to the link time passes, matching the strict less-than in
            // IsPastMaintenancePeriod.
            return license.MaintenancePeriod >= linkerTime;
        }

        private bool IsPastMaintenancePeriod(License license)
        {
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            DateTime linkerTime = SystemCommandHelper.GetLinkerTime(entryAssembly);
            return license.GetMaintenancePeriodEnd() < linkerTime;
        }

        private const uint VendorFirmCode = 0u;

        private readonly LatestValueObservable<LicenseServiceStatus> statusChanged = new();
        private readonly bool runtimeReachable;

        private readonly IEnumerable<uint> productCodes;
        /// <summary>
        /// Holds every licence read, valid or not; HasValidEdgeLicense relies on this full set.
        /// </summary>
        private Collection<License> licenses = new Collection<License>();
    }
}
