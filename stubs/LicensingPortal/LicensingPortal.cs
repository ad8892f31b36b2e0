// Stand-in for the online licensing portal: a billing service that answers unpaid. Devices, trials
// and usage counts live in memory, kept in a state file when one is given; only a test's own call on the in-process server (SetPaid) makes
// a device paid.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Torvino.BWICExchange.Stubs;

public sealed class LicensingPortal : IDisposable
{
    private sealed class Device { public string Id = "", Secret = ""; public int Remaining = 30; public HashSet<string> Reserved = new(), Finished = new(); }
    private readonly HttpListener listener = new();
    private readonly Dictionary<string, Device> byFingerprint = new(), byId = new();
    private readonly Dictionary<string, long> usage = new();
    private long paidUntil;
    private readonly string? stateFile;
    private static readonly JsonSerializerOptions Fields = new() { IncludeFields = true };

    /// <summary>The address served, e.g. http://127.0.0.1:PORT/licensing/ (a free port when none is given).</summary>
    public string Prefix { get; }
    public LicensingPortal(string? prefix = null, string? stateFile = null)
    {
        // Devices registered in an earlier run keep their trial.
        if ((this.stateFile = stateFile) != null && File.Exists(stateFile))
            foreach (var d in JsonSerializer.Deserialize<Dictionary<string, Device>>(File.ReadAllText(stateFile), Fields)!) byId[(byFingerprint[d.Key] = d.Value).Id] = d.Value;
        if (prefix == null) { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/licensing/"; probe.Stop(); }
        listener.Prefixes.Add(Prefix = prefix);
    }
    public LicensingPortal Start() { listener.Start(); new Thread(Serve) { IsBackground = true }.Start(); return this; }
    public void Dispose() { if (listener.IsListening) listener.Stop(); listener.Close(); }

    // For tests in their own process only.
    public void SetPaid(bool paid) { lock (byId) paidUntil = paid ? DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds() : 0; }
    public IReadOnlyList<string> Devices { get { lock (byId) return byId.Keys.ToList(); } }
    public int Remaining(string deviceId) { lock (byId) return byId[deviceId].Remaining; }
    public void SetRemaining(string deviceId, int remaining) { lock (byId) byId[deviceId].Remaining = remaining; }
    public IReadOnlyDictionary<string, long> Usage { get { lock (byId) return new Dictionary<string, long>(usage); } }

    public static void Main(string[] args)
    {
        using var portal = new LicensingPortal(args.FirstOrDefault(), args.Skip(1).FirstOrDefault()).Start();
        Console.WriteLine("Licensing portal stand-in (answers unpaid) on " + portal.Prefix);
        Thread.Sleep(Timeout.Infinite);
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); } catch { return; }
            int code; object reply;
            try
            {
                if (context.Request.HttpMethod != "POST") (code, reply) = (405, Error("Use POST."));
                else
                {
                    using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                    using var body = JsonDocument.Parse(reader.ReadToEnd());
                    lock (byId)
                    {
                        (code, reply) = Handle(context.Request.QueryString["action"], body.RootElement, context.Request.Headers["Authorization"]);
                        if (stateFile != null) File.WriteAllText(stateFile, JsonSerializer.Serialize(byFingerprint, Fields));
                    }
                }
            }
            catch (Exception ex) { (code, reply) = (400, Error("Bad request: " + ex.Message)); }
            try
            {
                var bytes = JsonSerializer.SerializeToUtf8Bytes(reply);
                context.Response.StatusCode = code; context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length; context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch { }
        }
    }
    private static Dictionary<string, string> Error(string text) => new() { ["error"] = text };
    private static string? Text(JsonElement body, string name) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() != "" ? v.GetString() : null;
    private static long? Number(JsonElement body, string name) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) && n >= 0 ? n : null;

    private (int, object) Handle(string? action, JsonElement body, string? authorization)
    {
        if (action == "usage")
        {
            if (Text(body, "installationId") is not string installation || Number(body, "starts") is not long starts) return (400, Error("installationId and starts are required."));
            usage[installation] = starts;
            return (200, new { ok = true });
        }
        if (action == "register")
        {
            if (Text(body, "fingerprint") is not string fingerprint || Text(body, "secret") is not string secret) return (400, Error("fingerprint and secret are required."));
            if (!byFingerprint.TryGetValue(fingerprint, out var d)) byId[(d = byFingerprint[fingerprint] = new Device { Id = Guid.NewGuid().ToString("N") }).Id] = d;
            d.Secret = secret;
            return (200, new { deviceId = d.Id });
        }
        if (Text(body, "deviceId") is not string id || !byId.TryGetValue(id, out var device) || authorization != "Bearer " + device.Secret) return (401, Error("Unauthorized."));
        string? reservation = Text(body, "reservation");
        switch (action)
        {
            case "status": return (200, new { paid = paidUntil > DateTimeOffset.UtcNow.ToUnixTimeSeconds(), expiresUtc = paidUntil, remaining = device.Remaining });
            case "pair": return (200, new { code = Convert.ToBase64String(Guid.NewGuid().ToByteArray(), 0, 6).ToUpperInvariant().Replace('+', 'X').Replace('/', 'Y') });
            case "reserve":
                if (reservation == null) return (400, Error("reservation is required."));
                if (device.Remaining <= 0) return (403, Error("Your 30-element trial is complete."));
                device.Reserved.Add(reservation);
                return (200, new { quota = device.Remaining });
            case "finish":
                if (reservation == null || Number(body, "actual") is not long actual) return (400, Error("reservation and actual are required."));
                if (!device.Reserved.Contains(reservation)) return (400, Error("Unknown reservation."));
                // Once per reservation: a repeated finish is accepted and changes nothing.
                if (device.Finished.Add(reservation)) device.Remaining = (int)Math.Max(0, device.Remaining - actual);
                return (200, new { remaining = device.Remaining });
            default: return (404, Error("Unknown action."));
        }
    }
}
