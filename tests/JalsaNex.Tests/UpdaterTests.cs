/*
 * Tests manifest signature checks, file-list parsing, applying a staged update and delta download
 * for the updater, using a throwaway RSA key and an in-memory HTTP handler. The Manifest and
 * FilesList helpers build signed inputs, and the public half of the key goes to the code under
 * test as XML. Each test instance gets its own temp folder, created at construction and deleted in
 * Dispose; Dir makes named subfolders inside it. The delta tests share one fake server that
 * answers by exact URL and records every request.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using JalsaNex;
using Xunit;

public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// Static, so one key pair serves every test, and signatures made by Sign verify against
    /// Key.ToXmlString(false).
    /// </summary>
    static readonly RSA Key = RSA.Create(2048);
    const string FilesUrl = "https://updates.test/2.0.0/files.txt";
    readonly string _tmp = Directory.CreateTempSubdirectory("upd").FullName;

    public void Dispose() => Directory.Delete(_tmp, true);

    static string Sha256Hex(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

    static string Sign(string payload) =>
        Convert.ToBase64String(Key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

    /// <summary>
    /// The main block is signed as written. The delta payload is signed with its own version line,
    /// but only the lines after that first newline are appended, so that version line appears in
    /// the text just once. When filesSha is null the manifest has no delta fields at all.
    /// </summary>
    static string Manifest(string setupSha, string filesSha)
    {
        string main = "version=2.0.0\nurl=https://updates.test/setup.exe\nsha256=" + setupSha;
        string delta = "version=2.0.0\nfiles=" + FilesUrl + "\nfiles_sha256=" + filesSha;
        return main + "\nsignature=" + Sign(main) + "\n" + (filesSha == null ? ""
            : delta.Substring(delta.IndexOf('\n') + 1) + "\nfiles_signature=" + Sign(delta) + "\n");
    }

    /// <summary>
    /// Each line is lowercase hex SHA-256, a tab, the byte length, a tab, the path and a newline;
    /// for example, ("a.dll", "A") gives the hash of "A", then 1, then a.dll.
    /// </summary>
    static byte[] FilesList(params (string path, byte[] data)[] files) =>
        Encoding.UTF8.GetBytes(string.Concat(files.Select(f => Sha256Hex(f.data) + "\t" + f.data.Length + "\t" + f.path + "\n")));

    static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s);

    string Dir(string name) => Directory.CreateDirectory(Path.Combine(_tmp, name)).FullName;

    /// <summary>
    /// Returns 200 with the stored bytes when the absolute URL matches a key exactly, and 404
    /// otherwise; Asked records misses too.
    /// </summary>
    sealed class Server(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        public readonly List<string> Asked = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Asked.Add(request.RequestUri.AbsoluteUri);
            return Task.FromResult(files.TryGetValue(request.RequestUri.AbsoluteUri, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    [Fact]
    public void SignedManifestIsAccepted()
    {
        var info = Updater.ParseAndVerify(Manifest(new string('a', 64), new string('b', 64)), Key.ToXmlString(false), out var error);
        Assert.Null(error);
        Assert.Equal(new Version(2, 0, 0), info.Version);
        Assert.True(info.HasDelta);
        Assert.Equal(FilesUrl, info.FilesUrl);
    }

    /// <summary>
    /// Each case edits the manifest after signing. The cases change the signed version, downgrade
    /// the scheme, rename the files_signature key, and alter the signed files hash. The expected
    /// text shows which check reports each edit.
    /// </summary>
    [Theory]
    [InlineData("version=2.0.0\nurl", "version=2.0.1\nurl", "Подпись манифеста не сошлась — файл не от издателя.")]
    [InlineData("url=https:", "url=http:", "Манифест указывает не-HTTPS адрес загрузки.")]
    [InlineData("files_signature=", "x_signature=", "Дельта-поля манифеста неполны.")]
    [InlineData("files_sha256=b", "files_sha256=c", "Подпись дельта-полей не сошлась — файл не от издателя.")]
    public void ManifestChangedAfterSigningIsRefused(string from, string to, string expected)
    {
        var text = Manifest(new string('a', 64), new string('b', 64)).Replace(from, to);
        Assert.Null(Updater.ParseAndVerify(text, Key.ToXmlString(false), out var error));
        Assert.Equal(expected, error);
    }

    [Fact]
    public void FileListMustMatchItsHashAndStayInTheFolder()
    {
        var list = FilesList(("a.dll", Utf8("A")));
        // The list is well formed, but the expected hash is that of other bytes, so it is refused
        // on the hash.
        Assert.Null(Updater.ParseFilesManifest(list, Sha256Hex(Utf8("other")), out var error));
        Assert.Equal("Список файлов не совпадает с подписанным манифестом.", error);

        var escaping = FilesList(("../evil.dll", Utf8("A")));
        // Hashing the list itself passes the hash check, so the refusal comes from the ../ path.
        Assert.Null(Updater.ParseFilesManifest(escaping, Sha256Hex(escaping), out error));
        Assert.Equal("Недопустимый путь в списке файлов: ../evil.dll", error);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void StagedSetupStartsOnlyWithItsSignedHash(bool rightHash)
    {
        var cur = Dir("cur");
        var setup = Utf8("setup bytes");
        File.WriteAllBytes(Path.Combine(cur, "setup.exe"), setup);
        // Passing null leaves out the delta fields, so only the setup hash is checked.
        File.WriteAllText(Path.Combine(cur, "manifest.txt"), Manifest(Sha256Hex(rightHash ? setup : Utf8("else")), null));
        string started = null;

        // Both predicates return true, so the hash alone changes between cases; the last callback
        // captures the path it is asked to start.
        var outcome = AutoUpdate.ApplyStaged(_tmp, Dir("app"), new Version(1, 0, 0), Key.ToXmlString(false),
            _ => true, () => true, p => started = p, out var version);

        // The version is reported even when the setup is refused.
        Assert.Equal(new Version(2, 0, 0), version);
        Assert.Equal(rightHash ? AutoApply.ExitSetup : AutoApply.Broken, outcome);
        Assert.Equal(rightHash ? Path.Combine(cur, "setup.exe") : null, started);
    }

    [Fact]
    public void StagedDeltaThatFailsItsProbeIsRolledBack()
    {
        var app = Dir("app");
        File.WriteAllText(Path.Combine(app, "a.dll"), "old");
        var cur = Dir("cur");
        var stage = Directory.CreateDirectory(Path.Combine(cur, "stage")).FullName;
        File.WriteAllText(Path.Combine(stage, "a.dll"), "new");
        var list = FilesList(("a.dll", Utf8("new")));
        File.WriteAllBytes(Path.Combine(cur, "files.txt"), list);
        // The main sha256 is a dummy because this manifest also carries delta fields, signed over
        // the real list.
        File.WriteAllText(Path.Combine(cur, "manifest.txt"), Manifest(new string('a', 64), Sha256Hex(list)));

        // The first callback now returns false. The test expects the old a.dll back and no
        // leftover files in the app folder.
        var outcome = AutoUpdate.ApplyStaged(_tmp, app, new Version(1, 0, 0), Key.ToXmlString(false),
            _ => false, () => true, null, out _);

        Assert.Equal(AutoApply.RolledBack, outcome);
        Assert.Equal("old", File.ReadAllText(Path.Combine(app, "a.dll")));
        Assert.Single(Directory.GetFiles(app));
    }

    (Server server, UpdateInfo info) DeltaServer(byte[] servedA)
    {
        // a.dll differs from its listed "A2", b.dll matches, and sub/c.dll is missing, so only
        // a.dll and sub/c.dll should need fetching. servedA lets a test serve wrong bytes for
        // a.dll.
        var app = Dir("app");
        File.WriteAllText(Path.Combine(app, "a.dll"), "A1");
        File.WriteAllText(Path.Combine(app, "b.dll"), "B");
        var list = FilesList(("a.dll", Utf8("A2")), ("b.dll", Utf8("B")), ("sub/c.dll", Utf8("C")));
        var server = new Server(new()
        {
            [FilesUrl] = list,
            ["https://updates.test/2.0.0/a.dll"] = servedA,
            ["https://updates.test/2.0.0/b.dll"] = Utf8("B"),
            ["https://updates.test/2.0.0/sub/c.dll"] = Utf8("C"),
        });
        return (server, Updater.ParseAndVerify(Manifest(new string('a', 64), Sha256Hex(list)), Key.ToXmlString(false), out _));
    }

    [Fact]
    public void DeltaDownloadsOnlyChangedFiles()
    {
        var (server, info) = DeltaServer(Utf8("A2"));
        var entries = new List<UpdateFileEntry>();

        var error = Updater.DownloadDelta(new HttpClient(server), info, Path.Combine(_tmp, "app"), () => Dir("stage"),
            entries, out var stage, out var raw);

        Assert.Null(error);
        // Only the changed entries remain, in list order, with forward-slash paths.
        Assert.Equal(new[] { "a.dll", "sub/c.dll" }, entries.Select(e => e.Path));
        Assert.Equal("A2", File.ReadAllText(Path.Combine(stage, "a.dll")));
        Assert.Equal("C", File.ReadAllText(Path.Combine(stage, "sub", "c.dll")));
        Assert.False(File.Exists(Path.Combine(stage, "b.dll")));
        // A file whose local copy matches the list is never requested.
        Assert.DoesNotContain("https://updates.test/2.0.0/b.dll", server.Asked);
        Assert.NotNull(raw);
    }

    [Fact]
    public void DeltaPartWithWrongHashIsRefused()
    {
        // "AX" does not hash to the listed "A2".
        var (server, info) = DeltaServer(Utf8("AX"));

        var error = Updater.DownloadDelta(new HttpClient(server), info, Path.Combine(_tmp, "app"), () => Dir("stage"),
            new List<UpdateFileEntry>(), out var stage, out _);

        Assert.Equal("Хеш части «a.dll» не совпал — установка отменена.", error);
        // The stage path is still returned when a part is refused.
        Assert.Equal(Path.Combine(_tmp, "stage"), stage);
    }

    [Fact]
    public void StatusLineShowsStagedFailedAndUpToDate()
    {
        var v = new Version(1, 0, 0, 0);
        var now = DateTime.Now;
        Assert.Equal("Найдена 2.0.0 — установится при следующем запуске",
            AutoUpdate.StatusLine(new AutoState { Enabled = true, Status = "staged", Version = "2.0.0" }, v, now));
        Assert.Equal("Не удалось проверить — сеть недоступна",
            AutoUpdate.StatusLine(new AutoState { Enabled = true, Status = "checkfail", Detail = "сеть недоступна" }, v, now));
        // Checked is stored as a UTC round-trip string and shown as local HH:mm, and the four-part
        // version is shown with three parts.
        Assert.Equal("Версия 1.0.0 · проверено в " + now.ToString("HH:mm"),
            AutoUpdate.StatusLine(new AutoState { Enabled = true, Status = "uptodate", Checked = now.ToUniversalTime().ToString("o") }, v, now));
    }
}
