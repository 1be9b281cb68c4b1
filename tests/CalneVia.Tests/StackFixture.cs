/*
 * Builds the shared environment for the program tests and tears it down. InitializeAsync starts
 * three in-process echo backends, then the identity and registry processes, then two gateway
 * processes, waiting for each server to answer before moving on. The order matters: the gateways
 * need the identity URL and certificate, the discovery file, and the INVENTORY entry published to
 * the registry. Every backend request is recorded in Hits and echoed back as JSON, so tests can
 * check what a gateway forwarded. Child processes are kept in one list and killed in DisposeAsync.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Xunit;

namespace CalneVia.Tests;

/// <summary>
/// Test classes marked with the "stack" collection share one StackFixture, so the processes start
/// once, and xUnit runs those classes one after another rather than in parallel.
/// </summary>
[CollectionDefinition("stack")]
public class StackCollection : ICollectionFixture<StackFixture>
{
}

/// <summary>
/// What the program tests run against: the identity and registry stand-ins, small backends on
/// 127.0.0.1 that answer with what they received, and two started gateways, one discovering from a
/// file and one from the registry, each in a working folder of its own.
/// </summary>
public sealed class StackFixture : IAsyncLifetime
{
    /// <summary>
    /// Resolved once, at type initialisation, by FindRoot; every project, stub and source path
    /// below is built from it.
    /// </summary>
    public static readonly string Root = FindRoot();
    /// <summary>
    /// The parent of the test output folder names the build configuration: for
    /// …/bin/Release/net10.0/ this gives "Release", used to find the gateway, stub and plugin
    /// builds of the same configuration.
    /// </summary>
    private static readonly string BuildConfiguration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    /// <summary>
    /// Every process started through Start, gateways included, so DisposeAsync can kill them all.
    /// </summary>
    private readonly List<Process> _processes = new();
    private readonly List<WebApplication> _backends = new();
    private string _certificateFile = "";

    /// <summary>
    /// One fresh temporary folder per fixture; the certificate folder, the discovery file and each
    /// gateway's working folder live under it.
    /// </summary>
    public string WorkFolder { get; } = Directory.CreateTempSubdirectory("calnevia-tests").FullName;
    /// <summary>
    /// One entry per backend request, as "port METHOD path?query", e.g. "5123 GET /orders/7"; a
    /// concurrent queue because requests are handled on pool threads.
    /// </summary>
    public ConcurrentQueue<string> Hits { get; } = new();
    /// <summary>
    /// FreePort is called for each port during construction, so the numbers are known before
    /// InitializeAsync starts servers on them.
    /// </summary>
    public int OrdersPort { get; } = FreePort();
    public int CustomersPort { get; } = FreePort();
    public int InventoryPort { get; } = FreePort();
    public int IdentityPort { get; } = FreePort();
    public int RegistryPort { get; } = FreePort();
    public HttpClient Gateway { get; private set; } = null!;
    public HttpClient RegistryGateway { get; private set; } = null!;
    public HttpClient Registry { get; private set; } = null!;
    /// <summary>
    /// Collects the registry gateway's output and error lines, so tests can inspect its log.
    /// </summary>
    public StringBuilder RegistryGatewayOutput { get; private set; } = new();
    private HttpClient Identity { get; set; } = null!;

    public async Task InitializeAsync()
    {
        foreach (var port in new[] { OrdersPort, CustomersPort, InventoryPort })
        {
            _backends.Add(await StartBackend(port));
        }

        var certificates = Path.Combine(WorkFolder, "certs");
        _certificateFile = Path.Combine(certificates, "identity.pem");
        // Identity gets its port and the certificate folder as arguments; _certificateFile names
        // identity.pem in that folder, which is later handed to the gateways. Its output goes to a
        // builder that nothing reads.
        Start(StubDll("IdentityServer"), WorkFolder, $"{IdentityPort} \"{certificates}\"", new(), new StringBuilder());
        Identity = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator })
        {
            BaseAddress = new Uri($"https://127.0.0.1:{IdentityPort}")
        };
        // An answer from the OpenID Connect discovery document means the HTTPS listener is up.
        await WaitForAsync(Identity, "/realms/calnevia/.well-known/openid-configuration");

        Start(StubDll("ServiceRegistry"), WorkFolder, $"{RegistryPort}", new(), new StringBuilder());
        Registry = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{RegistryPort}") };
        await WaitForAsync(Registry, "/health");
        // Published before the registry gateway starts, so INVENTORY is already in the registry
        // when that gateway comes up.
        await PublishToRegistryAsync("INVENTORY", "inventory-1", InventoryPort);

        var discoveryFile = Path.Combine(WorkFolder, "service-discovery.json");
        // With $$, single braces stay literal JSON and {{…}} interpolates. DOWN gets a fresh
        // FreePort number that no server is started on, so calls to it find nothing listening.
        File.WriteAllText(discoveryFile, $$"""
            {"Connectors": [
              {"ServiceType": "ORDERS", "UniqueKey": "orders-1", "VersionNumber": "1.0.0", "Addresses": [{"Key": "rest", "Value": "http://127.0.0.1:{{OrdersPort}}"}]},
              {"ServiceType": "CUSTOMERS", "UniqueKey": "customers-1", "VersionNumber": "1.0.0", "Addresses": [{"Key": "rest", "Value": "http://127.0.0.1:{{CustomersPort}}"}]},
              {"ServiceType": "DOWN", "UniqueKey": "down-1", "VersionNumber": "1.0.0", "Addresses": [{"Key": "rest", "Value": "http://127.0.0.1:{{FreePort()}}"}]}
            ]}
            """);
        var fileFolder = GatewayFolder("file", TestServices.FileGateway);
        Directory.CreateDirectory(Path.Combine(fileFolder, "plugins"));
        // SamplePlugin must already be built in the same configuration; the gateway runs in
        // fileFolder, so it sees the file as ./plugins/SamplePlugin.dll.
        File.Copy(Path.Combine(Root, "tests/SamplePlugin/bin", BuildConfiguration, "net10.0/SamplePlugin.dll"), Path.Combine(fileFolder, "plugins/SamplePlugin.dll"));
        // The discovery file's path reaches this gateway only through the
        // TTF_REGISTRYLOCAL_calnevia variable; no extra arguments are passed.
        Gateway = await StartGatewayAsync(fileFolder, new() { ["TTF_REGISTRYLOCAL_calnevia"] = discoveryFile }, "", new StringBuilder());

        var registryFolder = GatewayFolder("registry", TestServices.RegistryGateway);
        // The registry address goes in WELVETIX_REGISTRY_calnevia, and ServiceDiscoveryFrom=1 is
        // the only argument that sets this gateway apart from the file one.
        RegistryGateway = await StartGatewayAsync(registryFolder, new() { ["WELVETIX_REGISTRY_calnevia"] = Registry.BaseAddress!.ToString() },
            "--AppSettings:ServiceDiscoveryFrom=1", RegistryGatewayOutput);
    }

    public Task DisposeAsync()
    {
        foreach (var process in _processes)
        {
            // Kill(true) ends each dotnet host together with its whole process tree.
            process.Kill(true);
        }

        // Backends stop in parallel; the returned task completes once all have stopped.
        return Task.WhenAll(_backends.Select(backend => backend.StopAsync()));
    }

    /// <summary>
    /// A working folder for a gateway: the project's schema and settings, and one service file.
    /// </summary>
    public string GatewayFolder(string name, string serviceFile)
    {
        // File.Copy does not overwrite, so calling this twice with the same name throws
        // IOException. The service file is written as "{name}.v1.json", e.g. "file.v1.json".
        var folder = Path.Combine(WorkFolder, name);
        Directory.CreateDirectory(Path.Combine(folder, "config/solution/services"));
        Directory.CreateDirectory(Path.Combine(folder, "config/solution/api-docs"));
        foreach (var file in new[] { "configschema.json", "appsettings.json", "logger.json" })
        {
            File.Copy(Path.Combine(Root, "src/CalneVia.WebApi", file), Path.Combine(folder, file));
        }

        File.WriteAllText(Path.Combine(folder, "config/solution/services", $"{name}.v1.json"), serviceFile);
        return folder;
    }

    /// <summary>
    /// Runs the built gateway in the folder; returns the process, whose output is collected.
    /// </summary>
    public Process StartGatewayProcess(string folder, int port, Dictionary<string, string> environment, string arguments, StringBuilder output)
    {
        // Written into the caller's dictionary; SSL_CERT_FILE points the gateway's OpenSSL-based
        // TLS at identity.pem for its HTTPS calls to the IAM URL.
        environment["SSL_CERT_FILE"] = _certificateFile;
        var dll = Path.Combine(Root, "src/CalneVia.WebApi/bin", BuildConfiguration, "net10.0/CalneVia.WebApi.dll");
        // The listener address and IAM login URL are fixed here; the caller's arguments are
        // appended after them.
        return Start(dll, folder, $"--AppSettings:Listener_RestUrl=http://127.0.0.1:{port} --IAMSettings:IAMLoginUrl=https://127.0.0.1:{IdentityPort} {arguments}", environment, output);
    }

    public async Task<string> TokenAsync(string username = "alice", int expiresIn = 300)
    {
        var response = await Identity.PostAsync("/realms/calnevia/protocol/openid-connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = "portal", ["username"] = username, ["realm_roles"] = "admin,user,admin",
            ["client_roles"] = "orders.read,orders.write", ["expires_in"] = expiresIn.ToString()
        }));
        // A reply without access_token ends in a NullReferenceException from the null-forgiving
        // indexer chain.
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!["access_token"]!.ToString();
    }

    /// <summary>
    /// A request to a gateway with a signed token (or the one given, or none for "").
    /// </summary>
    public async Task<HttpResponseMessage> SendAsync(HttpClient gateway, HttpMethod method, string path, HttpContent? content = null, string? token = null)
    {
        var request = new HttpRequestMessage(method, path) { Content = content };
        // null fetches a fresh token for "alice", "" sends no Authorization header, and any other
        // string is sent as the bearer token.
        token ??= await TokenAsync();
        if (token != "")
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return await gateway.SendAsync(request);
    }

    public async Task PublishToRegistryAsync(string serviceType, string uniqueKey, int port, string version = "1.0.0")
    {
        // Values are inserted into the JSON without escaping, so they must not contain quotes.
        var address = $$"""{"ServiceType": "{{serviceType}}", "UniqueKey": "{{uniqueKey}}", "VersionNumber": "{{version}}", "Addresses": [{"Key": "rest", "Value": "http://127.0.0.1:{{port}}"}]}""";
        (await Registry.PostAsync("/api/v1/serviceregistry/publish", new StringContent(address, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
    }

    private async Task<HttpClient> StartGatewayAsync(string folder, Dictionary<string, string> environment, string arguments, StringBuilder output)
    {
        // The gateway binds the port given on its command line; WaitForAsync then polls
        // /HealthCheck until it answers.
        var port = FreePort();
        StartGatewayProcess(folder, port, environment, arguments, output);
        var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        await WaitForAsync(client, "/HealthCheck");
        return client;
    }

    private Process Start(string dll, string folder, string arguments, Dictionary<string, string> environment, StringBuilder output)
    {
        // Runs the dll with the dotnet host; redirecting the streams requires UseShellExecute to
        // be false.
        var startInfo = new ProcessStartInfo("dotnet", $"\"{dll}\" {arguments}")
        {
            WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
        };
        foreach (var (key, value) in environment)
        {
            // Overrides any inherited variable of the same name.
            startInfo.Environment[key] = value;
        }

        var process = Process.Start(startInfo)!;
        // One handler serves both streams, and the lock is needed because output and error events
        // can arrive on different threads at once. At end of stream Data is null, which appends an
        // empty line.
        DataReceivedEventHandler collect = (_, line) =>
        {
            lock (output)
            {
                output.AppendLine(line.Data);
            }
        };
        process.OutputDataReceived += collect;
        process.ErrorDataReceived += collect;
        // Starts the asynchronous reads; without them the handlers never fire.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
        return process;
    }

    private async Task<WebApplication> StartBackend(int port)
    {
        // Each backend records every request in Hits and answers with what it received.
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.Run(async context =>
        {
            var request = context.Request;
            var target = $"{request.Path}{request.QueryString}";
            Hits.Enqueue($"{port} {request.Method} {target}");
            // Empty parts are dropped: "/orders/7/" gives ["orders", "7"].
            var segments = request.Path.Value!.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // The echo holds the port, method, path with query, content type, body as text, and
            // only request headers whose names start with "X-" (case-sensitive).
            var answer = new JsonObject
            {
                ["port"] = port, ["method"] = request.Method, ["path"] = target, ["contentType"] = request.ContentType,
                ["body"] = await new StreamReader(request.Body).ReadToEndAsync(),
                ["headers"] = new JsonObject(request.Headers.Where(h => h.Key.StartsWith("X-")).Select(h => KeyValuePair.Create(h.Key, (JsonNode?)h.Value.ToString())))
            };
            // For /orders/7 the reply adds id "7", customerId "c-7" and total 42, the fields
            // FileGateway's routes read.
            if (segments is ["orders", var id, ..])
            {
                answer["id"] = id;
                answer["customerId"] = $"c-{id}";
                answer["total"] = 42;
            }

            // Any path whose first segment is "missing" answers 404; every other path answers 200.
            context.Response.StatusCode = segments is ["missing", ..] ? 404 : 200;
            // X-Backend carries the port, so a test can tell from the headers alone which backend
            // answered.
            context.Response.Headers["X-Backend"] = port.ToString();
            await context.Response.WriteAsJsonAsync(answer);
        });
        await app.StartAsync();
        return app;
    }

    private static async Task WaitForAsync(HttpClient client, string path)
    {
        // 120 attempts, 250 ms apart, make about 30 seconds plus request time. Refused connections
        // throw HttpRequestException and non-success statuses also lead to a retry; other
        // exceptions propagate.
        for (var attempt = 0; attempt < 120; attempt++)
        {
            try
            {
                if ((await client.GetAsync(path)).IsSuccessStatusCode)
                {
                    return;
                }
            }
            catch (HttpRequestException)
            {
            }

            await Task.Delay(250);
        }

        throw new TimeoutException($"{client.BaseAddress}{path} did not answer");
    }

    /// <summary>
    /// E.g. stubs/IdentityServer/bin/Debug/net10.0/IdentityServer.dll under Root.
    /// </summary>
    private static string StubDll(string name) => Path.Combine(Root, "stubs", name, "bin", BuildConfiguration, "net10.0", $"{name}.dll");

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port; the listener stops at once so the number
        // can be bound by whoever uses it next.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the output folder to the first folder holding Backend.sln; if none does,
        // Parent becomes null at the filesystem root and the next check throws
        // NullReferenceException.
        while (!File.Exists(Path.Combine(folder.FullName, "Backend.sln")))
        {
            folder = folder.Parent!;
        }

        return folder.FullName;
    }
}
