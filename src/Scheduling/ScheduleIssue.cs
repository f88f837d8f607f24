/*
 * Holds one schedule finding as plain data: the required and provided values, a rule reference,
 * the severity, the member, the marks and the affected bar IDs.
 */
using System.Collections.Generic;

namespace ObtaVio.Scheduling;

/// <summary>
/// A schedule condition that can be inspected as data.
/// </summary>
public sealed class ScheduleIssue
{
    public double? Required { get; set; }
    public double? Provided { get; set; }
    public string RuleReference { get; set; } = "";
    public string Key { get; set; }
    public string Code { get; set; }
    public string Severity { get; set; }
    public string Member { get; set; }
    public string Marks { get; set; }
    public List<string> BarIds { get; set; } = new();
    /// <summary>
    /// Computed from BarIds each time it is read, so it follows changes to that list.
    /// </summary>
    public int BarCount => BarIds.Count;
    public string Message { get; set; }
}
