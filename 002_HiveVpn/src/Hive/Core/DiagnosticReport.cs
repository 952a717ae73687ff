/*
 * Records one diagnostic run: when it finished and its named checks.
 */
namespace Hive.Core;

public sealed record DiagnosticCheck(string Name, string State, string Detail);

public sealed record DiagnosticReport(DateTimeOffset CompletedAt, DiagnosticCheck[] Checks);
