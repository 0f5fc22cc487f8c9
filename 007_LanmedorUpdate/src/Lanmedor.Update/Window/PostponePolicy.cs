/*
 * Lists whether a postpone was granted or its limit was reached.
 */
namespace Lanmedor.Update.Window;

public enum PostponeOutcome
{
    Postponed,
    LimitReached,
}
