/*
 * Checks whether the configured ERP database can be reached. It reads the ERP settings once from
 * the injected options and rejects an empty connection string or a provider other than ODBC.
 * Otherwise it opens a connection and then disposes it, returning true when the open succeeds.
 */
using System.Data.Common;
using System.Data.Odbc;
using Zenvitor.SyncAgent.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Zenvitor.SyncAgent.Data;

public sealed class ErpConnectionProbe
{
    private readonly ILogger<ErpConnectionProbe> _logger;
    private readonly SyncAgentOptions _options;

    public ErpConnectionProbe(ILogger<ErpConnectionProbe> logger, IOptions<SyncAgentOptions> options)
    {
        _logger = logger;
        _options = options.Value;
    }

    public async Task<bool> TryOpenAsync(CancellationToken cancellationToken)
    {
        var erp = _options.Databases.Erp;

        if (string.IsNullOrWhiteSpace(erp.ConnectionString))
        {
            _logger.LogWarning("ERP connection string is empty. ERP side sync will stay in probe-only mode.");
            return false;
        }

        // The provider comparison ignores case, so "odbc" also passes; any other value, including
        // null, returns false.
        if (!string.Equals(erp.Provider, "Odbc", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning("ERP provider {Provider} is not implemented yet. Use Odbc for the first agent version.", erp.Provider);
            return false;
        }

        // The connection is disposed when the method returns. Open failures are not caught here,
        // so they throw to the caller instead of returning false.
        await using DbConnection connection = new OdbcConnection(erp.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        return true;
    }
}
