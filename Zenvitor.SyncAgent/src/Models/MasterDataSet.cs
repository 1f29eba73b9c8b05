/*
 * Bundles five read-only lists of ERP records (categories, rooms, tables, products, modifiers)
 * into one container whose lists can be replaced.
 */
using System;
using System.Collections.Generic;

namespace Zenvitor.SyncAgent.Models;

public sealed class MasterDataSet
{
    /// <summary>
    /// Each list starts as an empty array, so a list never assigned reads as zero items rather than
    /// null.
    /// </summary>
    public IReadOnlyList<ErpCategory> Categories { get; set; } = Array.Empty<ErpCategory>();
    public IReadOnlyList<ErpSala> Rooms { get; set; } = Array.Empty<ErpSala>();
    public IReadOnlyList<ErpMesa> Tables { get; set; } = Array.Empty<ErpMesa>();
    public IReadOnlyList<ErpProduct> Products { get; set; } = Array.Empty<ErpProduct>();
    public IReadOnlyList<ErpProductModifier> ProductModifiers { get; set; } = Array.Empty<ErpProductModifier>();
}
