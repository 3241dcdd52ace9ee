/*
 * Three modes for how deleted items are treated.
 */
namespace MemoryVault.Core.Models;

public enum DeletedItemsFilter
{
    Exclude = 0,
    Include = 1,
    Only = 2
}
