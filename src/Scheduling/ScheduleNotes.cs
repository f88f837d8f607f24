/*
 * Recognises note lines shaped like "Severity CODE:" whose code is a known generated code.
 * UserNotes strips the current review text and these lines from a stored field. Findings condenses
 * a set of issues into a single "; "-joined summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObtaVio.Scheduling
{
 /// <summary>
 /// Separates user-written notes from findings that ObtaVio wrote into the same text field.
 /// </summary>
 public static class ScheduleNotes
 {
  /// <summary>
  /// Codes matched exactly.
  /// </summary>
  static readonly HashSet<string>FixedCodes=new HashSet<string>{"WIZARD_PLACEMENT_REVIEW","DESIGN_INPUTS_CHANGED","MEASURED_INPUTS_STALE","DESIGN_REFERENCE_MISSING","STRENGTH_REFERENCE","DESIGN_BASIS_MISSING","DESIGN_BASIS_CHANGED","DESIGN_EVIDENCE_STALE","MEMBER_CONTEXT_MISSING","AGGREGATE_SIZE_MISSING","LINK_CLOSURE_UNDEFINED","BS_TOLERANCE_DIMENSION_MISSING","BS_BEND_RADIUS_FAIL","PROJECT_LINK_SPACING_FAIL","COVER_ZERO","BAR_TOO_LONG","STANDARD_INPUT_INVALID","BS_SHAPE_REVIEW","MATERIAL_INVALID","MARK_CONFLICT","DUPLICATE_SPECIFICATION","MIXED_STANDARDS"};
  /// <summary>
  /// Rule roots that only count as generated when followed by one of the suffixes in Generated,
  /// such as COVER_FAIL.
  /// </summary>
  static readonly string[]RuleCodes=new[]{"COVER","CLEAR_SPACING","ANCHORAGE","ANCHORAGE_INPUT","MINIMUM_STEEL","MAXIMUM_STEEL","CRACK_CONTROL","LINK_SPACING","LINK_DIAMETER","TRANSVERSE_AREA","RESTRAINT","LAP_LENGTH","CURTAILMENT","LAP_CONFINEMENT","SPLICE_PERCENT","PUNCHING_DETAIL","INTEGRITY_STEEL","OPENING_TRIM","LANDING_ANCHORAGE","SHEAR_EXEMPTION","HORIZONTAL_CLEAR_SPACING","VERTICAL_CLEAR_SPACING","COLUMN_BAR_DIAMETER","COLUMN_BAR_COUNT","COLUMN_MINIMUM_STEEL","COLUMN_MAXIMUM_STEEL","BEAM_MAXIMUM_STEEL","LINK_LEG_SPACING","SIDE_FACE_SPACING","SIDE_FACE_DIAMETER","STEEL_YIELD_STRENGTH","DESIGN_STEEL_STRESS"};

  static bool Generated(string note)
  {var m=Regex.Match(note,@"^(Not checked|Error|Warning)\s+([A-Z][A-Z0-9_]*)\s*:");
   // The code must start the note in upper case after the severity and end with a colon. "Warning
   // COVER_FAIL: ..." matches, while lower-case codes never do.
   if(!m.Success)return false;var code=m.Groups[2].Value;
   return FixedCodes.Contains(code)||RuleCodes.Any(root=>new[]{"MISSING","INCOMPLETE","FAIL","NOT_CHECKED","UNIT_INVALID","RELATION_INVALID"}.Any(suffix=>code==root+"_"+suffix));
  }

  public static string UserNotes(string stored,string currentReview)
  {var text=stored??"";if(!String.IsNullOrEmpty(currentReview))text=text.Replace(currentReview,"");
   // Splits on semicolons or line breaks and trims each piece. Generated and empty pieces are
   // dropped, and duplicates are removed with ordinal comparison, keeping first-seen order.
   return String.Join("; ",Regex.Split(text,@";|\r?\n").Select(s=>s.Trim()).Where(s=>s.Length>0&&!Generated(s)).Distinct(StringComparer.Ordinal));
  }

  public static string Findings(IEnumerable<ScheduleIssue>source)
  {var findings=source.GroupBy(f=>new{f.Code,f.Severity,f.Message,f.Required,f.Provided,f.RuleReference}).Select(g=>g.First()).ToList();
   var parts=findings.Where(f=>f.Severity!="Not checked").Select(f=>f.Severity+": "+f.Message).ToList();
   if(findings.Any(f=>f.Code=="DESIGN_BASIS_MISSING"))parts.Add("Design code not selected. Choose SANS 10100 or BS 8110 using Design code.");
   var checks=findings.Where(f=>f.Severity=="Not checked"&&f.Code!="DESIGN_BASIS_MISSING").ToList();
   // Trailing MISSING, INCOMPLETE or NOT_CHECKED is stripped: "ANCHORAGE_MISSING" becomes
   // "anchorage", while "COVER_FAIL" becomes "cover fail".
   if(checks.Count>0){var groups=checks.Select(f=>Regex.Replace(f.Code,"_(MISSING|INCOMPLETE|NOT_CHECKED)$","").Replace('_',' ').ToLowerInvariant()).Distinct().ToList();parts.Add("Checks awaiting inputs: "+String.Join(", ",groups)+". Open schedule checks for details.");}
   return String.Join("; ",parts);
  }
 }
}
