/*
 * Carries a Windows app repair's success flag and detail text.
 */
namespace NetworkQualification.Client;

public sealed record WindowsAppRepairResult(bool Success, string Detail);
