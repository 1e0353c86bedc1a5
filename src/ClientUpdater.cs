using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

public class ClientFile
{
    public string path;
    public long size;
    public string sha256;
    public string[] chunks;
}

public class Manifest
{
    public int format;
    public string version;
    public long release_id;
    public int chunk_size;
    public string entrypoint;
    public ClientFile[] files;
}

public class Envelope
{
    public string manifest;
    public string signature;
}

public class Config
{
    public string update_url;
    public string discovery_url;
}

public class Operation
{
    public string path;
    public bool existed;
}

public class Journal
{
    public string transaction;
    public bool installed_existed;
    public Operation[] operations;
}

public class UpdateStats
{
    public string version;
    public long downloaded_bytes;
    public long reused_bytes;
    public int changed_files;
}

public class ChunkLocation
{
    public string file;
    public long offset;
    public int length;
}

public static class AurenUpdater
{
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
    private static readonly string LauncherRoot = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
    private static string ResolveGameRoot()
    {
        foreach (var name in new string[] { "runtime", "update", "jogo" })
        {
            // The trailing separator makes later StartsWith(Root) checks reject sibling folders
            // that share the same prefix.
            var candidate = Path.GetFullPath(Path.Combine(LauncherRoot, name)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (File.Exists(Path.Combine(candidate, "AurenOnline.exe"))) return candidate;
        }
        return Path.Combine(LauncherRoot, "runtime") + Path.DirectorySeparatorChar;
    }
    private static readonly string Root = ResolveGameRoot();
    private static readonly string State = Path.Combine(Root, ".auren-updater");
#if DEBUG
    // Debug builds trust the public half of the stand-in update server's key (stubs/UpdateServer/release-key.xml).
    private const string PublicKey = "<RSAKeyValue><Modulus>mcEwsEOmoWC5lNCGu+VZ18ofj3J+D5FA0dv2m1FaXG+PEDEYc6lgaUi8WusLfrlPD6OQPmw5GxNFcBFuBtC/fBKzExOeY5BBXR9yDcgZUFUWvNUzu3bfMy/tA5Aq11CGTrBJodN8OHkQc5jZpb8SVwuLjt5IKLeAtMCISJI3GV+SIQZUIP9d4YiEqtRJhxny08bHX3Oru185eBuyOGxIRjcPXRifshdLAuzv/S5TnMhWaZ2GJDsQGlnmaJaDkF4buMUkH+6VlZmek6Rx9sVZlPELEN5SkvTYCy52TK0ja9A/E2Kb0wPklafeugt7hVq76qrWlkK1eYO9KkPgtHm4MyCP4HjZihJl4yWuZDhoM2AqUYlFSaZoj/v6SYsqC8fWPUG5Ufj7HAIov0R4wx0vP7OhjdxMP0uSX/4te6SCYVIBWMm2H08yd/+mibdGgAOxpfIIMiRwhjmqQbzC7nwcljo4tRayC400pj4cjD7+BJ5cns15XczHYldRHY/jLh/V</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
#else
    private const string PublicKey = "<RSAKeyValue><Modulus>tyXvzEEGIMvr3VV22B/lZJVBBAUynj/e3+8DMPqSrCgDSkLaCIs1E6dJ8ksvHk/u6+L016o3s2Nq4niIMJc95hqr/kP7BsiIH9fCGZqXePopwHVPtrqqswJYRCcRig0E9WlBAo2NxbPdYczbU0f4tCMyjBXR9wVgbkKJjzsjWxoOXzpUrFEimt3dB8mEVOH7wcB9aI8Jj/WQcOdzWrY+45yG0p+7ujjqxu21RQMYQm4P6F0UGI7JQeBfVLXIEjz0YeM9qH/uWxntaqZ61wcbRoqg7edmI7oAUYWeKpMoDtT0rFdt5PKPIm6wjl2VUFa5QuzPk44ueZmWcH8N5lgMSFtxWJu2bZyua6Zk21oIoqXdrYwmHAbiJudASaYtddIv6ghLsSgx5KlUK/Akj7y/BuKidV/De7NugXDGiNz0ye/MX2xnCT/HbanJ9TNt1Uim8qaTWbKghUuP91Vy9f4eKMmWeqZLz/QbBUNhPUeymmaDCRaUan6snW7lQ3zipMPV</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
#endif
    private const int ChunkSize = 65536;
    private static Action<string> Status;

    private static string Digest(byte[] data)
    {
        using (var sha = SHA256.Create())
        {
            // Lowercase hex without dashes, matching the format IsHash accepts.
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }

    private static string FileDigest(string file)
    {
        using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(file))
        {
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }

    private static void Say(string text)
    {
        if (Status != null) Status(text);
    }

    private static bool IsHash(string text)
    {
        return text != null && Regex.IsMatch(text, "^[a-f0-9]{64}$");
    }

    private static string Target(string name)
    {
        if (name == null || name.Length > 240 || !Regex.IsMatch(name, @"^[a-zA-Z0-9 _./-]+$") ||
            name.Equals("AurenLauncher.exe", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("launcher-config.json", StringComparison.OrdinalIgnoreCase))
            throw new Exception("Caminho de atualização inválido.");
        foreach (var part in name.Split('/'))
        {
            // Empty segments, segments that start or end with a dot, segments with a trailing
            // space, and reserved device names are refused for every path segment.
            if (part.Length == 0 || part.StartsWith(".") || part.EndsWith(".") || part.EndsWith(" ") ||
                Regex.IsMatch(part, "^(con|prn|aux|nul|com[1-9]|lpt[1-9])(\\.|$)", RegexOptions.IgnoreCase))
                throw new Exception("Caminho de atualização inválido.");
        }
        var file = Path.GetFullPath(Path.Combine(Root, name.Replace('/', Path.DirectorySeparatorChar)));
        // The full path must stay under Root, after resolving any ".." in the combined path.
        if (!file.StartsWith(Root, StringComparison.OrdinalIgnoreCase)) throw new Exception("Arquivo fora da pasta do jogo.");
        CheckReparse(file);
        return file;
    }

    private static void CheckReparse(string file)
    {
        var current = file;
        var trimmedRoot = Root.TrimEnd(Path.DirectorySeparatorChar);
        // The loop walks from the file up to Root itself, rejecting any existing element that is a
        // reparse point.
        while (current != null && (current.StartsWith(Root, StringComparison.OrdinalIgnoreCase) || current.Equals(trimmedRoot, StringComparison.OrdinalIgnoreCase)))
        {
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new Exception("Links de arquivos não são permitidos na atualização.");
            current = Path.GetDirectoryName(current.TrimEnd(Path.DirectorySeparatorChar));
        }
    }

    private static Manifest Verify(string envelopeText)
    {
        var envelope = Json.Deserialize<Envelope>(envelopeText);
        var manifest = Convert.FromBase64String(envelope.manifest);
        using (var rsa = new RSACryptoServiceProvider())
        {
            // The imported public key is not stored in the machine key container.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(PublicKey);
            if (!rsa.VerifyData(manifest, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(envelope.signature)))
                throw new Exception("A assinatura da atualização é inválida.");
        }
        var parsed = Json.Deserialize<Manifest>(Encoding.UTF8.GetString(manifest));
        // chunk_size must equal ChunkSize, because block boundaries and reuse depend on it.
        if (parsed.format != 1 || parsed.chunk_size != ChunkSize || parsed.release_id < 1 ||
            parsed.entrypoint != "AurenOnline.exe" || parsed.files == null || parsed.files.Length > 10000)
            throw new Exception("Formato de atualização inválido.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var file in parsed.files)
        {
            Target(file.path);
            // The chunk count must equal the size divided by ChunkSize, rounded up. A 65537-byte
            // file needs 2 chunks and an empty file needs 0. The maximum size is 2 GiB per file.
            if (!paths.Add(file.path) || file.size < 0 || file.size > 2147483648L || !IsHash(file.sha256) ||
                file.chunks == null || file.chunks.Length != (file.size + ChunkSize - 1) / ChunkSize)
                throw new Exception("Lista de arquivos inválida.");
            foreach (var chunk in file.chunks) if (!IsHash(chunk)) throw new Exception("Bloco inválido.");
            total += file.size;
        }
        // The whole release is capped at 4 GiB, and it must contain both the entrypoint and
        // data.win.
        if (total > 4L * 1024 * 1024 * 1024 || !paths.Contains(parsed.entrypoint) || !paths.Contains("data.win"))
            throw new Exception("Build de jogo inválido.");
        return parsed;
    }

    private static byte[] Download(Uri url, int limit)
    {
        var request = (HttpWebRequest)WebRequest.Create(url);
        request.Timeout = 30000;
        request.ReadWriteTimeout = 30000;
        // Redirects are not followed, so only the configured host is ever contacted.
        request.AllowAutoRedirect = false;
        using (var response = (HttpWebResponse)request.GetResponse())
        using (var stream = response.GetResponseStream())
        using (var memory = new MemoryStream())
        {
            // ContentLength is -1 when unknown, so the running total below also enforces the
            // limit.
            if (response.ContentLength > limit) throw new Exception("Resposta do servidor muito grande.");
            var buffer = new byte[8192];
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (memory.Length + count > limit) throw new Exception("Resposta do servidor muito grande.");
                memory.Write(buffer, 0, count);
            }
            return memory.ToArray();
        }
    }

    private static Uri SecureUrl(string value, bool directory)
    {
        Uri url;
        // Plain http is accepted only for loopback addresses. User info, query and fragment are
        // always refused.
        if (!Uri.TryCreate(value, UriKind.Absolute, out url) || (url.Scheme != "https" && !(url.Scheme == "http" && url.IsLoopback)) ||
            url.UserInfo != "" || url.Query != "" || url.Fragment != "" || (directory && !url.AbsolutePath.EndsWith("/")))
            throw new Exception("Endereço HTTPS de atualizações inválido.");
        return url;
    }

    private static byte[] ReadChunk(Stream stream, int size)
    {
        var bytes = new byte[size];
        var total = 0;
        while (total < size)
        {
            var count = stream.Read(bytes, total, size - total);
            if (count == 0) break;
            total += count;
        }
        // A short read happens only at end of stream, which gives the smaller final chunk.
        if (total != size) Array.Resize(ref bytes, total);
        return bytes;
    }

    private static string Transaction(string name)
    {
        // Only names of the form "transaction-" plus 32 hex digits are accepted, which is the Guid
        // "N" format used in Update.
        if (!Regex.IsMatch(name ?? "", "^transaction-[a-f0-9]{32}$")) throw new Exception("Transação inválida.");
        var folder = Path.GetFullPath(Path.Combine(State, name));
        if (!folder.StartsWith(State + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Transação fora da pasta.");
        CheckReparse(folder);
        return folder;
    }

    private static void Recover()
    {
        var journalFile = Path.Combine(State, "journal.json");
        if (!File.Exists(journalFile)) return;
        var journal = Json.Deserialize<Journal>(File.ReadAllText(journalFile));
        var folder = Transaction(journal.transaction);
        Say("Restaurando atualização interrompida...");
        // Operations are undone in reverse order of how they were applied.
        for (var i = journal.operations.Length - 1; i >= 0; i--)
        {
            var operation = journal.operations[i];
            var target = Target(operation.path);
            var backup = Path.Combine(folder, "backup", operation.path);
            var ready = Path.Combine(folder, "new", operation.path);
            // A backup means the original file was moved aside. It is put back over whatever is at
            // the target now.
            if (File.Exists(backup))
            {
                if (File.Exists(target)) File.Delete(target);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Move(backup, target);
            }
            else if (!operation.existed && !File.Exists(ready) && File.Exists(target)) File.Delete(target);
        }
        var installedFile = Path.Combine(State, "installed.json");
        var previousFile = Path.Combine(folder, "previous.json");
        if (journal.installed_existed) File.Copy(previousFile, installedFile, true);
        else if (File.Exists(installedFile)) File.Delete(installedFile);
        // The journal is deleted only after every file and installed.json are restored, so an
        // interrupted recovery is simply repeated on the next run.
        File.Delete(journalFile);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    public static UpdateStats Update(Action<string> status)
    {
        Status = status;
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        CheckReparse(State);
        Directory.CreateDirectory(State);
        // FileShare.None makes a second updater instance fail here instead of running two
        // transactions at once.
        using (new FileStream(Path.Combine(State, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            // Any running game process aborts the update, since its files would be replaced.
            foreach (var process in Process.GetProcessesByName("AurenOnline"))
            {
                process.Dispose();
                throw new Exception("Feche o Auren Online antes de atualizar.");
            }
            // An interrupted previous transaction is rolled back before anything new is read or
            // planned.
            Recover();
            var config = Json.Deserialize<Config>(File.ReadAllText(Path.Combine(LauncherRoot, "launcher-config.json")));
            var first = string.IsNullOrWhiteSpace(config.update_url) ? config.discovery_url : config.update_url;
            var updateUrl = SecureUrl(first, false);
            // A URL without a trailing slash is treated as a discovery document. That document
            // must supply a directory URL ending in "/".
            if (!updateUrl.AbsolutePath.EndsWith("/"))
            {
                Say("Localizando servidor de atualizações...");
                config = Json.Deserialize<Config>(Encoding.UTF8.GetString(Download(updateUrl, 16384)));
                updateUrl = SecureUrl(config.update_url, true);
            }
            Say("Verificando atualizações...");
            var envelopeText = Encoding.UTF8.GetString(Download(new Uri(updateUrl, "latest.json"), 2 * 1024 * 1024));
            var latest = Verify(envelopeText);
            var installedFile = Path.Combine(State, "installed.json");
            // installed.json stores the signed envelope, so the local record is verified with the
            // same key as the server one.
            var installed = File.Exists(installedFile) ? Verify(File.ReadAllText(installedFile)) : null;
            // A lower release_id is rejected. An equal one is accepted and simply reconciles local
            // files.
            if (installed != null && latest.release_id < installed.release_id)
                throw new Exception("O servidor ofereceu uma versão anterior à instalada.");

            var changed = new List<ClientFile>();
            var operations = new List<Operation>();
            var expectedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var reusable = new Dictionary<string, ChunkLocation>();
            foreach (var file in latest.files)
            {
                expectedPaths.Add(file.path);
                var target = Target(file.path);
                // A file is treated as unchanged only when it exists with the exact size and
                // SHA-256. Anything else is rebuilt.
                if (!File.Exists(target) || new FileInfo(target).Length != file.size || FileDigest(target) != file.sha256)
                {
                    changed.Add(file);
                    operations.Add(new Operation { path = file.path, existed = File.Exists(target) });
                    // The old content is indexed by chunk digest before it is overwritten, so
                    // identical blocks can be copied instead of downloaded. When digests repeat,
                    // the last location wins.
                    if (File.Exists(target))
                    {
                        using (var stream = File.OpenRead(target))
                        while (stream.Position < stream.Length)
                        {
                            var start = stream.Position;
                            var bytes = ReadChunk(stream, ChunkSize);
                            reusable[Digest(bytes)] = new ChunkLocation { file = target, offset = start, length = bytes.Length };
                        }
                    }
                }
            }
            if (installed != null)
            {
                foreach (var old in installed.files)
                {
                    // Files in the old release but absent from the new one become operations with
                    // no staged file, so they are backed up and removed.
                    if (!expectedPaths.Contains(old.path) && File.Exists(Target(old.path)))
                        operations.Add(new Operation { path = old.path, existed = true });
                }
            }

            var stats = new UpdateStats { version = latest.version, changed_files = changed.Count };
            var name = "transaction-" + Guid.NewGuid().ToString("N");
            var folder = Transaction(name);
            Directory.CreateDirectory(folder);
            var committed = false;
            try
            {
                foreach (var file in changed)
                {
                    var ready = Path.Combine(folder, "new", file.path);
                    Directory.CreateDirectory(Path.GetDirectoryName(ready));
                    using (var output = File.Create(ready))
                    {
                        for (var index = 0; index < file.chunks.Length; index++)
                        {
                            var hash = file.chunks[index];
                            byte[] bytes = null;
                            ChunkLocation local;
                            if (reusable.TryGetValue(hash, out local))
                            {
                                using (var source = File.OpenRead(local.file))
                                {
                                    source.Position = local.offset;
                                    bytes = ReadChunk(source, local.length);
                                }
                            }
                            // The bytes read from a local location are hashed again before reuse.
                            // If they do not match, the chunk is downloaded instead.
                            if (bytes != null && Digest(bytes) == hash)
                            {
                                stats.reused_bytes += bytes.Length;
                            }
                            else
                            {
                                bytes = Download(new Uri(updateUrl, "chunks/" + hash), ChunkSize);
                                if (Digest(bytes) != hash) throw new Exception("Um bloco recebido está corrompido.");
                                stats.downloaded_bytes += bytes.Length;
                                var cached = Path.Combine(folder, "chunks", hash);
                                Directory.CreateDirectory(Path.GetDirectoryName(cached));
                                File.WriteAllBytes(cached, bytes);
                                // Downloaded chunks are saved in the transaction and indexed, so
                                // later files in the same update reuse them without downloading
                                // again.
                                reusable[hash] = new ChunkLocation { file = cached, offset = 0, length = bytes.Length };
                            }
                            // Every chunk is full size except the last. For example, a 100000-byte
                            // file has index 1 expected at min(65536, 100000 - 65536) = 34464
                            // bytes.
                            var expected = (int)Math.Min(ChunkSize, file.size - index * (long)ChunkSize);
                            if (bytes.Length != expected) throw new Exception("Tamanho de bloco inválido.");
                            output.Write(bytes, 0, bytes.Length);
                            Say("Atualizando " + file.path + " — baixado " + (stats.downloaded_bytes / 1024) + " KB");
                        }
                    }
                    // The assembled file is checked against the whole-file size and hash, not just
                    // per chunk.
                    if (new FileInfo(ready).Length != file.size || FileDigest(ready) != file.sha256)
                        throw new Exception("Arquivo de atualização corrompido.");
                }
                // previous.json is written before the journal, so a journal never exists without
                // the earlier installed record it may need to restore.
                if (File.Exists(installedFile)) File.Copy(installedFile, Path.Combine(folder, "previous.json"));
                // installed_existed tells Recover whether to restore previous.json or to delete
                // installed.json.
                var journal = new Journal { transaction = name, installed_existed = File.Exists(installedFile), operations = operations.ToArray() };
                File.WriteAllText(Path.Combine(State, "journal.json"), Json.Serialize(journal));
                // The journal is on disk before any game file moves, so from here a failure must
                // roll back. Setting this flag earlier would make the catch block call Recover
                // with no journal to read.
                committed = true;
                foreach (var operation in operations)
                {
                    var target = Target(operation.path);
                    var backup = Path.Combine(folder, "backup", operation.path);
                    var ready = Path.Combine(folder, "new", operation.path);
                    // Each target is moved into backup before its staged copy replaces it. Old
                    // files that have no staged copy end up only in backup, which removes them
                    // from the game folder.
                    if (File.Exists(target)) { Directory.CreateDirectory(Path.GetDirectoryName(backup)); File.Move(target, backup); }
                    if (File.Exists(ready)) { Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Move(ready, target); }
                }
                var tmp = Path.Combine(State, "installed.tmp");
                File.WriteAllText(tmp, envelopeText);
                // File.Replace swaps the new record in over the existing one. Move is used only
                // when there is nothing to replace.
                if (File.Exists(installedFile)) File.Replace(tmp, installedFile, null); else File.Move(tmp, installedFile);
                File.Delete(Path.Combine(State, "journal.json"));
                // Cleared once the journal is gone. The install is then complete, so a later
                // failure (writing last-update.json) must not trigger a rollback.
                committed = false;
                File.WriteAllText(Path.Combine(State, "last-update.json"), Json.Serialize(stats));
                Say("Versão " + latest.version + " pronta.");
                return stats;
            }
            catch
            {
                if (committed) Recover();
                throw;
            }
            finally
            {
                // The transaction folder is kept whenever a journal still exists. Recover on the
                // next run needs its backup, new and previous.json contents. Otherwise the folder
                // holds only staging data and is removed.
                if (!File.Exists(Path.Combine(State, "journal.json")) && Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }
    }

    [STAThread]
    public static int Main(string[] args)
    {
        var updateOnly = Array.IndexOf(args, "--update-only") >= 0;
        if (updateOnly)
        {
            try { Update(null); return 0; }
            catch (Exception error) { Directory.CreateDirectory(State); File.WriteAllText(Path.Combine(State, "last-error.txt"), error.Message); return 1; }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var form = new Form { Text = "Auren Online", Width = 480, Height = 150, StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
        form.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        var label = new Label { Left = 20, Top = 22, Width = 425, Height = 40, Text = "Verificando atualizações..." };
        var bar = new ProgressBar { Left = 20, Top = 70, Width = 425, Height = 16, Style = ProgressBarStyle.Marquee };
        form.Controls.Add(label); form.Controls.Add(bar);
        var busy = true;
        // The window cannot be closed while the update thread is running.
        form.FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
        form.Shown += delegate
        {
            new Thread(delegate()
            {
                try
                {
                    // Status text is marshalled to the UI thread, because Update runs on a
                    // background thread.
                    Action<string> status = delegate(string text) { form.Invoke((Action)(() => label.Text = text)); };
                    Update(status);
                    // The entrypoint goes through Target, so the same path and reparse checks
                    // apply before launch.
                    Process.Start(new ProcessStartInfo(Target("AurenOnline.exe")) { WorkingDirectory = Root, UseShellExecute = true });
                }
                catch (Exception error)
                {
                    form.Invoke((Action)(() => MessageBox.Show(form, error.Message, "Atualização não concluída", MessageBoxButtons.OK, MessageBoxIcon.Warning)));
                }
                finally { form.Invoke((Action)(() => { busy = false; form.Close(); })); }
            }) { IsBackground = true }.Start();
        };
        Application.Run(form);
        return 0;
    }
}
