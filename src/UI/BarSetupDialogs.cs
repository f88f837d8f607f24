/*
 * Builds the bar setup window, which edits the drawing-level reinforcement defaults and annotation
 * appearance and turns the edits back into settings. BarSetupInputs.Fields makes one
 * ParameterField per setting and assigns each one to a tab section. BarSetupDialog lays those
 * fields out, and its Appearance tab hands the same field objects to BarAppearancePreview, which
 * redraws a sample callout whenever any field's Value changes. Apply runs TryPrepare, which passes
 * the fields to Parse. If Parse throws, the window shows the message and stays open.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using System.Windows.Media; using ObtaVio.Core; using ObtaVio.Scheduling; using ObtaVio.Standards;
namespace ObtaVio.UI {
 /// <summary>
 /// Draws a fixed sample label, leader, arrowhead and bar, reading every style choice by key. The
 /// fields must include Font, TextHeight, the four colours, Highlight, Underline, Line,
 /// CurtailmentStyle, SingleLabel and GroupLabel, or the dictionary lookup throws. Setting
 /// LightBackground redraws at once because the background and the palette mapping both depend on
 /// it.
 /// </summary>
 public sealed class BarAppearancePreview:FrameworkElement { readonly Dictionary<string,ParameterField> fields; readonly bool british; bool light; public bool LightBackground{get{return light;}set{light=value;InvalidateVisual();}}
 /// <summary>
 /// Only a change to a field's Value redraws the preview; no other field property does.
 /// </summary>
 public BarAppearancePreview(IEnumerable<ParameterField> inputs,bool british){fields=inputs.ToDictionary(f=>f.PropertyName);this.british=british;Height=240;MinWidth=220;foreach(var f in fields.Values) f.PropertyChanged+=delegate(object s,System.ComponentModel.PropertyChangedEventArgs e){if(e.PropertyName=="Value")InvalidateVisual();};AutomationProperties.SetAutomationId(this,"ObtaVio.BarSetup.LivePreview");}
 /// <summary>
 /// An index that does not parse or lies outside 1 to 255 falls back to 7, so half-typed input
 /// still draws: "300" or "" both render as colour 7.
 /// </summary>
 string Value(string key){return fields[key].Value;} Brush Colour(string key){short c;if(!short.TryParse(Value(key),out c)||c<1||c>255)c=7;return new SolidColorBrush(CadColourPalette.Display(c,light));}
 FormattedText Text(string text,Brush brush,double size=12){return new FormattedText(text,CultureInfo.CurrentCulture,FlowDirection.LeftToRight,new Typeface(string.IsNullOrWhiteSpace(Value("Font"))?"Arial":Value("Font")),size,brush,VisualTreeHelper.GetDpi(this).PixelsPerDip);}
 /// <summary>
 /// Drawing below uses a 300 by 240 design space that the scale maps onto the actual size, so at
 /// 600 pixels wide an x of 150 lands at 300. Each size is floored at 1 so the scale is never zero
 /// before layout.
 /// </summary>
 protected override void OnRender(DrawingContext dc){base.OnRender(dc);double width=Math.Max(ActualWidth,1),height=Math.Max(ActualHeight,1);dc.DrawRectangle(light?Brushes.White:new SolidColorBrush(Color.FromRgb(32,39,43)),null,new Rect(0,0,width,height));dc.PushClip(new RectangleGeometry(new Rect(0,0,width,height)));dc.PushTransform(new ScaleTransform(width/300,height/240));
  // Text height is parsed in the current culture first, then the invariant culture, so "2,5" and
  // "2.5" both work, with 2.5 as the fallback. The font size is seven times that height, clamped
  // to 11 to 26: 2.5 mm gives 17.5 and 5 mm gives 26. The label text comes from
  // ScheduleService.Label. Highlighting enlarges only the first ordinal match of the mark by 10
  // percent; a format without the mark highlights nothing.
  var muted=light?Brushes.DimGray:Brushes.LightGray;dc.DrawText(Text("EXAMPLE REINFORCEMENT",muted,11),new Point(18,15));double paper;if(!double.TryParse(Value("TextHeight"),NumberStyles.Float,CultureInfo.CurrentCulture,out paper)&&!double.TryParse(Value("TextHeight"),NumberStyles.Float,CultureInfo.InvariantCulture,out paper))paper=2.5;double size=Math.Max(11,Math.Min(26,paper*7));var group=new Bar{GroupId="preview",Quantity=3,Grade=british?"H":"Y",Diameter=16,Mark="12",Spacing=150,PositionCode="B1",Member="Beam 1"};var s=new Settings();s.BarSetup.CustomAppearance=true;s.BarSetup.SingleLabel=Value("SingleLabel");s.BarSetup.GroupLabel=Value("GroupLabel");string label=ScheduleService.Label(group,s);var labelText=Text(label,Colour("TextColor"),size);if(Value("Highlight")=="Yes"){int index=label.IndexOf(group.Mark,StringComparison.Ordinal);if(index>=0){labelText.SetForegroundBrush(Colour("MarkColor"),index,group.Mark.Length);labelText.SetFontSize(size*1.1,index,group.Mark.Length);}}dc.DrawText(labelText,new Point(28,54));
  // The underline sits 2 units below the measured label and is capped at x 284, so a long label's
  // underline stops inside the frame.
  var line=new Pen(Colour("LeaderColor"),1.6);var tail=new Point(148,176);dc.DrawLine(line,tail,new Point(177,94));dc.DrawLine(line,new Point(177,94),new Point(28,94));if(Value("Underline")=="Yes")dc.DrawLine(line,new Point(28,54+labelText.Height+2),new Point(Math.Min(284,28+labelText.Width),54+labelText.Height+2));
  var arrow=new StreamGeometry();using(var geom=arrow.Open()){geom.BeginFigure(tail,true,true);geom.LineTo(new Point(147,164),true,false);geom.LineTo(new Point(156,168),true,false);}dc.DrawGeometry(Colour("LeaderColor"),null,arrow);
  var bar=new Pen(Colour("BarColor"),2);if(Value("Line")=="Double"){dc.DrawLine(bar,new Point(29,174),new Point(269,174));dc.DrawLine(bar,new Point(29,180),new Point(269,180));dc.DrawLine(bar,new Point(29,174),new Point(29,151));dc.DrawLine(bar,new Point(35,174),new Point(35,151));dc.DrawLine(bar,new Point(263,174),new Point(263,151));dc.DrawLine(bar,new Point(269,174),new Point(269,151));}else{dc.DrawLine(bar,new Point(32,177),new Point(266,177));dc.DrawLine(bar,new Point(32,177),new Point(32,151));dc.DrawLine(bar,new Point(266,177),new Point(266,151));}
  if(Value("CurtailmentStyle")=="Slash")dc.DrawLine(bar,new Point(26,184),new Point(38,170));else{dc.DrawLine(bar,new Point(32,151),new Point(32,139));dc.DrawLine(bar,new Point(32,139),new Point(40,143));dc.DrawLine(bar,new Point(40,143),new Point(32,146));}
  // The two Pops remove the scale transform and then the clip, which reverses the order they were
  // pushed in.
  dc.DrawText(Text("Text, mark, leader and bar colours",muted,11),new Point(18,211));dc.Pop();dc.Pop();}
 }
 public static class BarSetupInputs {
  /// <summary>
  /// The number helper passes false where BeamInputs passes its int-property flag, so Parse
  /// enforces the whole-number rules for Members and the colours.
  /// </summary>
  static ParameterField N(string key,string label,double value,bool zero=false){return WizardFields.Number(key,label,value,false,zero);} static ParameterField T(string key,string label,string value){return WizardFields.Text(key,label,value);} static ParameterField K(string key,string label,string value,params string[] choices){return WizardFields.Choice(key,label,value,choices);}
  /// <summary>
  /// The standard family sets the grade list and the defaults for a blank grade or shape code:
  /// British uses H and 00, others use Y and 20. Only Cover and Stagger accept zero.
  /// </summary>
  public static List<ParameterField> Fields(Settings s){var a=s.BarSetup;bool british=ProjectCodes.Family(s)=="British";var fields=new List<ParameterField>{T("Member","Default member",a.Member),T("Tag","Default tag",a.Tag),K("Grade","Steel notation",string.IsNullOrWhiteSpace(a.Grade)?(british?"H":"Y"):a.Grade,british?new[]{"H","A","B","C","D","S","X"}:new[]{"Y","R"}),K("ShapeCode","Default shape code",string.IsNullOrWhiteSpace(a.ShapeCode)?(british?"00":"20"):a.ShapeCode,british?BritishShapes.Codes:StandardService.SupportedCodes),N("Diameter","Default diameter mm",s.DefaultDiameter),N("Spacing","Default spacing mm",s.DefaultSpacing),N("Cover","Default cover mm",s.DefaultCover,true),K("Mode","Default bar type",a.Placement.Mode,"Single","Group","ABR","Staggered","Stepped","Fanned","Multizone"),N("Step","Stepped length increment mm",a.Placement.Step),N("Stagger","Alternate bar offset mm",a.Placement.Stagger,true),N("Members","Number of identical members",a.Placement.MemberMultiplier),K("Display","Group display",a.Placement.Display,"Representative","All"),
   K("Font","Annotation font",a.Font,"Arial","Calibri","Segoe UI"),N("Scale","Drawing scale denominator",s.AnnotationScale),N("TextHeight","Printed text height mm",s.PaperTextHeight),N("TextColor","Text colour",a.TextColor),N("MarkColor","Mark colour",a.MarkColor),N("LeaderColor","Leader / range colour",a.LeaderColor),N("BarColor","Bar colour",a.BarColor),K("Underline","Underline callouts",a.Underline?"Yes":"No","Yes","No"),K("Highlight","Highlight bar mark",a.HighlightMark?"Yes":"No","Yes","No"),K("Line","Bar drawing",a.DoubleLine?"Double":"Single","Single","Double"),K("CurtailmentStyle","Curtailment marker style",a.CurtailmentStyle,"Flag","Slash"),T("SingleLabel","Single bar label",a.SingleLabel),T("GroupLabel","Group label",a.GroupLabel)};
   // Only Stagger may be negative. Listed styling keys go to Appearance, keys ending in Label go
   // to Label formats, and the rest go to Bar defaults.
   fields.Single(f=>f.PropertyName=="Stagger").AllowNegative=true;foreach(var f in fields)f.Section=new[]{"Font","Scale","TextHeight","TextColor","MarkColor","LeaderColor","BarColor","Underline","Highlight","Line","CurtailmentStyle"}.Contains(f.PropertyName)?"Appearance":(f.PropertyName.EndsWith("Label")?"Label formats":"Bar defaults");return fields;}
  /// <summary>
  /// The JSON round trip builds a separate copy, so a failure partway through leaves the caller's
  /// settings untouched. Members must be whole: 3 passes and 2.5 throws. The model text height is
  /// scale times paper height, for example 50 × 2.5 = 125. Colours must be whole numbers from 1 to
  /// 255; here they throw rather than fall back to 7 as in the preview. Validate runs last, so any
  /// rule failure throws instead of returning settings.
  /// </summary>
  public static Settings Parse(Settings old,IEnumerable<ParameterField> fields){var s=Json.Read<Settings>(Json.Write(old));var v=fields.ToDictionary(f=>f.PropertyName,f=>f.Normalize());Func<string,double> number=k=>double.Parse(v[k],CultureInfo.InvariantCulture);var a=s.BarSetup;a.Member=v["Member"];a.Tag=v["Tag"];a.Grade=v["Grade"];a.ShapeCode=v["ShapeCode"];s.DefaultDiameter=number("Diameter");s.DefaultSpacing=number("Spacing");s.DefaultCover=number("Cover");a.Placement.Mode=v["Mode"];a.Placement.Step=number("Step");a.Placement.Stagger=number("Stagger");double members=number("Members");if(members!=Math.Truncate(members))throw new ArgumentException("Number of members must be a whole number.");a.Placement.MemberMultiplier=(int)members;a.Placement.Display=v["Display"];a.CurtailmentStyle=v["CurtailmentStyle"];a.Font=v["Font"];s.AnnotationScale=number("Scale");s.PaperTextHeight=number("TextHeight");s.TextHeight=s.AnnotationScale*s.PaperTextHeight;Func<string,short> colour=k=>{double c=number(k);if(c<1||c>255||c!=Math.Truncate(c))throw new ArgumentException("Colour indices must be whole numbers from 1 to 255.");return (short)c;};a.TextColor=colour("TextColor");a.MarkColor=colour("MarkColor");a.LeaderColor=colour("LeaderColor");a.BarColor=colour("BarColor");a.Underline=v["Underline"]=="Yes";a.HighlightMark=v["Highlight"]=="Yes";a.DoubleLine=v["Line"]=="Double";a.SingleLabel=v["SingleLabel"];a.GroupLabel=v["GroupLabel"];a.CustomAppearance=true;s.Validate();return s;}
 }
 /// <summary>
 /// The incoming settings serve only as the base for Parse. The height is capped at 900 or 92
 /// percent of the work area, whichever is smaller.
 /// </summary>
 public sealed class BarSetupDialog:Window{readonly Settings original;readonly TextBlock error;public List<ParameterField> Fields{get;private set;}public Settings Result{get;private set;}public BarSetupDialog(Settings settings){original=settings;Fields=BarSetupInputs.Fields(settings);Icon=Branding.Logo;Title="OBTAVIO - Bar setup";Width=900;Height=Math.Min(900,SystemParameters.WorkArea.Height*0.92);WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=Brushes.WhiteSmoke;var dock=new DockPanel{Margin=new Thickness(14)};var heading=Branding.WithLogo(new TextBlock{Text="Bar setup",FontSize=23},44);DockPanel.SetDock(heading,Dock.Top);dock.Children.Add(heading);var note=new TextBlock{Text="Drawing code: "+ProjectCodes.Scheduling(settings)+". These defaults are saved in this drawing.",Margin=new Thickness(0,12,0,12)};DockPanel.SetDock(note,Dock.Top);dock.Children.Add(note);
  // The error block is docked to the bottom after the buttons, so it sits just above them.
  var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};var ok=new Button{Content="Apply setup",IsDefault=true,Padding=new Thickness(16,8,16,8),Margin=new Thickness(5)};ok.Click+=delegate{if(TryPrepare())DialogResult=true;};buttons.Children.Add(ok);buttons.Children.Add(new Button{Content="Cancel",IsCancel=true,Padding=new Thickness(16,8,16,8),Margin=new Thickness(5)});DockPanel.SetDock(buttons,Dock.Bottom);dock.Children.Add(buttons);error=new TextBlock{Foreground=Brushes.Firebrick,TextWrapping=TextWrapping.Wrap};DockPanel.SetDock(error,Dock.Bottom);dock.Children.Add(error);
  // Tabs follow the order in which sections first occur in Fields: Bar defaults, Appearance, Label
  // formats. The Appearance tab gets its own layout with the preview.
  var tabs=new TabControl();foreach(string section in Fields.Select(f=>f.Section).Distinct()){if(section=="Appearance"){tabs.Items.Add(new TabItem{Header=section,Content=Appearance(settings)});continue;}var panel=new StackPanel{Margin=new Thickness(10)};foreach(var f in Fields.Where(f=>f.Section==section))WizardFields.Add(panel,f,"ObtaVio.BarSetup.");if(section=="Label formats")panel.Children.Add(new TextBlock{Text="#N = quantity, #D = steel type + diameter, #M = mark, #S = spacing, #T = tag, #MEMBER = member. Label text never changes the scheduled reinforcement data.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,0)});tabs.Items.Add(new TabItem{Header=section,Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}});}
  // Tabs are added last so that, as the DockPanel's last child, they fill the space left by the
  // docked edges.
  dock.Children.Add(tabs);Content=dock;}
 FrameworkElement Appearance(Settings settings){
  var p=new Grid{Margin=new Thickness(10)};p.ColumnDefinitions.Add(new ColumnDefinition());p.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(310)});
  var fields=new StackPanel{Margin=new Thickness(0,0,18,0)};
  var colourFields=Fields.Where(f=>new[]{"TextColor","MarkColor","LeaderColor","BarColor"}.Contains(f.PropertyName)).ToList();var colourGrid=new Grid();colourGrid.ColumnDefinitions.Add(new ColumnDefinition());colourGrid.ColumnDefinitions.Add(new ColumnDefinition());for(int r=0;r<2;r++)colourGrid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
  // Index i maps to row i/2 and column i%2, so index 2 lands in row 1, column 0. Boxes in the left
  // column get a right margin of 10.
  for(int i=0;i<colourFields.Count;i++){var f=colourFields[i];var box=new StackPanel{Margin=new Thickness(0,0,i%2==0?10:0,10)};box.Children.Add(new TextBlock{Text=f.Label,Margin=new Thickness(0,4,0,4)});box.Children.Add(CadColourPalette.Editor(f));Grid.SetRow(box,i/2);Grid.SetColumn(box,i%2);colourGrid.Children.Add(box);}fields.Children.Add(colourGrid);
  foreach(var f in Fields.Where(f=>f.Section=="Appearance"&&!colourFields.Contains(f)))WizardFields.Add(fields,f,"ObtaVio.BarSetup.");
  p.Children.Add(new ScrollViewer{Content=fields,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
  var previewPanel=new StackPanel{Margin=new Thickness(8,0,0,0)};previewPanel.Children.Add(new TextBlock{Text="Live preview",FontSize=17,Margin=new Thickness(0,0,0,10)});var preview=new BarAppearancePreview(Fields,ProjectCodes.Family(settings)=="British");
  // Dark starts checked, which matches the preview's default. The handlers are attached after
  // IsChecked is set, so only later clicks change the background.
  previewPanel.Children.Add(new Border{Child=preview,BorderBrush=Brushes.Gray,BorderThickness=new Thickness(1),Padding=new Thickness(0)});var backgroundPanel=new WrapPanel{Margin=new Thickness(0,10,0,10)};backgroundPanel.Children.Add(new TextBlock{Text="Background:",Margin=new Thickness(0,0,12,0)});var dark=new RadioButton{Content="Dark",IsChecked=true,Margin=new Thickness(0,0,12,0)};var light=new RadioButton{Content="Light"};dark.Checked+=delegate{preview.LightBackground=false;};light.Checked+=delegate{preview.LightBackground=true;};backgroundPanel.Children.Add(dark);backgroundPanel.Children.Add(light);previewPanel.Children.Add(backgroundPanel);previewPanel.Children.Add(new TextBlock{Text="Choose colours by their swatches. Black / white adapts to your drawing background.",TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DimGray});Grid.SetColumn(previewPanel,1);p.Children.Add(previewPanel);return p;}
  /// <summary>
  /// On any exception Result is left unchanged, so callers should read it only after a true return.
  /// </summary>
  public bool TryPrepare(){try{Result=BarSetupInputs.Parse(original,Fields);return true;}catch(Exception e){error.Text=e.Message;return false;}}
 }
}
