using System;

namespace Zenvitor.SyncAgent.Models;

/// <summary>
/// Keyed by company and reservation code; nullable table and room fields mean a booking need not be
/// tied to a seat. Deleted marks removal rather than dropping the record.
/// </summary>
public sealed record KdsReservation(
    string CompanyId,
    string ReservationCode,
    string Status,
    DateTime ReservationAt,
    int People,
    string? CustomerId,
    string CustomerName,
    string? CustomerPhone,
    string? CustomerEmail,
    int? MesaId,
    string? MesaCode,
    string? MesaName,
    int? SalaId,
    string? SalaName,
    string? Preferences,
    string? Notes,
    string Source,
    long? WebReservationId,
    string WebErpId,
    string? SyncUuid,
    bool Deleted);

public sealed record ErpSala(
    string ErpKey,
    string Code,
    string Name,
    string? Description,
    int Order,
    bool Active);

/// <summary>
/// Unlike the kitchen-side record, an ERP booking always names a table.
/// </summary>
public sealed record ErpReservation(
    string ErpKey,
    int MesaId,
    string MesaCode,
    string? MesaName,
    string? SalaCode,
    string CustomerName,
    DateTime ReservationAt,
    int People,
    string Status);

/// <summary>
/// Pairs each ERP key with its own outcome, so one failing item does not hide the rest.
/// </summary>
public sealed record ErpUpsertResult(
    string ErpKey,
    SyncEntityResult Result);
