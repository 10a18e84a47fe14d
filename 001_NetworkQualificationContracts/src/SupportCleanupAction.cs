namespace NetworkQualification.Contracts;

/// <summary>Outcome of one isolated cleanup operation.</summary>
/// <param name="Category">The component category attempted for cleanup.</param>
/// <param name="Target">The resource or package target attempted for cleanup.</param>
/// <param name="Outcome">The operational outcome of the cleanup attempt.</param>
/// <param name="Detail">A redacted explanation for the operational outcome.</param>
public sealed record SupportCleanupAction(string Category, string Target, string Outcome, string Detail);
