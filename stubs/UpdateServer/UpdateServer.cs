// Stand-in for the Auren Online update server, a static file host that can't be had here.
// It publishes a game folder as one release signed with the stand-in's own key (release-key.xml)
// and serves it from memory on loopback: /latest.json, /chunks/<sha256> and /discovery.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

public class ReleaseFile
{
    public string path;
    public long size;
    public string sha256;
    public List<string> chunks = new List<string>();
}

public class Release
{
    public int format = 1;
    public string version;
    public long release_id;
    public int chunk_size = UpdateServer.ChunkSize;
    public string entrypoint = "AurenOnline.exe";
    public List<ReleaseFile> files = new List<ReleaseFile>();
}

public class UpdateServer : IDisposable
{
    public const int ChunkSize = 65536;
    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };
    private readonly HttpListener listener = new HttpListener();

    // What is served, by path below the server's URL: "latest.json", "discovery", "chunks/<sha256>".
    public readonly ConcurrentDictionary<string, byte[]> Served = new ConcurrentDictionary<string, byte[]>();
    public readonly string Url;

    public UpdateServer(int port)
    {
        Url = "http://127.0.0.1:" + port + "/";
        Served["discovery"] = JsonSerializer.SerializeToUtf8Bytes(new { update_url = Url });
        listener.Prefixes.Add(Url);
        listener.Start();
        Task.Run(Listen);
    }

    // Serves every file under gameFolder as one signed release and returns its manifest.
    public Release Publish(string gameFolder, string version, long releaseId)
    {
        var release = new Release { version = version, release_id = releaseId };
        foreach (var file in Directory.GetFiles(gameFolder, "*", SearchOption.AllDirectories).OrderBy(name => name, StringComparer.Ordinal))
        {
            var bytes = File.ReadAllBytes(file);
            var entry = new ReleaseFile { path = Path.GetRelativePath(gameFolder, file).Replace('\\', '/'), size = bytes.Length, sha256 = Digest(bytes) };
            for (var offset = 0; offset < bytes.Length; offset += ChunkSize)
            {
                var chunk = bytes.AsSpan(offset, Math.Min(ChunkSize, bytes.Length - offset)).ToArray();
                entry.chunks.Add(Digest(chunk));
                Served["chunks/" + entry.chunks[^1]] = chunk;
            }
            release.files.Add(entry);
        }
        Sign(release);
        return release;
    }

    // Serves the manifest as latest.json, signed with the stand-in's private key.
    public void Sign(Release release)
    {
        var manifest = JsonSerializer.SerializeToUtf8Bytes(release, Options);
        using var rsa = RSA.Create();
        rsa.FromXmlString(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "release-key.xml")));
        var signature = rsa.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        Served["latest.json"] = JsonSerializer.SerializeToUtf8Bytes(new { manifest = Convert.ToBase64String(manifest), signature = Convert.ToBase64String(signature) });
    }

    public static string Digest(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    private async Task Listen()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (!listener.IsListening) { return; }
            using var response = context.Response;
            if (Served.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out var body))
                await response.OutputStream.WriteAsync(body);
            else
                response.StatusCode = 404;
        }
    }

    public void Dispose() => listener.Close();
}
