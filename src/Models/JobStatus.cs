/*
 * Job status strings stored in Job.Status; All lists the four, Planned first.
 */
namespace SolveLin.Core.Models;

public static class JobStatus
{
    public const string Planned = "Planifié", InProgress = "En cours", Done = "Terminé", Cancelled = "Annulé";
    public static readonly string[] All = { Planned, InProgress, Done, Cancelled };
}
