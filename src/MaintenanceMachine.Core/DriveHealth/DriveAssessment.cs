/*
 * Bundles a drive verdict with its headline, reasons and advice as one immutable record.
 */
namespace MaintenanceMachine.Core.DriveHealth;

public sealed record DriveAssessment(
    DriveVerdict Verdict,
    string Headline,
    IReadOnlyList<string> Reasons,
    string Advice);
