/*
 * Immutable records describing a kitchen ticket and its lines, where each line points to an item
 * by numeric id and by key.
 */
using System;
using System.Collections.Generic;

namespace Zenvitor.SyncAgent.Models;

public sealed record PosKitchenTicket(
    long TicketId,
    string CompanyId,
    string ErpKey,
    long PedidoId,
    string PedidoErpKey,
    string Destination,
    string Status,
    DateTime SentAt,
    string OperatorId,
    string BatchId,
    string Notes,
    IReadOnlyList<PosKitchenTicketItem> Items);

/// <summary>
/// Quantity is decimal, so fractional amounts are held exactly.
/// </summary>
public sealed record PosKitchenTicketItem(
    long TicketItemId,
    string ErpKey,
    long ItemId,
    string ItemErpKey,
    decimal Quantity,
    string Snapshot);
