/*
 * Declares two immutable positional records that hold reservation data: a wide one with optional
 * customer, table and room details plus a deletion flag, and a narrower one with mostly required
 * fields.
 */
using System;

namespace Zenvitor.SyncAgent.Models;

/// <summary>
/// Record equality compares all twenty-one positional values, including the nullable ones and
/// Deleted.
/// </summary>
public sealed record KdsReservation(
    string CompanyId,
    string ErpKey,
    string Status,
    DateTime ReservationAt,
    int People,
    string? CustomerId,
    string CustomerName,
    string? CustomerPhone,
    string? CustomerEmail,
    int? AssignedTableId,
    string? AssignedTableCode,
    string? AssignedTableName,
    int? RoomId,
    string? RoomName,
    string? Preferences,
    string? Notes,
    string Source,
    long? WebReservaId,
    string WebErpKey,
    string? ReplacesReservationId,
    bool Deleted);

/// <summary>
/// Only MesaName and SalaCode are declared nullable here, and ErpKey is the one field name shared
/// with KdsReservation.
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

