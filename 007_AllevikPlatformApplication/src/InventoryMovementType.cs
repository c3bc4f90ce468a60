namespace Allevik.Platform.Application;

/// <summary>
/// Stock movement types (BelgeDetaylari.Turu) costing tells apart: purchases and period inputs
/// (the lot entries the costing store reads, types 1 and 11) feed lot prices; production
/// consumption (25) and its waste (27) are the exits FIFO reprices.
/// </summary>
public enum InventoryMovementType
{
    Purchase = 1,
    PeriodInput = 11,
    ProductionExit = 25,
    WorkOrderExit = 27
}
