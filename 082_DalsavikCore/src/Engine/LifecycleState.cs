/*
 * Workflow lifecycle stages; the final line's names are aliases of the first four.
 */
namespace Dalsavik.Core.Engine;

public enum LifecycleState
{
    Draft,
    Validated,
    Approved,
    Active,
    Inactive = Draft, Designed = Draft, Validating = Draft, HilPending = Validated, Staging = Approved, Published = Active
}
