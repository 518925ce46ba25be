/*
 * FendeTix: the window compiled where App.xaml's StartupUri looks for it, Next on the RaC container
 * slide, Back and Next within the RaC slides, LicenseVM's feature map and its bits, the parse of a
 * product listed by CmBoxPgm, and no containers, sessions or licences with the CodeMeter stand-in.
 * LicenseVM's constructor and its property-changed handler (where the CmBoxPgm line is built) call
 * Windows Forms, which cannot load here, so the view model is made without its constructor and its
 * private rules are called.
 */
using System.Collections;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using FendeTix;
using SoldeNia.WPF.Infrastructure.Licensing;

namespace SoldeNia.Tests;

public sealed class FendeTixTests
{
    private readonly LicenseVM vm = (LicenseVM)RuntimeHelpers.GetUninitializedObject(typeof(LicenseVM));

    private object? Call(string rule, params object[] args) =>
        typeof(LicenseVM).GetMethod(rule, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(vm, args);

    [Fact]
    public void WindowIsCompiledWhereTheStartupUriLooks()
    {
        using var reader = new ResourceReader(typeof(LicenseVM).Assembly.GetManifestResourceStream("FendeTix.g.resources")!);

        Assert.Contains("mainwindow.baml", reader.Cast<DictionaryEntry>().Select(e => (string)e.Key));
    }

    [Fact]
    public void RaCWizardStaysWithinItsSlidesAndNextOnTheContainerSlideWaitsForAContainer()
    {
        vm.RaCSlideIndex = 0;
        Assert.False(vm.RaCSlidePreviousCmd.CanExecute(null));
        vm.RaCSlideIndex = 1;
        Assert.True(vm.RaCSlideNextCmd.CanExecute(null));
        vm.RaCSlideIndex = 2;
        Assert.False(vm.RaCSlideNextCmd.CanExecute(null));

        vm.RaCSlideIndex = 4;
        Assert.True(vm.RaCSlidePreviousCmd.CanExecute(null));
        Assert.False(vm.RaCSlideNextCmd.CanExecute(null));
    }

    [Fact]
    public void FeatureMapSetsItsBitsAndBitsSetChannelsAndEdge()
    {
        vm.FeatureMapBitwise = new int[31];
        vm.FeatureMap = 0x2F;
        Call("SetFeatureMapBits");
        Assert.Equal([1, 1, 1, 1, 0, 1, 0], vm.FeatureMapBitwise[..7]);

        vm.FeatureMapBitwise[1] = 0;
        vm.FeatureMapBitwise[4] = 1;
        Call("SetFeatureMap");
        Assert.Equal((0x3D, 13, true), (vm.FeatureMap, vm.FeatureMapChannels, vm.FeatureMapEdge));
    }

    [Fact]
    public void ListedProductIsParsedWithAHexFeatureMap()
    {
        const string listed = "9 at 3-1234567\r\n  - Expiration Time: 2030-03-04 15:06:07 (UTC)\r\n  - Maintenance Period Start: 2029-01-02 00:00:00 (UTC), End   : 2030-01-02 00:00:00 (UTC)\r\n  - Feature Map: 0x1F\r\n";

        var details = (LicenseDetails)Call("ParseProduct", listed)!;

        Assert.Equal(new LicenseDetails { ProductCode = 9, IsTemporary = true, ExpirationDate = new DateTime(2030, 3, 4, 15, 6, 7), MaintenancePeriod = new DateTime(2030, 1, 2), FeatureMap = 0x1F }, details);
        Assert.False(((LicenseDetails)Call("ParseProduct", "2 at 3-1\r\n  - Feature Map: 0xA0\r\n")!).IsTemporary);
    }

    [Fact]
    public void StandInCodeMeterGivesNoContainersSessionsOrLicences()
    {
        var codemeter = new Codemeter();

        Assert.Empty(codemeter.GetContainers());
        Assert.Empty(codemeter.GetSessions());
        Assert.Null(codemeter.GetProgrammableCmActContainer());
        // With no product installed a virtual container cannot be created.
        Assert.False(vm.CreateContainerCmd.CanExecute(null));
    }
}
