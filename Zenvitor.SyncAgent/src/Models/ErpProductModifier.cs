namespace Zenvitor.SyncAgent.Models;

/// <summary>
/// Subset of ERP product modifier fields needed for the POS Gourmet modifier store.
/// </summary>
public sealed record ErpProductModifier(
    int ModifierId,
    string ErpKey,
    string ParentProductCode,
    string ProductCode,
    string Description,
    decimal QuantityPerUnit,
    decimal GrossPrice,
    decimal VatRate,
    decimal Stock,
    bool IsOptional,
    bool ShowOnDocument,
    bool ShowValue,
    bool MovesStock,
    bool Active);
