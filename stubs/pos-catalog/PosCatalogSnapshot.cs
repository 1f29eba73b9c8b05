/*
 * Stand-in for the POS program's own catalogue snapshot library (Zenvitor.PosGourmet.Infrastructure),
 * which is not available here. It has only the two members PosCatalogSnapshotWorker calls: Export
 * reads the active products and their prices from the ERP and writes the company's snapshot for
 * warehouse 0 as one JSON file; Key names that file.
 */
using System.Data.Odbc;
using System.Globalization;
using System.Text.Json;

namespace Zenvitor.PosGourmet.Infrastructure;

public static class PosCatalogSnapshotStore
{
    /// <summary>
    /// Company and warehouse as a name safe in a file name: "500123456-2" and 0 give "500123456-2-0".
    /// </summary>
    public static string Key(string companyId, int warehouse)
    {
        var safe = new string(companyId.Trim().Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
        return safe + "-" + warehouse.ToString(CultureInfo.InvariantCulture);
    }
}

public static class PosCatalogSnapshotExporter
{
    private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".webp", ".bmp" };

    /// <summary>
    /// With no active product the previous snapshot stays and empty(0) is called; otherwise the
    /// file is written whole beside its final name, moved into place and published(0) is called.
    /// </summary>
    public static void Export(
        string erpConnectionString,
        string companyId,
        string directory,
        string imageDirectory,
        Action<int> published,
        Action<int> empty)
    {
        const int warehouse = 0;
        var products = new List<SnapshotProduct>();
        using (var connection = new OdbcConnection(erpConnectionString))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT CODIGO, NOME, PRECO, TAXA_IVA FROM ARTIGO WHERE ACTIVO <> 0 ORDER BY CODIGO";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var code = Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
                products.Add(new SnapshotProduct(
                    code,
                    Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture) ?? string.Empty,
                    reader.IsDBNull(2) ? 0m : Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture),
                    reader.IsDBNull(3) ? 0m : Convert.ToDecimal(reader.GetValue(3), CultureInfo.InvariantCulture),
                    FindImage(imageDirectory, code)));
            }
        }

        if (products.Count == 0)
        {
            empty(warehouse);
            return;
        }

        var path = Path.Combine(directory, "catalog-" + PosCatalogSnapshotStore.Key(companyId, warehouse) + ".json");
        var temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(new Snapshot(companyId, warehouse, DateTime.UtcNow, products), new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporaryPath, path, overwrite: true);
        published(warehouse);
    }

    private static string? FindImage(string imageDirectory, string code)
    {
        if (string.IsNullOrWhiteSpace(imageDirectory) || code.Length == 0)
            return null;

        return ImageExtensions
            .Select(extension => Path.Combine(imageDirectory, code + extension))
            .FirstOrDefault(File.Exists);
    }

    private sealed record Snapshot(string CompanyId, int Warehouse, DateTime GeneratedAtUtc, IReadOnlyList<SnapshotProduct> Products);

    private sealed record SnapshotProduct(string Code, string Name, decimal Price, decimal TaxRate, string? Image);
}
