namespace MaintenanceMachine.Core.Printers;

/// <summary>
/// A document waiting in a printer's queue.
/// </summary>
/// <param name="Id">Windows' own job number, unique on that computer only.</param>
/// <param name="PrinterName">The printer it's waiting for.</param>
/// <param name="Document">The document's name.</param>
/// <param name="Owner">Who sent it.</param>
/// <param name="Submitted">When it was sent, if Windows could say.</param>
/// <param name="Flags">Raw status flags, kept for diagnostics.</param>
public sealed record PrintJob(
    uint Id,
    string PrinterName,
    string Document,
    string Owner,
    DateTimeOffset? Submitted,
    JobFlags Flags)
{
    /// <summary>
    /// How long a job has to sit untouched before we call it stuck.
    ///
    /// Ten minutes is generous on purpose: a job that's genuinely spooling a big
    /// document shouldn't already be declared stuck. A job that *errors* out is
    /// caught earlier, by its error flags.
    /// </summary>
    public static readonly TimeSpan StuckAfter = TimeSpan.FromMinutes(10);

    /// <summary>
    /// True when this job has visibly gone wrong, either flagged as an error or
    /// sitting there while nothing is printing it.
    /// </summary>
    public bool IsStuck(DateTimeOffset now)
    {
        // A document that has printed, or is gone, is finished however long it has sat in the queue.
        if ((Flags & FinishedFlags) != 0)
            return false;

        // Finished flags are tested first, so a printed or deleted job that also carries Error is
        // not stuck. Trouble comes before Printing, so a job that is printing but offline or out
        // of paper still counts as stuck.
        if ((Flags & TroubleFlags) != 0)
            return true;

        // A printing job with no trouble flag is moving, however long ago it was sent.
        if (Flags.HasFlag(JobFlags.Printing))
            return false;

        // With no submission time the age can't be judged, so such a job is never stuck on age
        // alone. Sent at 10:00: stuck at 10:11, but not at exactly 10:10, since the test is
        // strictly greater.
        return Submitted is { } submitted && now - submitted > StuckAfter;
    }

    /// <summary>
    /// What a document that is done carries: printed, deleted, sent in full, or kept after printing.
    /// </summary>
    private const JobFlags FinishedFlags =
        JobFlags.Printed | JobFlags.Deleted | JobFlags.Complete | JobFlags.Retained;

    /// <summary>
    /// Everything that counts as trouble, and therefore as "stuck".
    /// </summary>
    private const JobFlags TroubleFlags =
        JobFlags.Error | JobFlags.Deleting | JobFlags.Offline |
        JobFlags.PaperOut | JobFlags.Blocked | JobFlags.UserInterventionRequired;
}
