/*
 * Holds a snapshot of the counters and report totals from vision observation processing, passed
 * around as a single immutable value.
 */
namespace AlvaTo.Service.Backend;

public sealed record ChromeVisionObservationDiagnostics(long Observations, long Invalid, long Stale, long Duplicate, long GapResets, long Valid, long NoFace, long Face, long YawQualifiedSamples, long PitchQualifiedSamples, long EmittedReports, long MultipleFaceReports, long FaceMissingReports, long HeadYawReports, long HeadPitchReports);
