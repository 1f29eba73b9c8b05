// A repeat of PosCatalogSnapshotWorker.cs, kept in the repository only: never compiled, so the class is
// not defined twice.
#if false
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.SyncAgent.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Zenvitor.SyncAgent.Services;

/// <summary>
/// Publica o catálogo de leitura do POS: um único ciclo em RunOnce e,
/// caso contrário, ciclos periódicos em fundo.
/// </summary>
public sealed class PosCatalogSnapshotWorker : BackgroundService
{
    private readonly SyncAgentOptions _options;
    private readonly ILogger<PosCatalogSnapshotWorker> _logger;
    public PosCatalogSnapshotWorker(IOptions<SyncAgentOptions> options, ILogger<PosCatalogSnapshotWorker> logger)
    {
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Task.Run moves the synchronous export work and file locking off the host's startup thread.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.Run(async () =>
    {
        var settings = _options.PosCatalog;
        // Null settings or a disabled flag end the worker quietly.
        if (settings?.Enabled != true)
            return;

        if (string.IsNullOrWhiteSpace(settings.Directory) || string.IsNullOrWhiteSpace(_options.CompanyId))
        {
            _logger.LogError(
                "Catálogo POS: indique a pasta de dados e o CompanyId fiscal.");
            return;
        }

        string directory;
        try
        {
            // Environment variables are expanded before the path is made absolute; any failure
            // ends the worker.
            directory = Path.GetFullPath(Environment.ExpandEnvironmentVariables(settings.Directory.Trim()));
        }
        catch (Exception)
        {
            _logger.LogError("Catálogo POS: caminho da pasta de dados inválido.");
            return;
        }

        FileStream? publisher = null;
        // An exclusive handle on a per-company lock file means only one publisher per company
        // writes to the shared folder. It retries every 30 seconds until it gets the lock or is
        // cancelled.
        while (!stoppingToken.IsCancellationRequested && publisher is null)
        {
            try
            {
                Directory.CreateDirectory(directory);
                var lockPath = Path.Combine(
                    directory,
                    "publisher-" + PosCatalogSnapshotStore.Key(_options.CompanyId, 0) + ".lock");
                publisher = new FileStream(
                    lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (Exception)
            {
                _logger.LogWarning(
                    "Catálogo POS: a pasta está indisponível ou já existe outro publicador desta empresa. Nova tentativa em 30 segundos.");
                // In run-once mode a single failed attempt ends the worker without waiting.
                if (_options.RunOnce)
                    return;
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }

        if (publisher is null)
            return;

        // The lock is held for the whole publish loop and is released only when the worker stops.
        using (publisher)
            while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                PosCatalogSnapshotExporter.Export(
                    _options.Databases.Erp.ConnectionString,
                    _options.CompanyId,
                    directory,
                    _options.ProductImageFtpSync.LocalDirectory,
                    warehouse =>
                        _logger.LogInformation(
                            "Catálogo POS publicado. Empresa={Company}; Armazém={Warehouse}",
                            _options.CompanyId,
                            warehouse),
                    warehouse =>
                        _logger.LogWarning(
                            "Catálogo POS vazio. Empresa={Company}; Armazém={Warehouse}. Verifique os artigos activos, famílias POS e lista de preços. A última geração válida foi conservada.",
                            _options.CompanyId,
                            warehouse));
            }
            catch (Exception)
            {
                // An export failure is logged and the loop continues; according to the message,
                // the previous valid generation is kept.
                _logger.LogWarning(
                    "Catálogo POS: leitura/publicação falhou; a última geração válida foi conservada.");
            }

            if (_options.RunOnce)
                break;
            try
            {
                // The configured interval is clamped to 10–3600 s. For example, 5 becomes 10 and
                // 7200 becomes 3600.
                await Task.Delay(
                    TimeSpan.FromSeconds(Math.Clamp(settings.IntervalSeconds, 10, 3600)),
                    stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }, stoppingToken);
}
#endif
