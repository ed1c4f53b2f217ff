/*
 * Billing period lengths; Month is first, so default(PeriodKind) is Month.
 */
namespace SolveLin.Core.Billing;

public enum PeriodKind { Month, Quarter, Year }
