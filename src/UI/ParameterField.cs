/*
 * Holds one editable input for the reinforcement dialogs and raises change notifications that a
 * bound view can follow. Normalize checks the current text against Kind and the sign, zero and
 * required flags, throws an ArgumentException whose message names Label, and returns
 * culture-neutral text.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Globalization;
namespace ObtaVio.UI {
 public class ParameterField : INotifyPropertyChanged {
  string kind="Text"; bool isEnabled=true; string value="";
  public event PropertyChangedEventHandler PropertyChanged;
  /// <summary>
  /// ReadOnly is derived from Kind, so changing Kind also announces ReadOnly.
  /// </summary>
  public string Key {get;set;} public string Label {get;set;} public string Kind{get{return kind;}set{kind=value;if(PropertyChanged!=null){PropertyChanged(this,new PropertyChangedEventArgs("Kind"));PropertyChanged(this,new PropertyChangedEventArgs("ReadOnly"));}}}
  public bool ReadOnly{get{return Kind=="ReadOnly";}} public string Section {get;set;} public string PropertyName {get;set;}
  public bool AllowNegative {get;set;} public bool AllowZero {get;set;} public bool Required {get;set;} public string[] Choices {get;set;}
  public string EnabledBy {get;set;} public string EnabledValue {get;set;}
  /// <summary>
  /// IsEnabled notifies only on a real change, while Value below notifies on every assignment.
  /// </summary>
  public bool IsEnabled { get{return isEnabled;} set{ if(isEnabled!=value){isEnabled=value;if(PropertyChanged!=null)PropertyChanged(this,new PropertyChangedEventArgs("IsEnabled"));}}}
  /// <summary>
  /// Null is stored as an empty string, so Value is never null.
  /// </summary>
  public string Value { get{return value;} set{ this.value=value??""; if(PropertyChanged!=null)PropertyChanged(this,new PropertyChangedEventArgs("Value")); } }
  public string Normalize() {
   if(Kind=="Choice"){if(Choices==null||!Choices.Contains(Value))throw new ArgumentException("Choose "+Label+".");return Value;}
   if(Kind=="Number"||Kind=="Integer"){double d;
    // The current culture is tried first, then the invariant culture. For example, "2.5" under a
    // culture that uses a comma for decimals fails the first parse and is read as 2.5 by the
    // second.
    if(!double.TryParse(Value,NumberStyles.Float,CultureInfo.CurrentCulture,out d)&&!double.TryParse(Value,NumberStyles.Float,CultureInfo.InvariantCulture,out d))throw new ArgumentException(Label+" must be numeric.");
    // NaN and infinity are always rejected. Unless AllowNegative is set, zero is accepted only
    // when AllowZero is set.
    if(double.IsNaN(d)||double.IsInfinity(d)||(!AllowNegative&&(AllowZero?d<0:d<=0)))throw new ArgumentException(Label+(AllowZero?" cannot be negative.":" must be positive."));
    // Integer values must be whole and at most 10000; the lower bound comes from the sign checks
    // above.
    if(Kind=="Integer"&&(d!=Math.Truncate(d)||d>10000))throw new ArgumentException(Label+" must be a whole number from 1 to 10000.");
    // Round-trip invariant formatting stores the number with a dot decimal separator in every
    // culture.
    return d.ToString("R",CultureInfo.InvariantCulture);
   }
   // Any other Kind, including ReadOnly and Text, is only checked for blank text when Required is
   // set, and is returned trimmed.
   if(Required&&string.IsNullOrWhiteSpace(Value))throw new ArgumentException("Enter "+Label+".");
   return Value.Trim();
  }
 }
}
