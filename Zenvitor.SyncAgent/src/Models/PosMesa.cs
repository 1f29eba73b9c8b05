/*
 * Immutable table record; the room key and name may be null, but the room id may not.
 */
namespace Zenvitor.SyncAgent.Models;

public sealed record PosMesa(
    long MesaId,
    string CompanyId,
    string ErpKey,
    long SalaId,
    string? SalaErpKey,
    string? SalaName,
    string Code,
    string Name,
    int Seats,
    int Order,
    bool Active);
