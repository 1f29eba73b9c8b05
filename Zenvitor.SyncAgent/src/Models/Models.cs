/*
 * Immutable positional records with value equality; each carries a numeric id plus a company id
 * and an ERP key.
 */
namespace Zenvitor.SyncAgent.Models;

/// <summary>
/// Table ids are nullable, while the assigned table's ERP key, code and name are plain strings.
/// </summary>
public sealed record PosReservation(
    long ReservaId,
    string CompanyId,
    string ErpKey,
    string Status,
    DateTime ReservationAt,
    int People,
    string CustomerId,
    string CustomerName,
    string CustomerPhone,
    string CustomerEmail,
    long? PreferredTableId,
    long? AssignedTableId,
    string AssignedTableErpKey,
    string AssignedTableCode,
    string AssignedTableName,
    string RoomErpKey,
    string RoomName,
    string Preferences,
    string Notes,
    bool Deleted
);

public sealed record PosSala(
    long SalaId,
    string CompanyId,
    string ErpKey,
    string Name,
    int Order,
    bool Active
);
