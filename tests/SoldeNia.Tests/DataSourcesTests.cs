/*
 * Data sources: TCP, UDP, UDP broadcast and serial sources feeding DataRelayService through the
 * source list, the list saved and rebuilt, a client socket's source on a server, the NMEA matcher
 * and settings saved to the XML document.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Unsorted;

namespace SoldeNia.Tests;

public class DataSourcesTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);


    private sealed class Probe(ISettingsService settings, SettingsID id, bool deferInit)
        : SavableObject(settings, id, null!, false, deferInit)
    {
        [Savable] public int Speed { get; set; }
        [Savable("Title")] public string? Label { get; set; }
    }

    // The relay behind a source list, and the lines it passed on with their senders.
    private static (DataIOCollectionVM List, BlockingCollection<(object? Sender, string Line)> Lines) Relay()
    {
        var relay = new DataRelayService();
        var lines = new BlockingCollection<(object?, string)>();
        relay.DataReceived += (s, e) => lines.Add((s, e));
        return (new DataIOCollectionVM(relay, 1, new InlineDispatcher()), lines);
    }

    private static void AssertLine(BlockingCollection<(object? Sender, string Line)> lines, object sender, string line)
    {
        Assert.True(lines.TryTake(out var item, Wait), "no line arrived");
        Assert.Equal(line, item.Line);
        Assert.Same(sender, item.Sender);
    }

    private static int FreeUdpPort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    [Fact]
    public async Task TcpSourcePassesLinesWithItselfAndWrapsWhatItSends()
    {
        var (list, lines) = Relay();
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var tcp = new NamedTCPCommunicator
        {
            Address = new EthernetAddress(IPAddress.Loopback, ((IPEndPoint)server.LocalEndpoint).Port),
            Prepend = "<",
            Append = ">\n"
        };
        list.Add(tcp);

        Assert.True(await tcp.ConnectAsync()!);
        using var peer = await server.AcceptTcpClientAsync();
        var stream = peer.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes("$GPX,1\r\n$GP"));
        await stream.WriteAsync(Encoding.ASCII.GetBytes("Y,2\n"));
        AssertLine(lines, tcp, "$GPX,1");
        AssertLine(lines, tcp, "$GPY,2");

        await tcp.SendAsync(new CommunicationData("go", 0))!;
        var buffer = new byte[16];
        var read = await stream.ReadAsync(buffer).AsTask().WaitAsync(Wait);
        Assert.Equal("<go>\n", Encoding.ASCII.GetString(buffer, 0, read));

        peer.Close();
        for (var s = Stopwatch.StartNew(); tcp.IsConnected && s.Elapsed < Wait;) await Task.Delay(20);
        Assert.False(tcp.IsConnected);
        server.Stop();
    }

    [Fact]
    public async Task TcpSourceWithNoServerDoesNotConnectAndCannotSend()
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var port = ((IPEndPoint)server.LocalEndpoint).Port;
        server.Stop();
        var tcp = new NamedTCPCommunicator { Address = new EthernetAddress(IPAddress.Loopback, port) };

        Assert.False(await tcp.ConnectAsync()!);
        Assert.False(tcp.IsConnected);
        await Assert.ThrowsAsync<InvalidOperationException>(() => tcp.SendAsync("x")!);
    }

    [Fact]
    public async Task UdpSourceSendsToItsPeerAndPassesTheReplyLines()
    {
        var (list, lines) = Relay();
        using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var udp = new NamedUDPCommunicator { IP = "127.0.0.1", Port = ((IPEndPoint)peer.Client.LocalEndPoint!).Port, Prepend = "[", Append = "]" };
        list.Add(udp);

        Assert.True(await udp.ConnectAsync()!);
        await udp.SendAsync(new CommunicationData("ping", 0))!;
        var request = await peer.ReceiveAsync().WaitAsync(Wait);
        Assert.Equal("[ping]", Encoding.ASCII.GetString(request.Buffer));

        await peer.SendAsync(Encoding.ASCII.GetBytes("a,1\nb,2"), request.RemoteEndPoint);
        AssertLine(lines, udp, "a,1");
        AssertLine(lines, udp, "b,2");

        var reply = udp.SendSyncAsync(new CommunicationData("ask", 2000))!;
        request = await peer.ReceiveAsync().WaitAsync(Wait);
        await peer.SendAsync(Encoding.ASCII.GetBytes("answer"), request.RemoteEndPoint);
        Assert.Equal("answer", await reply);
        list.Remove(udp);
        Assert.False(udp.IsConnected);

        // A source given its Address alone connects to it.
        var byAddress = new NamedUDPCommunicator { Address = new EthernetAddress(IPAddress.Loopback, udp.Port) };
        Assert.True(await byAddress.ConnectAsync()!);
        await byAddress.DisconnectAsync()!;
    }

    [Fact]
    public async Task BroadcastListenerPassesLinesWithItselfAndReleasesItsPort()
    {
        var (list, lines) = Relay();
        var listener = new NamedUDPBroadcastListener { Port = FreeUdpPort() };
        var changes = new List<bool>();
        listener.IsConnectedChanged += (_, e) => changes.Add(e);
        list.Add(listener);
        using var peer = new UdpClient();

        Assert.True(await listener.ConnectAsync());
        await peer.SendAsync(Encoding.ASCII.GetBytes("$GPZ,3"), new IPEndPoint(IPAddress.Loopback, listener.Port));
        AssertLine(lines, listener, "$GPZ,3");

        // Removal disconnects; the port is free again, so a new connection binds it.
        list.Remove(listener);
        Assert.True(await listener.ConnectAsync());
        await listener.DisconnectAsync();
        Assert.Equal(new[] { true, false, true, false }, changes);

        // Disposing a connected listener releases its port too.
        Assert.True(await listener.ConnectAsync());
        listener.Dispose();
        new UdpClient(listener.Port).Dispose();
    }

    // Stands in for the server that a client socket's source is made for.
    private sealed class Clients : IClientCommunicator
    {
        public event EventHandler<Socket>? ClientConnected;
        public event EventHandler<Socket>? ClientDisconnected;
        public event EventHandler<Tuple<Socket, CommunicationData>>? DataReceivedFrom;
        public IEnumerable<Socket> GetClients() => [];
        public Task SendToAsync(CommunicationData data, Socket client) => Task.CompletedTask;
        public void Disconnect(Socket client) => ClientDisconnected?.Invoke(this, client);
        public void Receive(Socket client, string line) => DataReceivedFrom?.Invoke(this, Tuple.Create(client, new CommunicationData(line, 0)));
    }

    [Fact]
    public async Task ClientSocketSourcePassesItsOwnLinesUntilItsClientDisconnects()
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        using var first = new TcpClient();
        using var second = new TcpClient();
        await first.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)server.LocalEndpoint).Port);
        await second.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)server.LocalEndpoint).Port);
        var (a, b) = (await server.AcceptSocketAsync(), await server.AcceptSocketAsync());
        var clients = new Clients();
        var lines = new List<string>();
        new SocketCommunicator(clients, a).DataReceived += (_, e) => lines.Add(e);

        clients.Receive(b, "other");
        clients.Receive(a, "mine");
        clients.Disconnect(a);
        a.Dispose();
        clients.Receive(b, "later");

        Assert.Equal(["mine"], lines);
        b.Dispose();
        server.Stop();
    }

    [Fact]
    public async Task SerialSourcePassesWholeLinesAndWrapsWhatItSends()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        string a = Path.Combine(folder, "a"), b = Path.Combine(folder, "b");
        using var socat = Process.Start("socat", $"pty,raw,echo=0,link={a} pty,raw,echo=0,link={b}");
        try
        {
            for (var s = Stopwatch.StartNew(); !(File.Exists(a) && File.Exists(b)) && s.Elapsed < Wait;) await Task.Delay(20);
            var (list, lines) = Relay();
            var serial = new NamedSerialCommunicator { Port = a, BaudRate = 9600, Prepend = "<", Append = "\r\n", Terminator = "\n", WaitForNewLine = true };
            list.Add(serial);

            Assert.True(await serial.ConnectAsync());
            using var peer = new FileStream(b, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            await peer.WriteAsync(Encoding.ASCII.GetBytes("$GPS,1\n$GP"));
            await peer.FlushAsync();
            await Task.Delay(100);
            await peer.WriteAsync(Encoding.ASCII.GetBytes("T,2\n"));
            await peer.FlushAsync();
            AssertLine(lines, serial, "$GPS,1");
            AssertLine(lines, serial, "$GPT,2");

            await serial.SendAsync(new CommunicationData("go", 0));
            var buffer = new byte[16];
            var read = await peer.ReadAsync(buffer).AsTask().WaitAsync(Wait);
            Assert.Equal("<go\r\n", Encoding.ASCII.GetString(buffer, 0, read));
            await serial.DisconnectAsync();
        }
        finally
        {
            socat.Kill();
        }
    }

    [Fact]
    public async Task SourceListSavedAndRebuiltKeepsEachSourceTypeAndAddress()
    {
        var (list, _) = Relay();
        list.Add(new NamedTCPCommunicator { Name = "tcp", IP = "127.0.0.1", Port = 1, Prepend = "p", Append = "a" });
        list.Add(new NamedUDPCommunicator { Name = "udp", IP = "127.0.0.2", Port = 2 });
        list.Add(new NamedSerialCommunicator { Name = "gps", Port = "/nonexistent/ttyS9", BaudRate = 4800, Terminator = "\r", DTREnable = true, SleepAfterSend = TimeSpan.FromMilliseconds(7) });
        list.Add(new NamedUDPBroadcastListener { Name = "bc", Port = FreeUdpPort() });
        list.Add(new NamedObservableUDPBroadcaster { Name = "out", Port = 4 });
        list.PrepareToSave();
        var file = Path.GetTempFileName();
        File.WriteAllText(file, JsonSerializer.Serialize(list));

        var (rebuilt, _) = Relay();
        await rebuilt.ApplySettingsAsync(JsonSerializer.Deserialize<DataIOCollectionVM>(File.ReadAllText(file))!);

        Assert.Equal(list.Communicators.Select(c => c.GetType()), rebuilt.Communicators.Select(c => c.GetType()));
        Assert.Equal(list.Communicators.Select(c => c.ToString()), rebuilt.Communicators.Select(c => c.ToString()));
        var tcp = (NamedTCPCommunicator)rebuilt.Communicators[0];
        var address = Assert.IsType<EthernetAddress>(tcp.Address);
        Assert.Equal(("127.0.0.1", 1, "p", "a"), (address.Address.ToString(), address.Port, tcp.Prepend, tcp.Append));
        Assert.Equal(("127.0.0.2", 2), (((NamedUDPCommunicator)rebuilt.Communicators[1]).IP, ((NamedUDPCommunicator)rebuilt.Communicators[1]).Port));
        var serial = (NamedSerialCommunicator)rebuilt.Communicators[2];
        Assert.Equal(("/nonexistent/ttyS9", 4800, "\r", true, 7d), (serial.Port, serial.BaudRate, serial.Terminator, serial.DTREnable, serial.SleepAfterSend.TotalMilliseconds));
        Assert.Equal(((NamedUDPBroadcastListener)list.Communicators[3]).Port, ((NamedUDPBroadcastListener)rebuilt.Communicators[3]).Port);
        Assert.Equal(4, ((NamedObservableUDPBroadcaster)rebuilt.Communicators[4]).Port);
        foreach (var c in rebuilt.Communicators.ToList()) rebuilt.Remove(c);
        Assert.Throws<NotSupportedException>(() => CommunicatorDtoFactory.FromDto(new CommunicatorDto { Type = "Unknown" }));
    }

    [Fact]
    public void EthernetAddressReadsBackWhatItsConverterWrites()
    {
        var options = new JsonSerializerOptions { Converters = { new EthernetAddressConverter() } };
        var json = JsonSerializer.Serialize(new EthernetAddress(IPAddress.Parse("10.1.2.3"), 502), options);
        var back = JsonSerializer.Deserialize<EthernetAddress>(json, options)!;

        Assert.Equal(("10.1.2.3", 502), (back.Address.ToString(), back.Port));
        Assert.Equal("{Address=10.1.2.3,Port=502}", back.PortDescription);
        Assert.Equal(8888, JsonSerializer.Deserialize<EthernetAddress>("\"nonsense\"", options)!.Port);
    }

    [Fact]
    public void NmeaMatcherPullsTheDefinedFieldsOutOfASentence()
    {
        var definition = new NmeaDefinition("$GPGGA", ["time", "lat", "lon"]);
        var matcher = new NmeaMatcher([definition]) { HeaderToMatch = "$GPGGA" };

        Assert.Equal("$GPGGA,120000", matcher.Parse("$GPHDT,1\n$GPGGA,120000,5000.1,00100.2"));
        Assert.Equal(new[] { "time", "lat", "lon" }, matcher.LatestMatchData.Select(f => f.Name));

        // The definition takes the names given to the latest match's fields.
        NmeaDefinition? updated = null;
        matcher.DefinitionUpdated += (_, d) => updated = d;
        matcher.LatestMatchData[1].Name = "latitude";
        matcher.UpdateDefCmd.Execute(null);
        Assert.Same(definition, updated);
        Assert.Equal(new[] { "time", "latitude", "lon" }, definition.Fields.Select(f => f.Name));

        matcher.Format = @"{2}\t{0}";
        Assert.Equal("$GPGGA,00100.2\t120001", matcher.Parse("$GPGGA,120001,5000.1,00100.2"));
        Assert.Equal(string.Empty, new NmeaMatcher().Parse("$GPGGA,1"));
    }

    [Fact]
    public void MatcherVMKeepsItsLoadedFormatUntilASentenceWithAnotherFieldCount()
    {
        var settings = new SubCXDoc();
        new MatcherVM(settings, "m", new InlineDispatcher()) { HeaderToMatch = "$GPHDT", Format = "{0}" }.SaveSettings();
        var loaded = new MatcherVM(settings, "m", new InlineDispatcher());

        Assert.Equal("$GPHDT,77.7", loaded.Parse("$GPGGA,120000,5000.1,00100.2\n$GPHDT,77.7,T"));
        Assert.Equal("$GPHDT,78.0", loaded.Parse("$GPHDT,78.0,T"));
        Assert.Equal("$GPHDT,78.1,T,1", loaded.Parse("$GPHDT,78.1,T,1"));
        Assert.Equal("$GPHDT,78.1,T,1", loaded.LatestMatch);
    }

    [Fact]
    public void NmeaDefinitionRoundTripsThroughJson()
    {
        var definition = new NmeaDefinition("$GPGGA", [new NmeaField("time", @"(\d+)"), new NmeaField("lat")]);
        var back = JsonSerializer.Deserialize<NmeaDefinition>(JsonSerializer.Serialize(definition))!;

        Assert.Equal("$GPGGA", back.Header);
        Assert.Equal(new[] { ("time", @"(\d+)"), ("lat", "") }, back.Fields.Select(f => (f.Name, f.Regex)));
    }

    [Fact]
    public void PropertySettingSavedThroughTheXmlDocumentLoadsBack()
    {
        var file = Path.GetTempFileName();
        var saved = new SubCXDoc();
        saved.Open(file, overwrite: true);
        new SoldeNiaPropertySettings("3", new Probe(saved, "x", true) { Speed = 42, Label = "fast" }, saved).SaveSettings();

        var opened = new SubCXDoc();
        opened.Open(file);
        var loaded = new Probe(opened, "x", true);
        new SoldeNiaPropertySettings("3", loaded, opened).LoadSettings();

        Assert.Equal((42, "fast"), (loaded.Speed, loaded.Label));
        Assert.Equal("42", opened.Load("Speed3").Value);
        Assert.Equal("System.Int32", opened.Load("Speed3").Attributes["type"]);
        Assert.False(opened.TryLoad("Missing", out string _));
        Assert.Throws<KeyNotFoundException>(() => opened.Load("Missing", createNewIfDoesntExist: false));
    }

    [Fact]
    public void SavableObjectLoadsWhatItSavedUnderItsPrefixAndSuffix()
    {
        var file = Path.GetTempFileName();
        var settings = new SubCXDoc();
        settings.Open(file, overwrite: true);
        var id = new SettingsID("Cam") { Prefix = "p_", Suffix = "_s" };
        new Probe(settings, id, true) { Speed = 7, Label = "left" }.SaveSettings();

        var reopened = new SubCXDoc();
        reopened.Open(file);
        var loaded = new Probe(reopened, id, deferInit: false);

        Assert.Equal((7, "left"), (loaded.Speed, loaded.Label));
        Assert.Equal("left", reopened.Load<string>("p_TitleCam_s"));
    }
}
