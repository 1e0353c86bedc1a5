/*
 * Each test builds a release folder with Folder, publishes it on the in-process UpdateServer, runs
 * the launcher with Run and compares Snapshot of the release with the game folder. Publish must
 * come before Run, since the launcher fetches latest.json and chunks from that server during the
 * run. Results are read back from the updater's state files under .auren-updater: installed.json,
 * last-update.json, last-error.txt and journal.json. The constructor copies the launcher and
 * writes its config, and Dispose stops the server and deletes the whole temporary tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

// Each test lays out a launcher folder of its own, serves releases from an in-process stand-in
// update server and runs the Debug AurenLauncher.exe under Mono as a separate process.
public class LauncherTests : IDisposable
{
    /// <summary>
    /// Sizes are built from the server's chunk size so files cross chunk boundaries; 2 * Chunk +
    /// 5000 is 136072 bytes, which gives two full chunks and one of 5000 bytes.
    /// </summary>
    private const int Chunk = UpdateServer.ChunkSize;
    private static readonly string Repository = FindRepository();
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temporary launcher
    /// folder.
    /// </summary>
    private readonly string launcher = Directory.CreateTempSubdirectory("auren-").FullName;
    /// <summary>
    /// The server starts listening in its constructor, so it is already up when the constructor
    /// body writes its URL into the config.
    /// </summary>
    private readonly UpdateServer server = new UpdateServer(FreePort());
    /// <summary>
    /// The fixed seed makes file contents repeat from run to run; Bytes and the data.win edit draw
    /// from it in call order.
    /// </summary>
    private readonly Random random = new Random(7);

    public LauncherTests()
    {
        // Needs the Debug net48 build of the launcher to exist in the repository before the tests
        // run.
        File.Copy(Path.Combine(Repository, "src/bin/Debug/net48/AurenLauncher.exe"), Path.Combine(launcher, "AurenLauncher.exe"));
        // Points the launcher straight at the server, with no discovery document.
        WriteConfig(server.Url, null);
    }

    public void Dispose()
    {
        server.Dispose();
        // Recursive delete removes the launcher, the release folder and every game folder created
        // under it.
        Directory.Delete(launcher, true);
    }

    /// <summary>
    /// The game folder the launcher is expected to use when no jogo folder holds the game.
    /// </summary>
    private string Game => Path.Combine(launcher, "runtime");
    private string State(string name) => Path.Combine(Game, ".auren-updater", name);

    [Fact]
    public void UpdateOnlyInstallsTheReleaseByteForByte()
    {
        var release = Folder(("AurenOnline.exe", 3000), ("data.win", 2 * Chunk + 5000), ("maps/town.map", 700));

        server.Publish(release, "1.0", 1);

        Assert.Equal(0, Run("--update-only"));
        Assert.Equal(Snapshot(release), Snapshot(Game));
        // The installed record must match the served envelope byte for byte, signature included.
        Assert.Equal(server.Served["latest.json"], File.ReadAllBytes(State("installed.json")));
        var stats = Stats();
        // A fresh install downloads every byte, 3000 + 136072 + 700 = 139772, and reuses none.
        Assert.Equal(3000 + 2 * Chunk + 5000 + 700, stats.GetProperty("downloaded_bytes").GetInt64());
        Assert.Equal(0, stats.GetProperty("reused_bytes").GetInt64());
    }

    [Fact]
    public void SecondReleaseDownloadsOnlyWhatChanged()
    {
        // 3 * Chunk + 100 = 196708 bytes, so data.win has four chunks.
        var release = Folder(("AurenOnline.exe", 3000), ("data.win", 3 * Chunk + 100), ("old.txt", 50));
        server.Publish(release, "1.0", 1);
        Assert.Equal(0, Run("--update-only"));
        var data = File.ReadAllBytes(Path.Combine(release, "data.win"));
        // Only the second chunk (offset 65536, length 65536) changes, so chunks 0, 2 and 3 keep
        // their digests.
        random.NextBytes(data.AsSpan(Chunk, Chunk));
        File.WriteAllBytes(Path.Combine(release, "data.win"), data);
        File.Delete(Path.Combine(release, "old.txt"));
        File.WriteAllBytes(Path.Combine(release, "new.txt"), Bytes(400));

        server.Publish(release, "2.0", 2);

        Assert.Equal(0, Run("--update-only"));
        Assert.Equal(Snapshot(release), Snapshot(Game));
        var stats = Stats();
        // Expected download is the one changed chunk plus new.txt, 65536 + 400 = 65936; the
        // unchanged AurenOnline.exe adds nothing.
        Assert.Equal(Chunk + 400, stats.GetProperty("downloaded_bytes").GetInt64());
        // Reused bytes are the three untouched data.win chunks, 196708 - 65536 = 131172;
        // AurenOnline.exe's bytes are not expected here.
        Assert.Equal(data.Length - Chunk, stats.GetProperty("reused_bytes").GetInt64());
        // Two are expected although three paths differ: data.win, new.txt and the removed old.txt.
        Assert.Equal(2, stats.GetProperty("changed_files").GetInt32());
        // Running again against the same release must change and download nothing.
        Assert.Equal(0, Run("--update-only"));
        stats = Stats();
        Assert.Equal(0, stats.GetProperty("changed_files").GetInt32());
        Assert.Equal(0, stats.GetProperty("downloaded_bytes").GetInt64());
    }

    [Fact]
    public void DiscoveryDocumentLeadsToTheUpdateServer()
    {
        var release = Folder(("AurenOnline.exe", 3000), ("data.win", 100));
        server.Publish(release, "1.0", 1);
        // With no update URL the launcher has to read update_url from the discovery document the
        // server publishes.
        WriteConfig("", server.Url + "discovery");

        Assert.Equal(0, Run("--update-only"));
        Assert.Equal(Snapshot(release), Snapshot(Game));
    }

    [Fact]
    public void InterruptedTransactionIsRolledBackOnTheNextRun()
    {
        // Builds by hand the leftovers of an interrupted install: a transaction folder whose
        // backup holds the old data.win and whose previous.json holds the old installed record.
        var transaction = Path.Combine(Game, ".auren-updater", "transaction-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(transaction, "backup"));
        File.WriteAllText(Path.Combine(transaction, "backup", "data.win"), "old data");
        File.WriteAllText(Path.Combine(transaction, "previous.json"), "old record");
        File.WriteAllText(Path.Combine(Game, "data.win"), "new data");
        File.WriteAllText(Path.Combine(Game, "added.txt"), "new file");
        File.WriteAllText(State("installed.json"), "new record");
        // The journal lists data.win as existing before, so it is restored from backup, and
        // added.txt as new, so it is deleted; installed_existed brings back previous.json.
        File.WriteAllText(State("journal.json"), JsonSerializer.Serialize(new
        {
            transaction = Path.GetFileName(transaction),
            installed_existed = true,
            operations = new[] { new { path = "data.win", existed = true }, new { path = "added.txt", existed = false } },
        }));
        // With the server down the run must fail and exit with 1, yet the rollback checked below
        // must still have happened.
        server.Dispose();

        Assert.Equal(1, Run("--update-only"));
        Assert.Equal("old data", File.ReadAllText(Path.Combine(Game, "data.win")));
        Assert.False(File.Exists(Path.Combine(Game, "added.txt")));
        Assert.Equal("old record", File.ReadAllText(State("installed.json")));
        Assert.False(File.Exists(State("journal.json")));
        Assert.False(Directory.Exists(transaction));
    }

    [Fact]
    public void WindowUpdatesThenStartsTheGame()
    {
        // Publishes the built stub game, whose AurenOnline.exe writes AurenOnline.log in its
        // working directory.
        server.Publish(Path.Combine(Repository, "stubs/AurenOnline/bin/Debug/net48"), "1.0", 1);

        // No arguments, so the launcher both updates and starts the game.
        Assert.Equal(0, Run());
        var log = Path.Combine(Game, "AurenOnline.log");
        // Polls up to 100 times at 100 ms, about 10 seconds, because the game runs as its own
        // process after the launcher exits.
        for (var wait = 0; wait < 100 && !File.Exists(log); wait++) Thread.Sleep(100);
        // The stub resolves data.win against its working directory, so this path shows it was
        // started from the game folder.
        Assert.Contains(Path.Combine(Game, "data.win"), File.ReadAllText(log));
    }

    [Theory]
    [InlineData("signature", "A assinatura da atualização é inválida.")]
    [InlineData("../x", "Caminho de atualização inválido.")]
    [InlineData("AurenLauncher.exe", "Caminho de atualização inválido.")]
    [InlineData("no data.win", "Build de jogo inválido.")]
    [InlineData("chunk", "Um bloco recebido está corrompido.")]
    [InlineData("older", "O servidor ofereceu uma versão anterior à instalada.")]
    [InlineData("http", "Endereço HTTPS de atualizações inválido.")]
    public void RefusedUpdateLeavesTheGameAsItWas(string fault, string error)
    {
        var folder = Folder(("AurenOnline.exe", 3000), ("data.win", 2 * Chunk));
        // A good install of release 5 is made first so there is a state to compare against.
        server.Publish(folder, "1.0", 5);
        Assert.Equal(0, Run("--update-only"));
        var before = Snapshot(Game);
        File.WriteAllBytes(Path.Combine(folder, "data.win"), Bytes(2 * Chunk));
        // Release 6 would be a valid update with new data.win contents; each case below then
        // breaks one part of it.
        var release = server.Publish(folder, "2.0", 6);
        switch (fault)
        {
            case "signature":
                var envelope = JsonNode.Parse(server.Served["latest.json"]);
                var signature = Convert.FromBase64String((string)envelope["signature"]);
                // Flips the lowest bit of the first signature byte while the manifest stays the
                // same.
                signature[0] ^= 1;
                envelope["signature"] = Convert.ToBase64String(signature);
                server.Served["latest.json"] = JsonSerializer.SerializeToUtf8Bytes(envelope);
                break;
            case "../x":
            case "AurenLauncher.exe":
                // An empty file with no chunks, re-signed so the signature holds and only the path
                // check can refuse it.
                release.files.Add(new ReleaseFile { path = fault, size = 0, sha256 = UpdateServer.Digest(new byte[0]) });
                server.Sign(release);
                break;
            case "no data.win":
                release.files.RemoveAll(file => file.path == "data.win");
                server.Sign(release);
                break;
            case "chunk":
                // Random bytes under each chunk digest make every downloaded data.win chunk fail
                // its hash.
                foreach (var hash in release.files.Single(file => file.path == "data.win").chunks) server.Served["chunks/" + hash] = Bytes(Chunk);
                break;
            case "older":
                // Republishing replaces latest.json with release 4, lower than the installed 5.
                server.Publish(folder, "0.9", 4);
                break;
            case "http":
                // A plain http URL, with no discovery document.
                WriteConfig("http://updates.example.com/", null);
                break;
        }

        Assert.Equal(1, Run("--update-only"));
        Assert.Equal(error, File.ReadAllText(State("last-error.txt")));
        // Nothing outside the state folder may differ from the install of release 5.
        Assert.Equal(before, Snapshot(Game));
    }

    [Fact]
    public void GameAlreadyInJogoIsUpdatedThere()
    {
        // An existing jogo folder holding AurenOnline.exe must be updated in place, and no runtime
        // folder created.
        var jogo = Path.Combine(launcher, "jogo");
        Directory.CreateDirectory(jogo);
        File.WriteAllText(Path.Combine(jogo, "AurenOnline.exe"), "old game");
        var release = Folder(("AurenOnline.exe", 3000), ("data.win", 100));
        server.Publish(release, "1.0", 1);

        Assert.Equal(0, Run("--update-only"));
        Assert.Equal(Snapshot(release), Snapshot(jogo));
        Assert.False(Directory.Exists(Game));
    }

    private int Run(params string[] arguments)
    {
        // The launcher runs under mono with the launcher folder as its working directory, where
        // its config is.
        var start = new ProcessStartInfo("mono") { WorkingDirectory = launcher };
        start.ArgumentList.Add(Path.Combine(launcher, "AurenLauncher.exe"));
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start);
        // Gives the launcher 60 seconds; on timeout it is killed and -1 fails every exit code
        // assertion.
        if (process.WaitForExit(60000)) return process.ExitCode;
        process.Kill();
        return -1;
    }

    /// <summary>
    /// A null discoveryUrl is written as JSON null.
    /// </summary>
    private void WriteConfig(string updateUrl, string discoveryUrl) =>
        File.WriteAllText(Path.Combine(launcher, "launcher-config.json"), JsonSerializer.Serialize(new { update_url = updateUrl, discovery_url = discoveryUrl }));

    private JsonElement Stats() => JsonDocument.Parse(File.ReadAllText(State("last-update.json"))).RootElement;

    private byte[] Bytes(int count)
    {
        var bytes = new byte[count];
        random.NextBytes(bytes);
        return bytes;
    }

    // A release folder outside the game folders, filled with random files of the given sizes.
    private string Folder(params (string path, int size)[] files)
    {
        // Every call fills the same release folder without emptying it, so later calls add or
        // overwrite files there.
        var folder = Path.Combine(launcher, "release");
        foreach (var (path, size) in files)
        {
            // Creates parent folders for nested paths such as maps/town.map.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path)));
            File.WriteAllBytes(Path.Combine(folder, path), Bytes(size));
        }
        return folder;
    }

    // Every file under a folder but the updater's state, with its digest, one line each.
    private static string Snapshot(string folder) => string.Join("\n",
        Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(folder, file))
            .Where(path => !path.StartsWith(".auren-updater"))
            .OrderBy(path => path, StringComparer.Ordinal)
            .Select(path => path + " " + UpdateServer.Digest(File.ReadAllBytes(Path.Combine(folder, path)))));

    private static int FreePort()
    {
        // Port 0 lets the system choose a free loopback port, which is read back and released.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindRepository()
    {
        // Walks up from the test binaries to the folder holding AurenLauncher.slnx; trimming the
        // trailing slash makes GetDirectoryName return the parent rather than the same folder.
        var folder = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "AurenLauncher.slnx"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
        return folder;
    }
}
