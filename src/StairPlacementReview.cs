/*
 * Collects placement problems as role-tagged issues when review is enabled or the role is
 * editable, and otherwise raises them as ArgumentException; collected issues are then copied onto
 * the scene and the bars they match.
 */
using System; using System.Collections.Generic; using System.Linq; using ObtaVio.Core; namespace ObtaVio.Geometry; public sealed class StairPlacementIssue{public string Role{ get; set; } = "";public string Message{ get; set; }="";}
 public sealed class StairPlacementReview{readonly List<StairPlacementIssue>issues;readonly Func<string,bool>editableRole;public bool Enabled{ get; }
  public StairPlacementReview(bool enabled,IEnumerable<StairPlacementIssue>existing=null,Func<string,bool>editableRole=null){Enabled=enabled;issues=(existing??Enumerable.Empty<StairPlacementIssue>()).ToList();this.editableRole=editableRole;}
  /// <summary>
  /// Issues are deduplicated by role and message together.
  /// </summary>
  public void Require(bool condition,string message,string role=""){if(condition)return;if(!Enabled&&editableRole?.Invoke(role)!=true)throw new ArgumentException(message);if(!issues.Any(i=>i.Role==role&&i.Message==message))issues.Add(new StairPlacementIssue{Role=role,Message=message});}
  public void Check(Action check,string role=""){try{check();}catch(ArgumentException exception){Require(false,exception.Message,role);}} public void CheckStock(Bar bar){if(!Enabled)WizardBars.CheckStockLength(bar);else Check(()=>WizardBars.CheckStockLength(bar),bar.DetailRole);}
  /// <summary>
  /// A bar receives issues with an empty role, its own role, or a role followed by a hyphen: role
  /// F1 reaches F1-top but not F10.
  /// </summary>
  public void Publish(StairScene scene){scene.PlacementIssues=issues.ToList();foreach(var bar in scene.Bars)bar.PlacementWarnings=bar.PlacementWarnings.Concat(issues.Where(i=>i.Role==""||i.Role==bar.DetailRole||bar.DetailRole.StartsWith(i.Role+"-",StringComparison.Ordinal)).Select(i=>i.Message)).Distinct().ToList();}}
