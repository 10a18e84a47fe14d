/*
 * Declares the types for a throughput test's phase, its progress fraction and the final metrics
 * pair.
 */
using NetworkQualification.Contracts;

namespace NetworkQualification.Client;

public enum ThroughputPhase { Download, Upload }

public sealed record ThroughputProgress(ThroughputPhase Phase, double FractionComplete);

public sealed record ThroughputTestResult(ThroughputMetrics Throughput, LoadedLatencyMetrics LoadedLatency);
