// Launcher for the server stand-ins under stubs/ (a small console program, no stand-in itself): starts
// the stand-in named by the first argument (its folder name) on 127.0.0.1 at --Port (a free port when
// left out), with its credentials and the data it answers from given as command-line settings
// (--Key=value, lists and maps as --Stations:0:Name=Bergen), prints the address it listens on and
// runs until Ctrl+C. The README lists each stand-in's settings and the node settings that reach it.
//   dotnet run --project stubs/Launcher -- WeatherApi --Port=6401 --ApiKey=k --Stations:0:Name=Bergen ...
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalsavik.Stubs.AwsApi;
using Dalsavik.Stubs.BacnetDevice;
using Dalsavik.Stubs.CalendarApi;
using Dalsavik.Stubs.DiscoveryDevices;
using Dalsavik.Stubs.ECommerceShop;
using Dalsavik.Stubs.ElasticsearchServer;
using Dalsavik.Stubs.GraphMail;
using Dalsavik.Stubs.GrpcEcho;
using Dalsavik.Stubs.Hospitality;
using Dalsavik.Stubs.HttpEcho;
using Dalsavik.Stubs.HubSpotApi;
using Dalsavik.Stubs.IdentityApi;
using Dalsavik.Stubs.InfluxDbApi;
using Dalsavik.Stubs.IoTHubService;
using Dalsavik.Stubs.KafkaMockCluster;
using Dalsavik.Stubs.MatterPeer;
using Dalsavik.Stubs.MdnsResponder;
using Dalsavik.Stubs.ModbusServer;
using Dalsavik.Stubs.ObjectStorage;
using Dalsavik.Stubs.OpenSearchServer;
using Dalsavik.Stubs.S7Plc;
using Dalsavik.Stubs.SalesforceApi;
using Dalsavik.Stubs.ServiceNowApi;
using Dalsavik.Stubs.StripeApi;
using Dalsavik.Stubs.TicketingApi;
using Dalsavik.Stubs.TtnLoRaWan;
using Dalsavik.Stubs.TuyaDevice;
using Dalsavik.Stubs.WeatherApi;
using Dalsavik.Stubs.Zigbee2Mqtt;
using Dalsavik.Stubs.ZWaveJsUi;
using Microsoft.Extensions.Configuration;
using Stubs.ChatPlatforms;
using Stubs.Grafana;
using Stubs.McpServer;
using Stubs.OpenAiCompatible;

var cfg = new ConfigurationBuilder().AddCommandLine(args).Build();
var port = cfg.GetValue("Port", 0);
string Need(string key) => cfg[key] ?? throw new ArgumentException($"--{key}=... is required");
List<T> All<T>(string key) => cfg.GetSection(key).Get<List<T>>() ?? [];
Dictionary<string, T> Map<T>(string key) => cfg.GetSection(key).Get<Dictionary<string, T>>() ?? [];
Dictionary<string, string> Raw(string key) => cfg.GetSection(key).GetChildren().ToDictionary(c => c.Key, c => c.Value ?? "");
(object, string) On<T>(T server, Func<T, string> address, Action<T>? seed = null) where T : notnull { seed?.Invoke(server); return (server, address(server)); }

var (server, address) = args.FirstOrDefault() switch
{
    "AwsApi" => On(await AwsApiServer.StartAsync(Need("AccessKey"), port), s => s.BaseUrl),
    "BacnetDevice" => On(new BacnetDeviceServer(port), s => $"udp://127.0.0.1:{s.Port}",
        s => All<BacnetReal>("Reals").ForEach(r => s.SetReal(r.Type, r.Instance, r.Property, r.Value))),
    "CalendarApi" => On(await CalendarApiServer.StartAsync(Need("AccessToken"), port), s => s.BaseUrl),
    "ChatPlatforms" => On(await ChatPlatformServer.StartAsync(Need("Token"), port), s => s.BaseUrl),
    "discovery-devices" => Need("Device") switch
    {
        "ssdp" => On(new SsdpResponder(Need("Server"), Need("Usn"), Need("Location"), port), s => $"udp://127.0.0.1:{s.Port}"),
        "bacnet" => On(new BacnetDevice(int.Parse(Need("Port")), cfg.GetValue<uint>("DeviceId"), cfg.GetValue<ushort>("VendorId")), _ => $"udp://0.0.0.0:{port}"),
        "printer" => On(new RawPrinter(Need("Model"), port), s => $"tcp://127.0.0.1:{s.Port}"),
        var d => throw new ArgumentException($"unknown --Device={d} (ssdp, bacnet, printer)"),
    },
    "ECommerceShop" => On(await ECommerceShopServer.StartAsync(cfg.GetSection("Credentials").Get<ECommerceShopServer.Credentials>()!, port), s => s.BaseUrl, s =>
    {
        All<ShopProduct>("Products").ForEach(p => s.Add(p.Sku, p.Name, p.Price, p.Stock));
        s.Orders.AddRange(All<ShopOrder>("Orders"));
    }),
    "ElasticsearchServer" => On(await ElasticsearchServer.StartAsync(Need("ApiKey"), port), s => s.BaseUrl),
    "Grafana" => On(await GrafanaStubServer.StartAsync(Need("ApiKey"), port), s => s.BaseUrl),
    "GraphMail" => On(await GraphMailServer.StartAsync(Need("ClientId"), Need("ClientSecret"), port), s => s.BaseUrl),
    "GrpcEcho" => On(await GrpcEchoServer.StartAsync(port), s => s.Endpoint),
    "Hospitality" => On(await HospitalityServer.StartAsync(Need("Token"), port), s => s.BaseUrl, s =>
    {
        s.Reservations.AddRange(Raw("Reservations").Values.Select(j => JsonSerializer.Deserialize<Reservation>(j, JsonSerializerOptions.Web)!));
        foreach (var (id, l) in Map<HospitalityServer.Lock>("Locks")) s.Locks[id] = l;
        foreach (var (id, z) in Map<HospitalityServer.Zone>("Zones")) s.Zones[id] = z;
        foreach (var (ch, m) in Map<MeterReading>("Meter")) s.Meter[int.Parse(ch)] = (m.Power, m.Voltage, m.WattMinutes);
        foreach (var (id, j) in Raw("Sensors")) s.Sensors[id] = JsonNode.Parse(j)!.AsObject();
    }),
    "HttpEcho" => On(await HttpEchoServer.StartAsync(port), s => s.BaseUrl),
    "HubSpotApi" => On(await HubSpotApiServer.StartAsync(Need("AccessToken"), port), s => s.BaseUrl),
    "IdentityApi" => On(await IdentityApiServer.StartAsync(port), s => s.BaseUrl, s =>
    {
        s.OktaToken = Need("OktaToken");
        foreach (var (id, secret) in Raw("AzureClients")) s.AzureClients[id] = secret;
    }),
    "InfluxDbApi" => On(await InfluxDbApiServer.StartAsync(Need("Token"), Need("Org"), port), s => s.BaseUrl,
        s => All<string>("Buckets").ForEach(s.CreateBucket)),
    "IoTHubService" => On(await IoTHubServiceServer.StartAsync(Need("HostName"), Need("KeyName"), Need("Key"), port), s => s.BaseUrl,
        s => { foreach (var (id, d) in Map<IoTHubServiceServer.HubDevice>("Devices")) s.Devices[id] = d; }),
    "KafkaMockCluster" => On(new KafkaMockCluster(cfg.GetValue("Brokers", 1)), s => s.BootstrapServers),
    "matter-peer" => On(new MatterPeer(Need("Instance"), cfg.GetValue("Port", 5353), Raw("Txt")), s => $"mdns udp port {cfg.GetValue("Port", 5353)}, peer udp://127.0.0.1:{s.UdpPort}"),
    "McpServer" => On(await McpStubServer.StartAsync(port), s => s.Url,
        s => All<McpResource>("Resources").ForEach(r => s.Resources[r.Uri] = r.Text)),
    "MdnsResponder" => On(new MdnsResponder(All<MdnsSetting>("Services").Select(m =>
        new MdnsService(m.Instance, m.ServiceType, IPAddress.Parse(m.Address), m.Port, m.Txt ?? [])).ToArray()), _ => "udp://224.0.0.251:5353"),
    "modbus-server" => On(new ModbusTcpServer((cfg["Units"] ?? "1").Split(',').Select(byte.Parse), cfg.GetValue("Size", 100), port), s => $"tcp://127.0.0.1:{s.Port}"),
    "ObjectStorage" => On(await ObjectStorageServer.StartAsync(port), s => s.BaseUrl,
        s => All<string>("AcceptedKeys").ForEach(k => s.AcceptedKeys.Add(k))),
    "OpenAiCompatible" => On(await OpenAiStubServer.StartAsync(Need("ApiKey"), port), s => s.BaseUrl),
    "OpenSearchServer" => On(await OpenSearchServer.StartAsync(port), s => s.BaseUrl, s => s.BasicCredentials = cfg["BasicCredentials"]),
    "S7Plc" => On(new S7PlcServer(port), s => $"tcp://127.0.0.1:{s.Port}",
        s => { foreach (var (db, size) in Map<int>("DataBlocks")) s.DataBlocks[int.Parse(db)] = new byte[size]; }),
    "SalesforceApi" => On(await SalesforceApiServer.StartAsync(Need("AccessToken"), port), s => s.BaseUrl),
    "ServiceNowApi" => On(await ServiceNowServer.StartAsync(Need("ClientId"), Need("ClientSecret"), Need("Username"), Need("Password"), port), s => s.BaseUrl),
    "StripeApi" => On(await StripeApiServer.StartAsync(Need("SecretKey"), port), s => s.BaseUrl),
    "TicketingApi" => On(await TicketingApiServer.StartAsync(Need("Token"), port), s => s.BaseUrl),
    "TtnLoRaWan" => On(await TtnApplicationServer.StartAsync(Need("ApiKey"), port), s => s.BaseUrl),
    "TuyaDevice" => On(new TuyaDeviceServer(Need("Ip"), Need("DeviceId"), Need("LocalKey")), _ => $"tcp://{cfg["Ip"]}:6668",
        s => { foreach (var (dp, j) in Raw("Dps")) s.Dps[dp] = JsonDocument.Parse(j).RootElement.Clone(); }),
    "WeatherApi" => On(await WeatherApiServer.StartAsync(Need("ApiKey"), port), s => s.BaseUrl,
        s => All<Station>("Stations").ForEach(s.Add)),
    "Zigbee2Mqtt" => On(await Zigbee2MqttStandIn.StartAsync(cfg["MqttHost"] ?? "127.0.0.1", cfg.GetValue("MqttPort", 1883), Raw("Devices")), _ => $"http://127.0.0.1:{port}",
        s => s.StartFrontendAsync(int.Parse(Need("Port"))).GetAwaiter().GetResult()),
    "ZWaveJsUi" => On(await ZWaveJsUiServer.StartAsync(cfg["ApiKey"], port), s => s.BaseUrl, s =>
    {
        s.Version = cfg["Version"] ?? s.Version;
        All<ZWaveJsUiServer.ZNode>("Nodes").ForEach(n => s.Nodes[n.Id] = n);
    }),
    var name => throw new ArgumentException($"unknown stand-in '{name}': give a folder name under stubs/ first"),
};

Console.WriteLine($"{args[0]} listening on {address}");
var stop = new TaskCompletionSource();
using var onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
await stop.Task;
if (server is IAsyncDisposable a) await a.DisposeAsync(); else (server as IDisposable)?.Dispose();

record BacnetReal(uint Type, uint Instance, uint Property, float Value);
record MeterReading(double Power, double Voltage, double WattMinutes);
record McpResource(string Uri, string Text);
record MdnsSetting(string Instance, string ServiceType, string Address, int Port, Dictionary<string, string>? Txt);
