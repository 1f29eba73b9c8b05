/*
 * Browses image files in a configured FTP folder tree and returns one page of results, with
 * subfolders as opaque tokens and images as paths to local cached copies. BrowseAsync checks the
 * settings, decodes the folder token, lists the remote folder, sorts its entries, and downloads
 * the current page's images with at most four transfers at a time. Each listing and download
 * request goes through BuildFtpUri and Configure, which share the same options. A downloaded file
 * is cached under a name derived from its remote relative path and is reused on later calls while
 * it is non-empty.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Zenvitor.SyncAgent.Configuration;
using Microsoft.Extensions.Options;

namespace Zenvitor.SyncAgent.Services;

public sealed class CloudProductImageBrowserService
{
    private readonly ProductImageFtpSyncOptions _options;

    public CloudProductImageBrowserService(IOptions<SyncAgentOptions> options)
    {
        _options = options.Value.ProductImageFtpSync;
    }

    /// <summary>
    /// A null or blank token means the configured remote root. Folders are always returned in full;
    /// only images are paged.
    /// </summary>
    public async Task<CloudImagePage> BrowseAsync(
        string? folderToken,
        int page,
        int pageSize,
        CancellationToken cancellationToken)
    {
        ValidateOptions();

        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 20);
        var relativeFolder = DecodeFolderToken(folderToken);
        var entries = await ListDirectoryAsync(relativeFolder, cancellationToken);
        var folders = entries
            .Where(entry => entry.IsDirectory && entry.Name is not "." and not "..")
            .OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .Select(entry => new CloudFolderItem(EncodeFolderToken(CombineRelative(relativeFolder, entry.Name))))
            .ToList();
        var images = entries
            .Where(entry => !entry.IsDirectory && IsImage(entry.Name))
            .OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Example: 45 images with pageSize 20 give ceiling(2.25) = 3 pages, so a requested page 7
        // becomes 3, which skips 40 images and returns the last 5. With no images, pages stays 1,
        // so page 1 returns an empty list.
        var pages = Math.Max(1, (int)Math.Ceiling(images.Count / (double)pageSize));
        page = Math.Min(page, pages);
        var selectedImages = images
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToList();
        // Four slots match the connection limit set in Configure. Task.WhenAll keeps the input
        // order, so Images follow the sorted names, and one failed download faults the whole call.
        using var downloadSlots = new SemaphoreSlim(4, 4);
        var downloadTasks = selectedImages.Select(async image =>
        {
            await downloadSlots.WaitAsync(cancellationToken);
            try
            {
                var remotePath = CombineRelative(relativeFolder, image.Name);
                return new CloudImageItem(await DownloadToOpaqueCacheAsync(remotePath, cancellationToken));
            }
            finally
            {
                downloadSlots.Release();
            }
        });
        var loadedImages = await Task.WhenAll(downloadTasks);
        return new CloudImagePage(page, pageSize, images.Count, folders, loadedImages);
    }

    private async Task<IReadOnlyList<RemoteEntry>> ListDirectoryAsync(
        string relativeFolder,
        CancellationToken cancellationToken)
    {
        var request = (FtpWebRequest)WebRequest.Create(BuildFtpUri(relativeFolder, directory: true));
        request.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
        Configure(request);
        // GetResponseAsync takes no token, so cancellation works by aborting the request.
        using var registration = cancellationToken.Register(request.Abort);
        using var response = (FtpWebResponse)await request.GetResponseAsync();
        await using var stream = response.GetResponseStream();
        using var reader = new StreamReader(stream);
        var entries = new List<RemoteEntry>();
        // Lines that ParseListEntry rejects (blank ones) are skipped.
        while (!reader.EndOfStream)
        {
            var entry = ParseListEntry(await reader.ReadLineAsync());
            if (entry is not null)
            {
                entries.Add(entry);
            }
        }
        return entries;
    }

    private async Task<string> DownloadToOpaqueCacheAsync(
        string relativeFile,
        CancellationToken cancellationToken)
    {
        // A file without a known image extension is cached as ".img".
        var extension = Path.GetExtension(relativeFile);
        if (!IsImageExtension(extension))
        {
            extension = ".img";
        }

        // The name is the lowercase hex SHA-256 of the relative path (64 characters), so the same
        // remote path always maps to the same cache file.
        var localFileName = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(relativeFile))).ToLowerInvariant()
            + extension.ToLowerInvariant();
        var cacheDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Zenvitor", "POS Gourmet CSharp", "CloudGallery", "images");
        Directory.CreateDirectory(cacheDirectory);
        var localPath = Path.Combine(cacheDirectory, localFileName);
        // A non-empty cached file is returned without contacting the server.
        if (File.Exists(localPath) && new FileInfo(localPath).Length > 0)
        {
            return localPath;
        }

        // A fresh GUID per call lets concurrent downloads of the same file each write their own
        // temporary file, which FileMode.CreateNew requires.
        var temporaryPath = localPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var request = (FtpWebRequest)WebRequest.Create(BuildFtpUri(relativeFile, directory: false));
            request.Method = WebRequestMethods.Ftp.DownloadFile;
            Configure(request);
            using var registration = cancellationToken.Register(request.Abort);
            using var response = (FtpWebResponse)await request.GetResponseAsync();
            await using (var source = response.GetResponseStream())
            await using (var target = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await source.CopyToAsync(target, 81920, cancellationToken);
            }
            // The move happens only after the copy completes, so the final path never holds a
            // partial file.
            File.Move(temporaryPath, localPath, overwrite: true);
            return localPath;
        }
        finally
        {
            // After a successful move the temporary file is gone; otherwise a failed or cancelled
            // copy leaves it behind, and it is deleted here.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    private static RemoteEntry? ParseListEntry(string? line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }
        // Unix-style line: d or - for the type, nine permission characters, then links, owner,
        // group, size and three date fields before the name. Any other type letter fails this
        // match.
        var unix = Regex.Match(line,
            @"^(?<type>[d-])[rwxstST-]{9}\s+\S+\s+\S+\s+\S+\s+\d+\s+\S+\s+\S+\s+\S+\s+(?<name>.+)$");
        if (unix.Success)
        {
            return new RemoteEntry(unix.Groups["name"].Value.Trim(), unix.Groups["type"].Value == "d");
        }
        // DOS-style line such as a date, a time with optional AM/PM, then either <DIR> or a size,
        // then the name.
        var windows = Regex.Match(line,
            @"^\d{2}-\d{2}-\d{2,4}\s+\d{1,2}:\d{2}(?:AM|PM)?\s+(?<kind><DIR>|\d+)\s+(?<name>.+)$",
            RegexOptions.IgnoreCase);
        if (windows.Success)
        {
            return new RemoteEntry(windows.Groups["name"].Value.Trim(),
                windows.Groups["kind"].Value.Equals("<DIR>", StringComparison.OrdinalIgnoreCase));
        }
        // For a line matching neither format, the whole line is the name, and it counts as a
        // directory unless it ends in a built-in image extension.
        var trimmed = line.Trim();
        return new RemoteEntry(trimmed, !IsImageExtension(Path.GetExtension(trimmed)));
    }

    /// <summary>
    /// A non-empty configured Extensions list replaces the built-in list, and each entry may be
    /// given with or without a leading dot.
    /// </summary>
    private bool IsImage(string name)
        => _options.Extensions is not null && _options.Extensions.Length > 0
            ? _options.Extensions.Any(extension => string.Equals(
                NormalizeExtension(extension), Path.GetExtension(name), StringComparison.OrdinalIgnoreCase))
            : IsImageExtension(Path.GetExtension(name));

    private static bool IsImageExtension(string? extension)
        => extension is not null && new[] { ".png", ".jpg", ".jpeg", ".webp", ".bmp" }
            .Contains(NormalizeExtension(extension), StringComparer.OrdinalIgnoreCase);

    private static string NormalizeExtension(string extension) => extension.StartsWith('.') ? extension : "." + extension;

    private Uri BuildFtpUri(string relativePath, bool directory)
    {
        var host = _options.Host.Trim();
        // A host given as a full URI is reduced to its host name.
        if (Uri.TryCreate(host, UriKind.Absolute, out var parsedHost))
        {
            host = parsedHost.Host;
        }
        var remoteDirectory = _options.RemoteDirectory.Trim().Replace('\\', '/').Trim('/');
        var relative = relativePath.Replace('\\', '/').Trim('/');
        // Each path segment is escaped on its own, so slashes remain separators. For example,
        // RemoteDirectory "/images/" with "a b/x.png" gives "/images/a%20b/x.png".
        var remote = string.Join('/', new[] { remoteDirectory, relative }
            .Where(value => value.Length > 0)
            .SelectMany(value => value.Split('/').Select(Uri.EscapeDataString)));
        // A directory listing gets a trailing slash; an empty path stays as the root "/".
        if (directory && remote.Length > 0)
        {
            remote += "/";
        }
        return new UriBuilder("ftp", host, _options.Port) { Path = "/" + remote }.Uri;
    }

    private void Configure(FtpWebRequest request)
    {
        request.Credentials = new NetworkCredential(_options.Username, _options.Password);
        // Explicit TLS, as for the uploads: no credentials or images in clear text.
        request.EnableSsl = true;
        request.UseBinary = true;
        request.UsePassive = true;
        request.KeepAlive = false;
        request.ServicePoint.ConnectionLimit = 4;
        request.Timeout = 30000;
        request.ReadWriteTimeout = 30000;
    }

    /// <summary>
    /// Throws InvalidOperationException when host, username, password or remote directory is blank,
    /// before any request is made.
    /// </summary>
    private void ValidateOptions()
    {
        if (string.IsNullOrWhiteSpace(_options.Host)
            || string.IsNullOrWhiteSpace(_options.Username)
            || string.IsNullOrWhiteSpace(_options.Password)
            || string.IsNullOrWhiteSpace(_options.RemoteDirectory))
        {
            throw new InvalidOperationException("A Cloud de imagens não está configurada no Zenvitor Sync.");
        }
    }

    /// <summary>
    /// Rejects empty names, "." and "..", and any name containing "../". An empty left side yields
    /// the leaf alone.
    /// </summary>
    private static string CombineRelative(string left, string right)
    {
        var leaf = right.Replace('\\', '/').Trim('/');
        if (leaf.Length == 0 || leaf is "." or ".." || leaf.Contains("../", StringComparison.Ordinal))
        {
            throw new InvalidDataException("A pasta remota não é válida.");
        }
        return string.IsNullOrWhiteSpace(left) ? leaf : left.Trim('/') + "/" + leaf;
    }

    /// <summary>
    /// URL-safe Base64 with the padding removed, so the token can travel in a query string;
    /// DecodeFolderToken reverses it.
    /// </summary>
    private static string EncodeFolderToken(string relativeFolder)
        => Convert.ToBase64String(Encoding.UTF8.GetBytes(relativeFolder))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    private static string DecodeFolderToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return string.Empty;
        }
        var value = token.Replace('-', '+').Replace('_', '/');
        // Restores the stripped padding: a 6-character value gets (4 - 2) % 4 = 2 "=" characters,
        // and an 8-character value gets none.
        value += new string('=', (4 - value.Length % 4) % 4);
        var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(value)).Replace('\\', '/').Trim('/');
        // Empty, "." or ".." segments and rooted paths are refused, so a decoded token stays under
        // the remote directory.
        if (Path.IsPathRooted(decoded) || decoded.Split('/').Any(part => part is "" or "." or ".."))
        {
            throw new InvalidDataException("O identificador da pasta Cloud não é válido.");
        }
        return decoded;
    }

    private sealed record RemoteEntry(string Name, bool IsDirectory);
}

/// <summary>
/// TotalImages counts the images across all pages, while Images holds only the current page.
/// </summary>
public sealed record CloudImagePage(
    int Page,
    int PageSize,
    int TotalImages,
    IReadOnlyList<CloudFolderItem> Folders,
    IReadOnlyList<CloudImageItem> Images);

/// <summary>
/// Token is the encoded relative folder path, passed back to BrowseAsync to open that folder.
/// </summary>
public sealed record CloudFolderItem(string Token);

/// <summary>
/// LocalPath points to the cached file in the local application data folder.
/// </summary>
public sealed record CloudImageItem(string LocalPath);
