using BrameVan.Models;

namespace BrameVan.Events;

/// <summary>
/// Event aggregator payload for matrix execution progress updates.
/// </summary>
public record MatrixExecutionProgressPayload(
    int CurrentRow,
    int CurrentColumn,
    int TotalCells,
    int CompletedCells,
    MatrixCellStatus Status);
