namespace Zenvitor.SyncAgent.Models;

/// <summary>
/// Subset of ERP product fields needed for the POS Gourmet catalog.
/// </summary>
public sealed record ErpProduct(
    string ErpKey,
    string Code,
    string Name,
    string Description,
    string CategoryErpKey,
    decimal PriceWithoutTax,
    decimal TaxRate,
    decimal Stock,
    bool Active,
    IReadOnlyList<string>? KitchenDestinations = null);
