/*
 * The licence rules of LicenseService on licence values built here: product code, trial expiry and
 * maintenance end against the build time decide between a valid licence (IsActive), one past
 * maintenance (LicenseOutdated) and none (NoLicense). The CodeMeter stand-in gives no licences, so
 * the service is made without it and the rules are reached through its public paths and its
 * private rule methods.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using CodeMeter;
using SoldeNia.WPF.Infrastructure.Licensing;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.Extensions;

namespace SoldeNia.Tests;

public sealed class LicensingTests
{
    const uint Product = 7;
    static readonly DateTime Future = DateTime.Now.AddYears(5), Past = new(2000, 1, 1);

    static License Licence(uint product = Product, DateTime? maintenance = null, DateTime? activation = null, DateTime? expiration = null, uint map = 0)
        => new(new CmBoxEntry2
        {
            ProductCode = product,
            FeatureMap = map,
            MaintenancePeriodEnd = new CmTime { Value = maintenance ?? Future },
            ActivationTime = new CmTime { Value = activation ?? default },
            ExpirationTime = new CmTime { Value = expiration ?? default },
        });

    static LicenseService Service(params License[] licences)
    {
        EventLogService.SetVerbosity(0);
        var service = new LicenseService(false, [Product]);
        var field = typeof(LicenseService).GetField("licenses", BindingFlags.NonPublic | BindingFlags.Instance)!;
        ((Collection<License>)field.GetValue(service)!).AddRange(licences);
        return service;
    }

    static bool Rule(LicenseService service, string name, License licence)
        => (bool)typeof(LicenseService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance, [typeof(License)])!.Invoke(service, [licence])!;

    [Fact]
    public void ProductCodeTrialExpiryAndMaintenanceDecideValidOutdatedOrNone()
    {
        var service = Service();
        bool valid(License l) => Rule(service, "IsLicenseValidForThisApplication", l);

        // Valid for this build (IsActive): the product, no trial or a running one, maintenance after the build.
        Assert.True(valid(Licence()));
        Assert.True(valid(Licence(activation: Past, expiration: Future)));
        // Another product or an expired trial: no licence (NoLicense).
        Assert.False(valid(Licence(product: 8)));
        Assert.False(valid(Licence(activation: Past, expiration: Past.AddDays(30))));
        Assert.True(Rule(service, "IsExpiredTrial", Licence(activation: Past, expiration: Past.AddDays(30))));
        // Equal activation and expiration dates are no trial, so they never expire.
        Assert.False(Rule(service, "IsExpiredTrial", Licence(activation: Past, expiration: Past)));
        // Maintenance ended before the build: not valid, but past maintenance (LicenseOutdated).
        var outdated = Licence(maintenance: Past);
        Assert.False(valid(outdated));
        Assert.True(Rule(service, "IsPastMaintenancePeriod", outdated));
        Assert.False(Rule(service, "IsPastMaintenancePeriod", Licence()));
    }

    [Fact]
    public void SelectLicenseTakesOnlyAValidLicenceKeptByTheService()
    {
        var service = Service();
        LicenseInfo good = new(Product, Future, 4, false), otherProduct = new(8, Future, 4, false),
            expired = new(Product, Future, 4, false, Past), outdated = new(Product, Past, 4, false);
        service.ValidLicenses.AddRange([otherProduct, expired, outdated]);

        foreach (var rejected in new[] { otherProduct, expired, outdated, new LicenseInfo(Product, Future, 4, false) })
        {
            service.SelectLicense(rejected);
            Assert.Null(service.SelectedLicense);
        }

        service.ValidLicenses.Add(good);
        service.SelectLicense(good);
        Assert.Same(good, service.SelectedLicense);
    }

    [Fact]
    public void AnEdgeLicenceNeedsBitFourAndMustBeNeitherExpiredNorOutdated()
    {
        Assert.False(Service().HasValidEdgeLicense());
        Assert.False(Service(Licence(map: 0b1111)).HasValidEdgeLicense());
        Assert.False(Service(Licence(map: 0b10000, maintenance: Past)).HasValidEdgeLicense());
        Assert.False(Service(Licence(map: 0b10000, activation: Past, expiration: Past.AddDays(1))).HasValidEdgeLicense());
        // Product codes aren't checked here: every licence read counts.
        Assert.True(Service(Licence(map: 0b10000), Licence(product: 8, map: 0b10000)).HasValidEdgeLicense());
        Assert.True(Service(Licence(product: 8, map: 0b10000)).HasValidEdgeLicense());
    }
}
