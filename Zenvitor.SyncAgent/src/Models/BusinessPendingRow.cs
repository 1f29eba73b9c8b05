namespace Zenvitor.SyncAgent.Models;

// Contagem de registros pendentes por entidade e tabela.
//
// Formato do Total: long cobre o caso de bases grandes.
public sealed record BusinessPendingRow(
    string EntityType,
    string TableName,
    long   Total);
