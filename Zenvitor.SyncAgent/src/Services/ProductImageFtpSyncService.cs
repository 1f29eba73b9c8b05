/*
 * Keeps product images in a local folder and on an FTP server in step with the ERP's product
 * codes. SyncAsync picks one local image per product code and skips files whose name, size and
 * write time match a JSON cache entry. It uploads the rest over FTPS, optionally converting them
 * to PNG and checking them by download, and can write the image value into the product record
 * through PosWebRepository. DownloadAsync works the other way and fetches remote images for codes
 * that have no local image yet. Both passes share one cache keyed by full local path, load it at
 * the start and write it back at the end, so a downloaded image is not uploaded again on the next
 * sync.
 */
using System.Data.Odbc;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Text.Json;
using Zenvitor.SyncAgent.Configuration;
using Zenvitor.SyncAgent.Data;
using Zenvitor.SyncAgent.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Win32;

namespace Zenvitor.SyncAgent.Services;

public sealed class ProductImageFtpSyncService
{
    /// <summary>
    /// Indented output keeps the cache file readable; this single instance is reused by every
    /// SaveCache call.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    private readonly ILogger<ProductImageFtpSyncService> _logger;
    private readonly SyncAgentOptions _options;
    private readonly ErpMasterDataRepository _erp;
    private readonly PosWebRepository _posWeb;

    public ProductImageFtpSyncService(
        ILogger<ProductImageFtpSyncService> logger,
        IOptions<SyncAgentOptions> options,
        ErpMasterDataRepository erp,
        PosWebRepository posWeb)
    {
        _logger = logger;
        // The options value is read once here, so this instance does not see settings that change
        // later.
        _options = options.Value;
        _erp = erp;
        _posWeb = posWeb;
    }

    /// <summary>
    /// Returns Empty when the feature is disabled, throws without a CompanyId, and returns the
    /// Skipped value when the local folder is missing. Each candidate file is read, uploaded,
    /// optionally checked and written to the product record, and then cached. A failure on one file
    /// is logged and counted as Skipped, and the loop moves on to the next file.
    /// </summary>
    public async Task<SyncEntityResult> SyncAsync(CancellationToken cancellationToken)
    {
        var imageOptions = _options.ProductImageFtpSync;
        if (!imageOptions.Enabled)
        {
            return SyncEntityResult.Empty;
        }

        var companyId = _options.CompanyId?.Trim();
        if (string.IsNullOrWhiteSpace(companyId))
        {
            throw new InvalidOperationException("CompanyId is required for product image FTP sync.");
        }

        // The folder is resolved before the FTP settings are checked, so a missing folder ends the
        // run with a warning even when the FTP settings are incomplete.
        var localDirectory = ResolveLocalDirectory(imageOptions);
        if (string.IsNullOrWhiteSpace(localDirectory) || !Directory.Exists(localDirectory))
        {
            _logger.LogWarning("Product image FTP sync skipped. Local directory does not exist: {LocalDirectory}", localDirectory);
            return SyncValues.Skipped;
        }

        ValidateFtpOptions(imageOptions);
        var cachePath = ResolveCachePath(imageOptions);
        var cache = LoadCache(cachePath);
        var productCodes = await _erp.LoadProductCodesAsync(cancellationToken);
        // Holds at most one file per product code.
        var files = ResolveProductImageFiles(localDirectory, imageOptions, productCodes).ToList();
        if (files.Count == 0)
        {
            _logger.LogInformation("Product image FTP sync found no matching article images in {LocalDirectory}.", localDirectory);
            return SyncEntityResult.Empty;
        }

        // A file counts as changed when the cache has no entry for its full path, or when the
        // entry differs in name, length or write time. Re-saving a file gives it a new write time
        // and so a new fingerprint.
        var changedFiles = files
            .Where(file => imageOptions.ForceUpload || !IsCached(file, cache))
            .ToList();
        // With ForceUpload every image is sent and the per-run cap is ignored.
        var filesToUpload = (imageOptions.ForceUpload ? changedFiles : changedFiles.Take(imageOptions.MaxFilesPerRun)).ToList();
        // Counts every matching file left out of this run. With 40 files, 25 of them changed and
        // MaxFilesPerRun 10, 10 files are uploaded and 30 are reported as unchanged. The 15 left
        // over stay uncached and are picked up by later runs.
        var unchanged = files.Count - filesToUpload.Count;
        if (filesToUpload.Count == 0)
        {
            _logger.LogInformation("Product image FTP sync has no changed article images. Unchanged={Unchanged}.", unchanged);
            return new SyncEntityResult(0, 0, unchanged);
        }

        var result = SyncEntityResult.Empty;
        foreach (var file in filesToUpload)
        {
            // This check sits outside the try, so cancellation ends the run before SaveCache.
            // Entries added earlier in the run are then lost, and those files are uploaded again
            // next time.
            cancellationToken.ThrowIfCancellationRequested();
            var fingerprint = ImageFingerprint.From(file);
            var cacheKey = file.FullName;
            // The remote name depends only on the company and the product code, so every local
            // extension maps onto the same remote file.
            var remoteFileName = BuildRemoteFileName(imageOptions, companyId, fingerprint.ProductCode);
            var imageValue = BuildImageValue(imageOptions, remoteFileName);

            if (!imageOptions.ForceUpload && cache.TryGetValue(cacheKey, out var cached) && cached.Equals(fingerprint))
            {
                result = result.Add(SyncValues.Skipped);
                continue;
            }

            // A dry run counts the file as Updated but leaves the server, the database and the
            // cache untouched, so the same files come up again on the next run.
            if (_options.DryRun)
            {
                _logger.LogInformation("DRY-RUN image FTP upload: {LocalFile} -> {RemoteFileName}", file.FullName, remoteFileName);
                result = result.Add(SyncValues.Updated);
                continue;
            }

            try
            {
                // The uploaded bytes are kept so that the forced-upload check below can compare
                // them byte for byte.
                var uploadedBytes = await ReadImageBytesAsync(file, imageOptions, cancellationToken);
                await UploadFtpAsync(uploadedBytes, remoteFileName, imageOptions, cancellationToken);

                if (imageOptions.ForceUpload)
                {
                    // Only forced uploads are read back. A mismatch throws, lands in the catch
                    // below and keeps the file out of the cache.
                    var downloadedBytes = await DownloadFtpAsync(remoteFileName, imageOptions, cancellationToken);
                    if (!uploadedBytes.SequenceEqual(downloadedBytes))
                    {
                        throw new InvalidDataException($"The remote image does not match the uploaded image: {remoteFileName}");
                    }
                }

                if (imageOptions.UpdateProductImageField)
                {
                    result = result.Add(await _posWeb.UpdateProductImageAsync(
                        companyId,
                        fingerprint.ProductCode,
                        imageValue,
                        _options.DryRun,
                        cancellationToken));
                }
                else
                {
                    result = result.Add(SyncValues.Updated);
                }

                // The cache entry is added only after the upload and any record update have
                // succeeded, so a failed file is retried on the next run.
                cache[cacheKey] = fingerprint;
                _logger.LogInformation(
                    "Uploaded product image {ProductCode} to FTP as {RemoteFileName}.",
                    fingerprint.ProductCode,
                    remoteFileName);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not upload product image {LocalFile} to FTP.", file.FullName);
                result = result.Add(SyncValues.Skipped);
            }
        }

        // The cache is saved even when every file failed. It holds the dictionary loaded at the
        // start plus this run's new entries.
        SaveCache(cachePath, cache);
        _logger.LogInformation(
            "Product image FTP sync completed. Uploaded/updated={Updated}; Skipped/errors={Skipped}.",
            result.Updated,
            result.Skipped);

        return result;
    }

    /// <summary>
    /// Recovery pass. A product code is downloaded when its expected remote name appears in the
    /// server listing and no local image exists for it under any configured extension. Written
    /// files count as Created; existing images and errors both count as Skipped.
    /// </summary>
    public async Task<SyncEntityResult> DownloadAsync(CancellationToken cancellationToken)
    {
        var imageOptions = _options.ProductImageFtpSync;
        if (!imageOptions.Enabled)
        {
            return SyncEntityResult.Empty;
        }

        var companyId = _options.CompanyId?.Trim();
        if (string.IsNullOrWhiteSpace(companyId))
        {
            throw new InvalidOperationException("CompanyId is required for product image FTP download.");
        }

        ValidateFtpOptions(imageOptions);
        var localDirectory = ResolveLocalDirectory(imageOptions);
        // Unlike SyncAsync, this pass creates the local folder when it is missing.
        Directory.CreateDirectory(localDirectory);

        var productCodes = await _erp.LoadProductCodesAsync(cancellationToken);
        // Listing entries may carry a path, so only the last segment is kept. The set ignores
        // case, so "ACME-A1.PNG" on the server matches a built name of "ACME-A1.png".
        var remoteFiles = (await ListRemoteFilesAsync(imageOptions, cancellationToken))
            .Select(GetRemoteFileName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var cachePath = ResolveCachePath(imageOptions);
        var cache = LoadCache(cachePath);

        var result = SyncEntityResult.Empty;
        foreach (var productCode in productCodes.OrderBy(code => code, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var remoteFileName = BuildRemoteFileName(imageOptions, companyId, productCode);
            if (!remoteFiles.Contains(remoteFileName))
            {
                continue;
            }

            // The local file takes the remote extension, which is .png under the default pattern.
            // When the pattern yields no extension, .png is used.
            var localExtension = Path.GetExtension(remoteFileName);
            if (string.IsNullOrWhiteSpace(localExtension))
            {
                localExtension = ".png";
            }

            var localFilePath = Path.Combine(localDirectory, SanitizeRemoteToken(productCode) + localExtension);
            // An existing image in any configured extension blocks the download, so a local A1.jpg
            // keeps ACME-A1.png from being fetched. Local images are never overwritten.
            var hasExistingLocalImage = imageOptions.Extensions
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.StartsWith('.') ? value : "." + value)
                .Any(extension => File.Exists(Path.Combine(localDirectory, SanitizeRemoteToken(productCode) + extension)));

            if (hasExistingLocalImage)
            {
                result = result.Add(SyncValues.Skipped);
                continue;
            }

            if (_options.DryRun)
            {
                _logger.LogInformation("DRY-RUN image FTP download: {RemoteFileName} -> {LocalFile}", remoteFileName, localFilePath);
                result = result.Add(SyncValues.Created);
                continue;
            }

            // The download goes to a uniquely named temporary file first, so a partial transfer
            // never appears under the final name.
            var temporaryFile = localFilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var bytes = await DownloadFtpAsync(remoteFileName, imageOptions, cancellationToken);
                await File.WriteAllBytesAsync(temporaryFile, bytes, cancellationToken);
                // If a file appeared at the target in the meantime, the move throws and the item
                // counts as Skipped instead of replacing that file.
                File.Move(temporaryFile, localFilePath, overwrite: false);

                var file = new FileInfo(localFilePath);
                // Caching the fingerprint of the downloaded file makes the next SyncAsync treat it
                // as unchanged instead of uploading it back.
                cache[file.FullName] = ImageFingerprint.From(file);
                result = result.Add(SyncValues.Created);
                _logger.LogInformation("Downloaded product image {ProductCode} from FTP to {LocalFile}.", productCode, localFilePath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not download product image {RemoteFileName} from FTP.", remoteFileName);
                result = result.Add(SyncValues.Skipped);
            }
            finally
            {
                // Removes the temporary file left behind when the write or the move failed.
                if (File.Exists(temporaryFile))
                {
                    File.Delete(temporaryFile);
                }
            }
        }

        SaveCache(cachePath, cache);
        _logger.LogInformation(
            "Product image FTP recovery completed. Downloaded={Created}; Existing/errors={Skipped}.",
            result.Created,
            result.Skipped);

        return result;
    }

    /// <summary>
    /// Looks the file up by full path using the cache dictionary's case-insensitive comparer, then
    /// compares the stored fingerprint with a fresh one.
    /// </summary>
    private static bool IsCached(FileInfo file, IReadOnlyDictionary<string, ImageFingerprint> cache)
    {
        return cache.TryGetValue(file.FullName, out var cached) && cached.Equals(ImageFingerprint.From(file));
    }

    /// <summary>
    /// Tries the configured LocalDirectory first, then the ERP's ART path from the registry, then
    /// an IMG folder beside the executable. Every result is normalized to an absolute path.
    /// </summary>
    private string ResolveLocalDirectory(ProductImageFtpSyncOptions imageOptions)
    {
        if (!string.IsNullOrWhiteSpace(imageOptions.LocalDirectory))
        {
            return NormalizeLocalPath(imageOptions.LocalDirectory);
        }

        var erpConfiguredDirectory = TryResolveImageDirectoryFromRegistry();
        if (!string.IsNullOrWhiteSpace(erpConfiguredDirectory))
        {
            return NormalizeLocalPath(erpConfiguredDirectory);
        }

        return NormalizeLocalPath(Path.Combine(AppContext.BaseDirectory, "IMG"));
    }

    /// <summary>
    /// Takes the database file from the ODBC connection string and scans the HKCU subkeys whose
    /// names start with the prefix. The first subkey whose DBCONFIG names the same database and
    /// whose PATHS has a non-empty ART value supplies the folder. Any exception, for example from a
    /// path that cannot be normalized, is logged at debug level and yields null, so the caller
    /// falls back to the IMG folder.
    /// </summary>
    private string? TryResolveImageDirectoryFromRegistry()
    {
        try
        {
            var erpDbPath = ResolveErpDbPath();
            if (string.IsNullOrWhiteSpace(erpDbPath))
            {
                return null;
            }

            using var root = Registry.CurrentUser.OpenSubKey(@"Software\VB and VBA Program Settings");
            if (root is null)
            {
                return null;
            }

            foreach (var applicationKeyName in root.GetSubKeyNames().Where(name => name.StartsWith("ZenvitorERP - ", StringComparison.OrdinalIgnoreCase)))
            {
                using var dbConfig = root.OpenSubKey(applicationKeyName + @"\DBCONFIG");
                var dbPath = Convert.ToString(dbConfig?.GetValue("DatabasePath")) ?? string.Empty;
                var dbFile = Convert.ToString(dbConfig?.GetValue("DatabaseFile")) ?? string.Empty;
                if (!PathMatchesErpDatabase(erpDbPath, dbPath, dbFile))
                {
                    continue;
                }

                using var paths = root.OpenSubKey(applicationKeyName + @"\PATHS");
                var imageDirectory = Convert.ToString(paths?.GetValue("ART"));
                if (!string.IsNullOrWhiteSpace(imageDirectory))
                {
                    return imageDirectory;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not resolve product image directory from ERP registry settings.");
        }

        return null;
    }

    private string? ResolveErpDbPath()
    {
        try
        {
            // Any exception while parsing the connection string or looking up the key yields null.
            var builder = new OdbcConnectionStringBuilder(_options.Databases.Erp.ConnectionString);
            return Convert.ToString(builder["Dbq"]) ?? Convert.ToString(builder["DBQ"]);
        }
        catch
        {
            return null;
        }
    }

    private static bool PathMatchesErpDatabase(string erpDbPath, string dbPath, string dbFile)
    {
        // A subkey without a database path matches nothing, so the search goes on to the next one.
        if (string.IsNullOrWhiteSpace(dbPath) && string.IsNullOrWhiteSpace(dbFile))
        {
            return false;
        }

        // For example, DatabasePath "C:\Data" and DatabaseFile "erp.db" combine to
        // "C:\Data\erp.db". Both sides are made absolute and compared ignoring case, so a Dbq of
        // "c:\data\ERP.db" matches. Relative paths resolve against the current directory.
        var full = Path.GetFullPath(Path.Combine(dbPath, dbFile));
        return string.Equals(Path.GetFullPath(erpDbPath), full, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeLocalPath(string path)
    {
        // For example, `  "%TEMP%\img" ` loses its outer spaces and quotes, gets %TEMP% expanded
        // and is then made absolute.
        return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"')));
    }

    /// <summary>
    /// Runs before any FTP request in both passes, so a missing setting fails the whole run rather
    /// than each file.
    /// </summary>
    private static void ValidateFtpOptions(ProductImageFtpSyncOptions imageOptions)
    {
        if (string.IsNullOrWhiteSpace(imageOptions.Host)
            || string.IsNullOrWhiteSpace(imageOptions.Username)
            || string.IsNullOrWhiteSpace(imageOptions.Password)
            || string.IsNullOrWhiteSpace(imageOptions.RemoteDirectory))
        {
            throw new InvalidOperationException("Product image FTP sync requires Host, Username, Password and RemoteDirectory.");
        }
    }

    /// <summary>
    /// Extensions are normalized to a leading dot and compared ignoring case. A file's base name
    /// must be in productCodes under that set's own comparer. Within each code a .png wins over
    /// other types, and the newest write time breaks ties, so with A1.jpg and A1.png present A1.png
    /// is chosen. With IncludeSubdirectories, copies in different folders compete the same way.
    /// </summary>
    private static IEnumerable<FileInfo> ResolveProductImageFiles(
        string localDirectory,
        ProductImageFtpSyncOptions imageOptions,
        IReadOnlySet<string> productCodes)
    {
        var extensions = imageOptions.Extensions
            .Where(e => !string.IsNullOrWhiteSpace(e))
            .Select(e => e.StartsWith('.') ? e : "." + e)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var searchOption = imageOptions.IncludeSubdirectories
            ? SearchOption.AllDirectories
            : SearchOption.TopDirectoryOnly;

        return Directory.EnumerateFiles(localDirectory, "*.*", searchOption)
            .Select(path => new FileInfo(path))
            .Where(file => extensions.Contains(file.Extension))
            .Where(file => productCodes.Contains(Path.GetFileNameWithoutExtension(file.Name)))
            .GroupBy(file => Path.GetFileNameWithoutExtension(file.Name), StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderByDescending(file => string.Equals(file.Extension, ".png", StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(file => file.LastWriteTimeUtc)
                .First());
    }

    /// <summary>
    /// Without a configured path, the cache lives beside the executable.
    /// </summary>
    private static string ResolveCachePath(ProductImageFtpSyncOptions imageOptions)
    {
        if (!string.IsNullOrWhiteSpace(imageOptions.CacheFilePath))
        {
            return NormalizeLocalPath(imageOptions.CacheFilePath);
        }

        return Path.Combine(AppContext.BaseDirectory, "product-image-ftp-cache.json");
    }

    /// <summary>
    /// A missing file, null JSON or unreadable content all give an empty cache, which makes every
    /// image count as changed on the next sync. Copying into the case-insensitive dictionary throws
    /// on two keys that differ only in case, and that also ends in an empty cache.
    /// </summary>
    private static Dictionary<string, ImageFingerprint> LoadCache(string cachePath)
    {
        try
        {
            if (!File.Exists(cachePath))
            {
                return new Dictionary<string, ImageFingerprint>(StringComparer.OrdinalIgnoreCase);
            }

            var loaded = JsonSerializer.Deserialize<Dictionary<string, ImageFingerprint>>(File.ReadAllText(cachePath));
            return loaded is null
                ? new Dictionary<string, ImageFingerprint>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, ImageFingerprint>(loaded, StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, ImageFingerprint>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private static void SaveCache(string cachePath, Dictionary<string, ImageFingerprint> cache)
    {
        var folder = Path.GetDirectoryName(cachePath);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // The JSON is written to a .tmp sibling first and then copied over the real file, so the
        // cache is replaced in one overwrite rather than built up in place.
        var temporaryPath = cachePath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(cache, JsonOptions));
        File.Copy(temporaryPath, cachePath, overwrite: true);
        File.Delete(temporaryPath);
    }

    private static string BuildRemoteFileName(ProductImageFtpSyncOptions imageOptions, string companyId, string productCode)
    {
        // Placeholders are replaced regardless of case, each with a sanitized value. For example,
        // companyId "AC ME" and code "A/1" give "AC_ME-A_1.png" under the default pattern.
        var pattern = string.IsNullOrWhiteSpace(imageOptions.RemoteFileNamePattern)
            ? "{companyId}-{code}.png"
            : imageOptions.RemoteFileNamePattern;

        return pattern
            .Replace("{companyId}", SanitizeRemoteToken(companyId), StringComparison.OrdinalIgnoreCase)
            .Replace("{code}", SanitizeRemoteToken(productCode), StringComparison.OrdinalIgnoreCase);
    }

    private static string SanitizeRemoteToken(string value)
    {
        // The set is rebuilt on every call and adds separators, wildcards and the space to the
        // platform's own list. The value is trimmed first, so "A 1:2" becomes "A_1_2" and outer
        // spaces are dropped rather than turned into underscores.
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|', ' ' }).ToHashSet();
        return new string(value.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    /// <summary>
    /// Without PublicBaseUrl the stored value is the bare remote name. Otherwise trailing slashes
    /// are cut from the base so that exactly one "/" joins it to the escaped name, and a "#" in the
    /// name becomes "%23".
    /// </summary>
    private static string BuildImageValue(ProductImageFtpSyncOptions imageOptions, string remoteFileName)
    {
        if (string.IsNullOrWhiteSpace(imageOptions.PublicBaseUrl))
        {
            return remoteFileName;
        }

        return imageOptions.PublicBaseUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(remoteFileName);
    }

    /// <summary>
    /// Returns the raw bytes for a PNG or when conversion is off. Otherwise the file is decoded
    /// through System.Drawing, which targets Windows, and re-encoded as PNG in memory.
    /// Image.FromFile keeps the file open until the image is disposed.
    /// </summary>
    private static async Task<byte[]> ReadImageBytesAsync(FileInfo file, ProductImageFtpSyncOptions imageOptions, CancellationToken cancellationToken)
    {
        if (!imageOptions.ConvertToPng || string.Equals(file.Extension, ".png", StringComparison.OrdinalIgnoreCase))
        {
            return await File.ReadAllBytesAsync(file.FullName, cancellationToken);
        }

        using var image = Image.FromFile(file.FullName);
        using var stream = new MemoryStream();
        image.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    private static async Task UploadFtpAsync(
        byte[] bytes,
        string remoteFileName,
        ProductImageFtpSyncOptions imageOptions,
        CancellationToken cancellationToken)
    {
        var request = (FtpWebRequest)WebRequest.Create(BuildFtpUri(imageOptions, remoteFileName));
        request.Method = WebRequestMethods.Ftp.UploadFile;
        request.Credentials = new NetworkCredential(imageOptions.Username, imageOptions.Password);
        // Explicit TLS, so the credentials and the images never travel in clear text.
        request.EnableSsl = true;
        request.UseBinary = true;
        request.UsePassive = true;
        request.KeepAlive = false;
        request.Timeout = 30000;
        request.ReadWriteTimeout = 30000;
        request.ContentLength = bytes.Length;

        // Aborting the request on cancellation unblocks the pending stream or response call, which
        // then throws.
        using var registration = cancellationToken.Register(request.Abort);
        await using (var requestStream = await request.GetRequestStreamAsync())
        {
            await requestStream.WriteAsync(bytes.AsMemory(0, bytes.Length), cancellationToken);
        }

        // Awaiting the response finishes the transfer. A failing FTP status surfaces here as a
        // WebException, so a rejected upload is never cached.
        using var response = (FtpWebResponse)await request.GetResponseAsync();
    }

    private static async Task<IReadOnlyList<string>> ListRemoteFilesAsync(
        ProductImageFtpSyncOptions imageOptions,
        CancellationToken cancellationToken)
    {
        var request = (FtpWebRequest)WebRequest.Create(BuildFtpDirectoryUri(imageOptions));
        // NLST returns names only, one per line. Blank lines are dropped and the rest are trimmed.
        request.Method = WebRequestMethods.Ftp.ListDirectory;
        ConfigureFtpRequest(request, imageOptions);

        using var registration = cancellationToken.Register(request.Abort);
        using var response = (FtpWebResponse)await request.GetResponseAsync();
        using var responseStream = response.GetResponseStream();
        using var reader = new StreamReader(responseStream);
        var names = new List<string>();
        while (!reader.EndOfStream)
        {
            var line = await reader.ReadLineAsync();
            if (!string.IsNullOrWhiteSpace(line))
            {
                names.Add(line.Trim());
            }
        }

        return names;
    }

    private static async Task<byte[]> DownloadFtpAsync(
        string remoteFileName,
        ProductImageFtpSyncOptions imageOptions,
        CancellationToken cancellationToken)
    {
        var request = (FtpWebRequest)WebRequest.Create(BuildFtpUri(imageOptions, remoteFileName));
        request.Method = WebRequestMethods.Ftp.DownloadFile;
        ConfigureFtpRequest(request, imageOptions);

        using var registration = cancellationToken.Register(request.Abort);
        using var response = (FtpWebResponse)await request.GetResponseAsync();
        using var responseStream = response.GetResponseStream();
        using var memory = new MemoryStream();
        // The whole file is buffered in memory before it is returned.
        await responseStream.CopyToAsync(memory, 81920, cancellationToken);
        return memory.ToArray();
    }

    /// <summary>
    /// Applies the same settings that UploadFtpAsync sets inline: TLS, binary mode, passive mode, a
    /// new connection per request and 30-second timeouts.
    /// </summary>
    private static void ConfigureFtpRequest(FtpWebRequest request, ProductImageFtpSyncOptions imageOptions)
    {
        request.Credentials = new NetworkCredential(imageOptions.Username, imageOptions.Password);
        request.EnableSsl = true;
        request.UseBinary = true;
        request.UsePassive = true;
        request.KeepAlive = false;
        request.Timeout = 30000;
        request.ReadWriteTimeout = 30000;
    }

    private static string GetRemoteFileName(string value)
    {
        // For example, "images\ACME-A1.png" gives "ACME-A1.png", and "dir/" gives "dir".
        var normalized = value.Replace('\\', '/').TrimEnd('/');
        var lastSlash = normalized.LastIndexOf('/');
        return lastSlash < 0 ? normalized : normalized[(lastSlash + 1)..];
    }

    private static Uri BuildFtpUri(ProductImageFtpSyncOptions imageOptions, string remoteFileName)
    {
        var host = imageOptions.Host.Trim();
        if (Uri.TryCreate(host, UriKind.Absolute, out var hostUri))
        {
            host = hostUri.Host;
        }

        var builder = new UriBuilder("ftp", host, imageOptions.Port)
        {
            Path = CombineRemotePath(imageOptions.RemoteDirectory, remoteFileName)
        };

        return builder.Uri;
    }

    private static Uri BuildFtpDirectoryUri(ProductImageFtpSyncOptions imageOptions)
    {
        var host = imageOptions.Host.Trim();
        if (Uri.TryCreate(host, UriKind.Absolute, out var hostUri))
        {
            host = hostUri.Host;
        }

        // For example, "images\shop" becomes "/images/shop". Unlike CombineRemotePath, a trailing
        // slash is kept here.
        var remoteDirectory = imageOptions.RemoteDirectory.Trim().Replace('\\', '/');
        if (!remoteDirectory.StartsWith('/'))
        {
            remoteDirectory = "/" + remoteDirectory;
        }

        var builder = new UriBuilder("ftp", host, imageOptions.Port)
        {
            Path = remoteDirectory
        };

        return builder.Uri;
    }

    private static string CombineRemotePath(string remoteDirectory, string remoteFileName)
    {
        // For example, " images\shop/ " becomes "/images/shop". The name is then escaped so that
        // it stays a single path segment.
        var directory = remoteDirectory.Trim().Replace('\\', '/').TrimEnd('/');
        if (!directory.StartsWith('/'))
        {
            directory = "/" + directory;
        }

        return directory + "/" + Uri.EscapeDataString(remoteFileName);
    }

    /// <summary>
    /// Holds the base name, the size in bytes and the last-write time in UTC ticks, and is stored
    /// as the JSON cache value. Record equality compares all three, so a change in size or write
    /// time marks the file as changed. New content with the same size and write time goes
    /// unnoticed.
    /// </summary>
    private sealed record ImageFingerprint(string ProductCode, long Length, long LastWriteUtcTicks)
    {
        public static ImageFingerprint From(FileInfo file)
        {
            return new ImageFingerprint(
                Path.GetFileNameWithoutExtension(file.Name),
                file.Length,
                file.LastWriteTimeUtc.Ticks);
        }
    }
}
