namespace Zenvitor.SyncAgent.Models;

// Categoria ERP mapeada para o agente.
//
// ErpKey: chave da categoria como string.
// ParentErpKey: chave da categoria pai.
public sealed record ErpCategory(
    string ErpKey,
    string? ParentErpKey,
    string Name,
    string? Description,
    int Order,
    bool Active);
