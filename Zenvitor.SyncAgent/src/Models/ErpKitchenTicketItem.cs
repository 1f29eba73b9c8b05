namespace Zenvitor.SyncAgent.Models;

// Linha de pedido de cozinha lida do ERP.
public sealed record ErpKitchenTicketItem(
    int       PedidoItemId,
    int?      DocumentId,
    int?      LineId,
    int?      TableId,
    string?   TableCode,
    string?   RoomCode,
    string?   BatchCode,
    string?   Destination,
    DateTime  SentAt,
    DateTime? PreparationAt,
    DateTime? ReadyAt,
    DateTime? ServedAt,
    string?   OperatorId,
    string?   Notes,
    string    ProductCode,
    string    Description,
    decimal   Quantity,
    decimal   UnitPriceWithoutTax,
    decimal   TaxRate,
    decimal   TotalWithoutTax,
    decimal   TaxValue,
    decimal   TotalWithTax,
    bool      Removed);
