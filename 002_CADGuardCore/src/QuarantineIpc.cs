using System;
using System.Collections.Generic;
namespace CADGuard.Core {
/// <summary>
/// Result of a quarantine action. Setters are internal, so only this assembly fills it in.
/// </summary>
public sealed class WorkerActionReport {
  public int Schema { get; internal set; }
  public string Action { get; internal set; }
  public bool Complete { get; internal set; }
  public IList<WorkerActionItem> Items { get; internal set; } = new List<WorkerActionItem>();
  public IList<string> Warnings { get; internal set; } = new List<string>();
}
/// <summary>
/// One per-file outcome.
/// </summary>
public sealed class WorkerActionItem {
  public string Id { get; internal set; }
  public string QuarantineId { get; internal set; }
  public string Status { get; internal set; }
  public string Message { get; internal set; }
  public string OriginalPath { get; internal set; }
}
}
