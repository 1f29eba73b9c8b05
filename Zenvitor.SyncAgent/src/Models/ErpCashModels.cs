/*
 * Immutable records carry dining rooms and closed register shifts, with their per-method payment
 * totals, toward the ERP, and report each write's outcome under its ERP key.
 */
namespace Zenvitor.SyncAgent.Models;

public sealed record ErpSala(
    string ErpKey,
    string Code,
    string Name,
    string Description,
    int Order,
    bool Active);

public sealed record ErpShiftPayment(
    int MethodId,
    string Method,
    decimal Total);

public sealed record ErpShiftClosure(
    int Id,
    int RegisterTypeId,
    string RegisterName,
    DateTime OpenedAt,
    DateTime ClosedAt,
    string Workstation,
    int OperatorId,
    string OperatorName,
    decimal OpeningBalance,
    decimal StoredClosingBalance,
    decimal SalesTotal,
    decimal ReceivedTotal,
    decimal CashExpected,
    decimal PhysicalCash,
    decimal CashDifference,
    int Documents,
    decimal Items,
    int OpenAccounts,
    IReadOnlyList<ErpShiftPayment> Payments)
{
    /// <summary>
    /// Built only from Id, so the same shift always gets the same key; Id 42 gives
    /// SUB_UNIDADES_CAIXAS:42.
    /// </summary>
    public string ErpKey => $"SUB_UNIDADES_CAIXAS:{Id}";
}

public sealed record ErpUpsertResult(string ErpKey, SyncEntityResult Result);
