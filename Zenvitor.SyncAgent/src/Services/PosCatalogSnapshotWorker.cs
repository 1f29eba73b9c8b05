/*
 * Publishes a catalogue snapshot of one company into a configured folder, repeating on a timer.
 * Before any export it takes an exclusive lock file in that folder, so only one publisher per
 * company runs at a time. If the lock is not free it tries again every 30 seconds. The lock is
 * held for the whole publish loop. A failed export is logged and the loop goes on. RunOnce stops
 * the loop after one attempt.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Zenvitor.SyncAgent.Configuration;
using Zenvitor.PosGourmet.Infrastructure;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Zenvitor.SyncAgent.Services;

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
    /// The loop runs on the thread pool, so the synchronous export calls do not block the caller of
    /// ExecuteAsync.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
        => Task.Run(async () =>
        {
            var settings = _options.PosCatalog;
            // If the section is missing or disabled, the worker ends at once and logs nothing.
            if (settings?.Enabled != true)
                return;
            if (string.IsNullOrWhiteSpace(settings.Directory) || string.IsNullOrWhiteSpace(_options.CompanyId))
            {
                _logger.LogError("Catálogo POS: indique a pasta de dados e o CompanyId fiscal.");
                return;
            }
            string root;
            // Environment variables are expanded before the path is resolved, and a path that
            // cannot be resolved ends the worker.
            try { root = Path.GetFullPath(Environment.ExpandEnvironmentVariables(settings.Directory.Trim())); }
            catch (Exception) { _logger.LogError("Catálogo POS: caminho da pasta de dados inválido."); return; }
            FileStream? publisher = null;
            while (!stoppingToken.IsCancellationRequested && publisher is null)
            {
                try
                {
                    Directory.CreateDirectory(root);
                    // FileShare.None makes this handle exclusive, so a second process opening the
                    // same company's lock file throws and goes into the retry branch.
                    publisher = new FileStream(
                        Path.Combine(root, "publisher-" + PosCatalogSnapshotStore.Key(_options.CompanyId, 0) + ".lock"),
                        FileMode.OpenOrCreate,
                        FileAccess.ReadWrite,
                        FileShare.None);
                }
                catch (Exception)
                {
                    _logger.LogWarning("Catálogo POS: a pasta está indisponível ou já existe outro publicador desta empresa. Nova tentativa em 30 segundos.");
                    // In RunOnce mode a lock that is busy or a folder that cannot be reached ends
                    // the worker without retrying.
                    if (_options.RunOnce)
                        return;
                    try { await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken); }
                    catch (OperationCanceledException) { return; }
                }
            }
            // This is reached with no lock only when cancellation came before the lock was taken.
            if (publisher is null)
                return;
            using (publisher)
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // The two callbacks log, for each warehouse, either a published catalogue or
                    // an empty one.
                    PosCatalogSnapshotExporter.Export(
                        _options.Databases.Erp.ConnectionString,
                        _options.CompanyId,
                        root,
                        _options.ProductImageFtpSync.LocalDirectory,
                        warehouse => _logger.LogInformation("Catálogo POS publicado. Empresa={Company}; Armazém={Warehouse}", _options.CompanyId, warehouse),
                        warehouse => _logger.LogWarning(
                            "Catálogo POS vazio. Empresa={Company}; Armazém={Warehouse}. Verifique os artigos activos, famílias POS e lista de preços. A última geração válida foi conservada.",
                            _options.CompanyId,
                            warehouse));
                }
                catch (Exception)
                {
                    _logger.LogWarning("Catálogo POS: leitura/publicação falhou; a última geração válida foi conservada.");
                }
                if (_options.RunOnce)
                    break;
                // The interval is kept within 10 to 3600 seconds; for example, 5 gives 10 and 7200
                // gives 3600.
                try { await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(settings.IntervalSeconds, 10, 3600)), stoppingToken); }
                catch (OperationCanceledException) { return; }
            }
        }, stoppingToken);
}
