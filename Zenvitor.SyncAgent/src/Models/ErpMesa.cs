namespace Zenvitor.SyncAgent.Models;

/// <summary>Dining table (mesa) read from the ERP.</summary>
public sealed record ErpMesa(
    string ErpKey,
    string SalaCode,
    string Code,
    string Name,
    int Seats,
    int Order,
    bool Active);
