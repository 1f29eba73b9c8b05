/*
 * Exercises the product image FTP sync, its cloud image browser and the POS catalogue snapshot
 * worker. They run against a real MySQL server, an FTP server reached over TLS with credentials
 * from the environment, and ERP files from AgentFixture. Two tests run the built agent as a
 * process from a written appsettings.json, and the rest call the services directly. PrepareAsync
 * gives each image test its own ERP, a POS database already filled by the master data sync, three
 * local image files and a new remote folder, so remote listings hold only that test's uploads.
 */
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Zenvitor.SyncAgent.Configuration;
using Zenvitor.SyncAgent.Data;
using Zenvitor.SyncAgent.Models;
using Zenvitor.SyncAgent.Services;
using static Zenvitor.SyncAgent.Tests.AgentFixture;

#pragma warning disable SYSLIB0014 // FtpWebRequest, as the agent itself uses it.

namespace Zenvitor.SyncAgent.Tests;

/// <summary>
/// Product images against the FTP server named by SyncAgent__ProductImageFtpSync__Host, Port (21 if
/// unset), Username and Password (a real one on loopback, TLS required), and the POS catalogue
/// snapshot worker.
/// </summary>
public sealed class ImageAndCatalogTests
{
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// Being a static field, a non-numeric port makes int.Parse fail for every test in the class.
    /// </summary>
    private static readonly int FtpPort = int.Parse(Environment.GetEnvironmentVariable("SyncAgent__ProductImageFtpSync__Port") ?? "21");

    [Fact]
    public async Task TheCycleUploadsImagesNamedAfterErpProductsSetsThemInThePosAndThenSendsNothing()
    {
        var (erp, pos, images, remote) = await PrepareAsync();
        var folder = NewFolder();
        // With $$, interpolations take double braces and single braces stay JSON; RunOnce lets
        // each agent process end after one cycle so RunAgent returns.
        File.WriteAllText(Path.Combine(folder, "appsettings.json"), $$"""
            { "SyncAgent": { "CompanyId": "{{CompanyId}}", "DryRun": false, "RunOnce": true, "EnableReservationSync": false, "RunProductImageFtpSyncInCycle": true,
              "ProductImageFtpSync": { "Enabled": true, "LocalDirectory": "{{images}}", "Extensions": [ ".png", ".jpg" ], "UpdateProductImageField": true,
                "CacheFilePath": "{{Path.Combine(folder, "cache.json")}}", "MaxFilesPerRun": 100 } } }
            """);
        // The FTP host, user and password reach the child by inheriting this process's
        // environment.
        var environment = new Dictionary<string, string>
        {
            ["SyncAgent__Databases__PosWeb__ConnectionString"] = pos,
            ["SyncAgent__Databases__Erp__Provider"] = "Odbc",
            ["SyncAgent__Databases__Erp__ConnectionString"] = ErpConnectionString(erp),
            ["SyncAgent__ProductImageFtpSync__RemoteDirectory"] = remote
        };

        // The first run uploads the two files named after ERP products, since OUTRO matches none.
        // The second finds both unchanged through the cache file in the settings folder.
        var first = RunAgent(folder, environment);
        var second = RunAgent(folder, environment);
        // Moving CAF.png's write time a minute ahead marks it changed, so the third run does
        // connect, and the wrong password draws the server's 530 refusal.
        File.SetLastWriteTimeUtc(Path.Combine(images, "CAF.png"), DateTime.UtcNow.AddMinutes(1));
        environment["SyncAgent__ProductImageFtpSync__Password"] = "wrong";
        var refused = RunAgent(folder, environment);

        Assert.Contains("Uploaded/updated=2; Skipped/errors=0", first.Output);
        // Remote and POS names are the company id, a dash and the product code, and IMP.jpg is
        // expected as 500123456-1-IMP.png.
        Assert.Equal(new[] { "500123456-1-CAF.png", "500123456-1-IMP.png" }, List(remote));
        Assert.Equal("500123456-1-CAF.png|500123456-1-IMP.png", await PosAsync(pos, "SELECT imagem FROM produtos WHERE imagem IS NOT NULL ORDER BY codigo"));
        Assert.Contains("no changed article images. Unchanged=2.", second.Output);
        // The refused login is counted as one error, yet the agent still exits with 0.
        Assert.Equal(0, refused.ExitCode);
        Assert.Contains("(530)", refused.Output);
        Assert.Contains("Uploaded/updated=0; Skipped/errors=1", refused.Output);
    }

    [Fact]
    public async Task ADryRunSendsNothingAndMaxFilesPerRunHoldsTheRestForTheNextRun()
    {
        var (erp, pos, images, remote) = await PrepareAsync();
        // All three services share this cache file, which carries progress from one run to the
        // next.
        var cache = Path.Combine(NewFolder(), "cache.json");

        // The dry run counts both images but uploads nothing and, since the later runs still
        // upload both, caches nothing either.
        var dry = await Service(erp, pos, images, remote, cache, dryRun: true, maxFiles: 100).SyncAsync(None);
        Assert.Equal(new SyncEntityResult(0, 2, 0), dry);
        Assert.Empty(List(remote));

        // With MaxFilesPerRun 1 each run takes one image; the second run sends the one the first
        // held back, leaving two remote files.
        var capped = await Service(erp, pos, images, remote, cache, dryRun: false, maxFiles: 1).SyncAsync(None);
        var rest = await Service(erp, pos, images, remote, cache, dryRun: false, maxFiles: 1).SyncAsync(None);
        Assert.Equal(new SyncEntityResult(0, 1, 0), capped);
        Assert.Equal(new SyncEntityResult(0, 1, 0), rest);
        Assert.Equal(2, List(remote).Count);
    }

    [Fact]
    public async Task RecoveryDownloadsTheImagesIntoAnEmptyFolderAndThenFindsThemThere()
    {
        var (erp, pos, images, remote) = await PrepareAsync();
        await Service(erp, pos, images, remote, Path.Combine(NewFolder(), "cache.json"), dryRun: false, maxFiles: 100).SyncAsync(None);
        var empty = NewFolder();

        // The restoring service has an empty local folder and its own cache, while the remote
        // folder was filled by the line above.
        var restore = Service(erp, pos, empty, remote, Path.Combine(NewFolder(), "cache.json"), dryRun: false, maxFiles: 100);
        var first = await restore.DownloadAsync(None);
        var second = await restore.DownloadAsync(None);

        // The first download fetches both files; the second finds them already present and reports
        // them in the last count.
        Assert.Equal(new SyncEntityResult(2, 0, 0), first);
        Assert.Equal(new SyncEntityResult(0, 0, 2), second);
        // The IMP.jpg upload comes back as IMP.png with identical bytes.
        Assert.Equal(File.ReadAllBytes(Path.Combine(images, "IMP.jpg")), File.ReadAllBytes(Path.Combine(empty, "IMP.png")));
    }

    [Fact]
    public async Task BrowsingListsSubFoldersAsTokensAndDownloadsAPageOfImages()
    {
        var (erp, pos, images, remote) = await PrepareAsync();
        // A subfolder with three files of the configured extensions and one text file, which is
        // not counted among the three images.
        Ftp(remote + "/fotos", WebRequestMethods.Ftp.MakeDirectory);
        foreach (var name in new[] { "a.png", "b.jpg", "c.png", "notes.txt" })
            Ftp(remote + "/fotos/" + name, WebRequestMethods.Ftp.UploadFile, File.ReadAllBytes(Path.Combine(images, "CAF.png")));
        var browser = new CloudProductImageBrowserService(FtpOptions(erp, pos, images, remote, "", false, 100));

        // The remote folder's top level holds only the subfolder, so it lists one folder token and
        // no images.
        var top = await browser.BrowseAsync(null, 1, 10, None);
        var folder = Assert.Single(top.Folders);
        // Page 9 of size 2 is past the end: three images make two pages, and the answer is page 2
        // with the one remaining image.
        var lastPage = await browser.BrowseAsync(folder.Token, 9, 2, None);

        Assert.Equal(0, top.TotalImages);
        Assert.Equal((2, 3), (lastPage.Page, lastPage.TotalImages));
        var image = Assert.Single(lastPage.Images);
        Assert.Equal(File.ReadAllBytes(Path.Combine(images, "CAF.png")), File.ReadAllBytes(image.LocalPath));
        // A token not produced by browsing is refused with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => browser.BrowseAsync("Li4", 1, 10, None));
    }

    [Fact]
    public async Task TheSnapshotWorkerPublishesTheCatalogueKeepsItWhenEmptyAndYieldsToAnotherPublisher()
    {
        var erp = CreateErp(ErpData);
        var images = NewFolder();
        // Only CAF gets an image file, so the snapshot should hold that file's full path.
        File.WriteAllBytes(Path.Combine(images, "CAF.png"), new byte[] { 1, 2, 3 });
        var directory = NewFolder();
        var folder = NewFolder();
        File.WriteAllText(Path.Combine(folder, "appsettings.json"), $$"""
            { "SyncAgent": { "CompanyId": "{{CompanyId}}", "RunOnce": true, "EnableReservationSync": false,
              "Databases": { "Erp": { "Provider": "Odbc", "ConnectionString": "{{ErpConnectionString(erp)}}" } },
              "ProductImageFtpSync": { "LocalDirectory": "{{images}}" },
              "PosCatalog": { "Enabled": true, "Directory": "{{directory}}", "IntervalSeconds": 30 } } }
            """);
        // With the POS connection string empty, the snapshot runs are still expected to succeed.
        var environment = new Dictionary<string, string> { ["SyncAgent__Databases__PosWeb__ConnectionString"] = "" };
        // PosCatalogSnapshotStore.Key keeps the digits and dash of 500123456-1 and appends
        // warehouse 0, giving catalog-500123456-1-0.json.
        var snapshot = Path.Combine(directory, "catalog-500123456-1-0.json");

        var published = RunAgent(folder, environment);
        var written = File.ReadAllText(snapshot);
        // With no active product left, the next export is empty and must leave the earlier file as
        // it was, which the equality check compares.
        Sqlite(erp, "UPDATE ARTIGO SET ACTIVO = 0");
        var empty = RunAgent(folder, environment);
        string busy;
        // Holding the publisher lock open with FileShare.None plays another publisher of this
        // company and warehouse, and the third run must yield to it.
        using (new FileStream(Path.Combine(directory, "publisher-500123456-1-0.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            busy = RunAgent(folder, environment).Output;

        Assert.Contains("Catálogo POS publicado. Empresa=500123456-1; Armazém=0", published.Output);
        Assert.Contains("\"Code\": \"IMP\"", written);
        Assert.Contains(Path.Combine(images, "CAF.png"), written);
        Assert.Contains("Catálogo POS vazio", empty.Output);
        Assert.Equal(written, File.ReadAllText(snapshot));
        Assert.Contains("já existe outro publicador desta empresa", busy);
    }

    /// <summary>
    /// The ERP and POS web data already synced, three image files (two named after ERP products)
    /// and a fresh folder on the FTP server.
    /// </summary>
    private static async Task<(string Erp, string Pos, string Images, string Remote)> PrepareAsync()
    {
        var erp = CreateErp(ErpData);
        var pos = await CreatePosDatabaseAsync();
        var options = Options(erp, pos);
        // The ERP-to-POS master data sync runs first, so the POS products CAF and IMP exist for
        // the image field updates.
        await new MasterDataSyncService(NullLogger<MasterDataSyncService>.Instance, options, new ErpMasterDataRepository(options), new PosWebRepository(options)).SyncErpToPosAsync(None);
        var images = NewFolder();
        // The three files have different contents, so byte comparisons tell them apart, and OUTRO
        // names no ERP product.
        File.WriteAllBytes(Path.Combine(images, "CAF.png"), new byte[] { 137, 80, 78, 71, 1 });
        File.WriteAllBytes(Path.Combine(images, "IMP.jpg"), new byte[] { 255, 216, 255, 2 });
        File.WriteAllBytes(Path.Combine(images, "OUTRO.png"), new byte[] { 137, 80, 78, 71, 3 });
        // A new remote folder for each test, "t" plus 10 hex digits, created on the server before
        // use.
        var remote = "t" + Guid.NewGuid().ToString("N")[..10];
        Ftp(remote, WebRequestMethods.Ftp.MakeDirectory);
        return (erp, pos, images, remote);
    }

    private static IOptions<SyncAgentOptions> FtpOptions(string erp, string pos, string images, string remote, string cache, bool dryRun, int maxFiles)
    {
        var options = Options(erp, pos, dryRun);
        // The whole FTP section is replaced, and an unset host, user or password becomes an empty
        // string.
        options.Value.ProductImageFtpSync = new ProductImageFtpSyncOptions
        {
            Enabled = true,
            Host = Environment.GetEnvironmentVariable("SyncAgent__ProductImageFtpSync__Host") ?? "",
            Port = FtpPort,
            Username = Environment.GetEnvironmentVariable("SyncAgent__ProductImageFtpSync__Username") ?? "",
            Password = Environment.GetEnvironmentVariable("SyncAgent__ProductImageFtpSync__Password") ?? "",
            RemoteDirectory = remote,
            LocalDirectory = images,
            Extensions = new[] { ".png", ".jpg" },
            CacheFilePath = cache,
            MaxFilesPerRun = maxFiles,
            UpdateProductImageField = true
        };
        return options;
    }

    private static ProductImageFtpSyncService Service(string erp, string pos, string images, string remote, string cache, bool dryRun, int maxFiles)
    {
        var options = FtpOptions(erp, pos, images, remote, cache, dryRun, maxFiles);
        return new ProductImageFtpSyncService(NullLogger<ProductImageFtpSyncService>.Instance, options, new ErpMasterDataRepository(options), new PosWebRepository(options));
    }

    /// <summary>
    /// Each name is cut to its last segment and the names are sorted, so assertions don't depend on
    /// how the server prefixes or orders them.
    /// </summary>
    private static List<string> List(string remote) =>
        Ftp(remote, WebRequestMethods.Ftp.ListDirectory).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(name => Path.GetFileName(name)).Order().ToList();

    private static string Ftp(string path, string method, byte[]? upload = null)
    {
        var request = (FtpWebRequest)WebRequest.Create(new UriBuilder("ftp", Environment.GetEnvironmentVariable("SyncAgent__ProductImageFtpSync__Host"), FtpPort, path + (method == WebRequestMethods.Ftp.ListDirectory ? "/" : "")).Uri);
        request.Method = method;
        request.EnableSsl = true;
        request.Credentials = new NetworkCredential(
            Environment.GetEnvironmentVariable("SyncAgent__ProductImageFtpSync__Username"),
            Environment.GetEnvironmentVariable("SyncAgent__ProductImageFtpSync__Password"));
        // The asynchronous calls, as the agent makes them: .NET 10's synchronous ones mishandle TLS.
        if (upload is not null)
        {
            using var stream = request.GetRequestStreamAsync().GetAwaiter().GetResult();
            stream.Write(upload);
        }

        // The body is the listing for ListDirectory and is read to the end for other commands; an
        // FTP error reply surfaces as an exception from this call.
        using var response = request.GetResponseAsync().GetAwaiter().GetResult();
        using var reader = new StreamReader(response.GetResponseStream());
        return reader.ReadToEnd();
    }
}
