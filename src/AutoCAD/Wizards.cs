/*
 * Registers the AutoCAD commands that create and edit reinforcement details. Most commands hand
 * off to other services through Commands.Run or Commands.RunCommand. SBARSTAIR, the mat helper and
 * the legacy column prompt for their inputs here and draw inside one transaction. The Outline,
 * Rectangle and Straight helpers draw concrete outlines and straight bars from 2D local
 * coordinates, which frame.At maps into the drawing. Beam and Mat draw into the caller's open
 * transaction and never commit it; their callers commit and then refresh the palette.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;
using ObtaVio.Core;
using ObtaVio.UI;
namespace ObtaVio.AutoCAD
{
 public class Wizards
 {
  /// <summary>
  /// UsePickSet lets this command read objects the user had already selected. The project code is
  /// checked before the workflow starts.
  /// </summary>
  [CommandMethod("SBARSTAIREXISTING", CommandFlags.UsePickSet)]
  public void ExistingStairCommand()=>Commands.Run(()=>{Commands.EnsureProjectCode("SBARSTAIR");ExistingStairWorkflow.Create();});
  /// <summary>
  /// Create commands run through RunCommand with their command name. The edit commands below use
  /// Run and pass the member kind to WizardPicking.Edit.
  /// </summary>
  [CommandMethod("SBARCOLUMN")] public void Column()=>Commands.RunCommand("SBARCOLUMN",() => MemberService.Create("column"));
  [CommandMethod("SBARFOOTING")] public void Footing()=>Commands.RunCommand("SBARFOOTING",() => MemberService.Create("footing"));
  [CommandMethod("SBARWALL")] public void RetainingWall()=>Commands.RunCommand("SBARWALL",() => MemberService.Create("wall"));
  [CommandMethod("SBARWALLEDIT")] public void EditRetainingWall()=>Commands.Run(()=>WizardPicking.Edit("wall"));
  [CommandMethod("SBARCOLUMNEDIT")] public void EditColumn()=>Commands.Run(()=>WizardPicking.Edit("column"));
  [CommandMethod("SBARFOOTINGEDIT")] public void EditFooting()=>Commands.Run(()=>WizardPicking.Edit("footing"));
  /// <summary>
  /// Each field takes a preset from PromptValueScope when one exists and skips its prompt.
  /// Otherwise ReadOnly fields keep their value, Choice fields offer their Choices as keywords, and
  /// Integer and Number fields are parsed and written back in the invariant culture. Any other kind
  /// gets a text prompt, with the current value as the default.
  /// </summary>
  [CommandMethod("SBARSTAIR")]
  public void Stair()=>Commands.RunCommand("SBARSTAIR",()=>{Point3d origin=Commands.Point("Dog-leg stair detail origin: ");var fields=ObtaVio.UI.StairInputs.Fields(Commands.ProjectParameters<ObtaVio.Core.DogLegStairParameters>());foreach(var f in fields){string v;if(PromptValueScope.Read(f.Key,out v))f.Value=v;else if(f.Kind=="ReadOnly"){}else if(f.Kind=="Choice")f.Value=Commands.Keyword(f.Key,string.Join(" ",f.Choices),f.Value);else if(f.Kind=="Integer")f.Value=Commands.Integer(f.Key,int.Parse(f.Value,System.Globalization.CultureInfo.InvariantCulture)).ToString(System.Globalization.CultureInfo.InvariantCulture);else if(f.Kind=="Number")f.Value=Commands.Number(f.Key,double.Parse(f.Value,System.Globalization.CultureInfo.InvariantCulture),f.AllowZero).ToString(System.Globalization.CultureInfo.InvariantCulture);else f.Value=Commands.Text(f.Key,f.Value);}
// The frame's origin and axes are copied into the definition, and the stair is generated in one
// transaction. The palette is refreshed only after that transaction has been committed and
// disposed.
var p=ObtaVio.UI.StairInputs.Parse(fields);var frame=new Frame(origin);var m=new ObtaVio.Core.StairDefinition{Parameters=p,Origin=frame.Origin,AxisX=frame.X,AxisY=frame.Y,Normal=frame.N};using(var tr=Commands.Doc.Database.TransactionManager.StartTransaction()){StairService.Generate(tr,Commands.Doc.Database,m,false);tr.Commit();}Plugin.RefreshPalette();Commands.Doc.Editor.WriteMessage("\nDog-leg stair created: bottom/top plans, flight sections A-A / B-B and half-landing section C-C. Use SBAREDIT for one bar set or SBARSTAIREDIT for the whole detail.");});
  [CommandMethod("SBARSTAIREDIT")] public void EditStair()=>Commands.Run(()=>WizardPicking.Edit("stair"));
  [CommandMethod("SBARSLABEDIT")] public void EditSlab()=>Commands.Run(()=>WizardPicking.Edit("slab"));
  [CommandMethod("SBARBEAMEDIT")] public void EditBeam()=>Commands.Run(()=>WizardPicking.Edit("beam"));
  /// <summary>
  /// Reuses Bar geometry to build a closed polyline. Only X and Y of each local point are used,
  /// with zero bulge. The layer is ensured first, and the width is set to zero after SetGeometry so
  /// the outline is drawn as a plain line.
  /// </summary>
  static void Outline(Transaction tr,Database db,Settings settings,Frame frame,params V3[] local)
  {Store.Layer(tr,db,"SB-CONCRETE",settings);var pl=new Polyline();pl.SetDatabaseDefaults(db);var g=new Bar{Diameter=.01,PlaneNormal=frame.N,Closed=true};foreach(var v in local)g.Vertices.Add(new Vertex(frame.At(v.X,v.Y),0));Store.SetGeometry(pl,g);pl.ConstantWidth=0;pl.Layer="SB-CONCRETE";Store.Append(tr,db,pl);}
  /// <summary>
  /// Corners run counterclockwise from (x, y) in frame-local coordinates.
  /// </summary>
  static void Rectangle(Transaction tr,Database db,Settings s,Frame f,double x,double y,double width,double height)
  {Outline(tr,db,s,f,new V3(x,y,0),new V3(x+width,y,0),new V3(x+width,y+height,0),new V3(x,y+height,0));}
  /// <summary>
  /// AxisX is the unit vector along the bar, and AxisY = N × AxisX lies in the plane. The only
  /// dimension is the bar length. A location of "TOP" gets the top layer, and every other location,
  /// including "NEAR", gets the bottom layer.
  /// </summary>
  static Bar Straight(Frame frame,string member,string mark,double diameter,int count,string location,V3 start,V3 end)
  {return new Bar{Member=member,Mark=mark,Diameter=diameter,Quantity=count,Location=location,Layer=location=="TOP"?"SB-REBAR-TOP":"SB-REBAR-BOTTOM",PlaneNormal=frame.N,Origin=start,AxisX=(end-start).Unit(),AxisY=V3.Cross(frame.N,(end-start).Unit()),Vertices=new List<Vertex>{new Vertex(start,0),new Vertex(end,0)},Dimensions=new List<double>{(end-start).Length}};}
  public static void Beam(Transaction tr,Database db,Settings settings,Frame frame,string member,double length,double width,double depth,double cover,double mainDiameter,int topCount,int bottomCount,double linkDiameter,double linkSpacing,double radius)
  {
   // With cover 30 and main bars of 20, the length must exceed 80 and the depth must exceed 100.
   if(length<=2*cover+mainDiameter||width<=2*cover+linkDiameter||depth<=2*cover+2*mainDiameter)throw new ArgumentException("Beam dimensions do not clear cover and bars.");
   Rectangle(tr,db,settings,frame,0,0,length,depth);
   // t is the offset from the face to the bar centre. With cover 30 and a bar of 20, t = 40, so
   // the top bar sits at depth − 40.
   double t=cover+mainDiameter/2;
   Store.AddBar(tr,db,Straight(frame,member,"T1",mainDiameter,topCount,"TOP",frame.At(t,depth-t),frame.At(length-t,depth-t)),settings);
   Store.AddBar(tr,db,Straight(frame,member,"B1",mainDiameter,bottomCount,"BOTTOM",frame.At(t,t),frame.At(length-t,t)),settings);
   // The section is placed right of the elevation with a gap of at least 500. A width of 300 gives
   // x = length + 500, and a width of 1200 gives x = length + 600. c is the offset from the face
   // to the link centreline.
   double x=length+Math.Max(500,width/2);double c=cover+linkDiameter/2;
   Rectangle(tr,db,settings,frame,x,0,width,depth);
   // The link dimensions are centreline sizes. With width 300, cover 30 and links of 8, c = 34 and
   // the first dimension is 232.
   var template=new Bar{Member=member,Mark="R1",Diameter=linkDiameter,Shape="RectangularLink",Layer="SB-LINKS",Location="LINKS",Cover=cover,PlaneNormal=frame.N,Origin=frame.At(x+c,c),AxisX=frame.X,AxisY=frame.Y,BendRadius=radius,Dimensions=new List<double>{width-2*c,depth-2*c,0},Remarks="Geometric closed loop; hooks and anchorage not designed"};
   // The links are spread along the beam from x = 0 to length at height c, using the requested
   // spacing.
   var group=new BarGroup{Template=template,Pattern="SectionLinks",Start=frame.At(0,c),End=frame.At(length,c),Direction=frame.Y,Length=depth-2*c,RequestedSpacing=linkSpacing};Store.ReplaceGroup(tr,db,group,settings);
  }
  [CommandMethod("SBARBEAM")] public void BeamCommand()=>Commands.RunCommand("SBARBEAM",()=>WizardCommands.CreateBeam());
  /// <summary>
  /// B1 bars run along X, are spread across the depth, and have length width − 2a. With width 3000,
  /// cover 30 and bars of 12, a = 36 and each bar is 2928. When twoWay is set, a copy marked B2
  /// runs along Y and is spread across the width.
  /// </summary>
  public static void Mat(Transaction tr,Database db,Settings settings,Frame frame,string member,double width,double depth,double cover,double diameter,double spacing,bool twoWay)
  {if(width<=2*cover+diameter||depth<=2*cover+diameter)throw new ArgumentException("Mat dimensions do not clear cover.");Rectangle(tr,db,settings,frame,0,0,width,depth);double a=cover+diameter/2;var b=new Bar{Member=member,Mark="B1",Diameter=diameter,Cover=cover,PlaneNormal=frame.N,AxisX=frame.X,AxisY=frame.Y};Store.ReplaceGroup(tr,db,new BarGroup{Template=b,Start=frame.At(a,0),End=frame.At(a,depth),Direction=frame.X,Length=width-2*a,RequestedSpacing=spacing},settings);if(twoWay){var c=b.Copy();c.Mark="B2";Store.ReplaceGroup(tr,db,new BarGroup{Template=c,Start=frame.At(0,a),End=frame.At(width,a),Direction=frame.Y,Length=depth-2*a,RequestedSpacing=spacing},settings);}}
  /// <summary>
  /// The "Length mm" prompt feeds Mat's depth parameter. Settings are read inside the transaction,
  /// and Reconcile runs before commit.
  /// </summary>
  static void MatCommand(string name){Point3d origin=Commands.Point(name+" plan origin: ");string member=Commands.Text("Member name",name+" 1");double width=Commands.Number("Width mm",3000,false),length=Commands.Number("Length mm",4000,false),cover=Commands.Number("Nominal cover mm",30,false),diameter=Commands.Number("Bar diameter mm",12,false),spacing=Commands.Number("Bar spacing mm",150,false);bool both=Commands.Keyword("Reinforcement mat","OneWay TwoWay","TwoWay")=="TwoWay";using(var tr=Commands.Doc.Database.TransactionManager.StartTransaction()){Mat(tr,Commands.Doc.Database,Store.Settings(tr,Commands.Doc.Database),new Frame(origin),member,width,length,cover,diameter,spacing,both);Store.Reconcile(tr,Commands.Doc.Database);tr.Commit();}Plugin.RefreshPalette();}
  [CommandMethod("SBARSLAB")] public void Slab()=>Commands.RunCommand("SBARSLAB",()=>WizardCommands.CreateSlab());
  public void LegacyFooting()=>Commands.RunCommand("SBARFOOTING",() => MatCommand("Footing"));
  /// <summary>
  /// The prompts finish before the transaction opens.
  /// </summary>
  public void LegacyColumn()=>Commands.RunCommand("SBARCOLUMN",()=>{
    Point3d origin=Commands.Point("Column elevation origin: ");
    string member=Commands.Text("Member name","Column 1");
    double height=Commands.Number("Column height mm",3000,false),width=Commands.Number("Section width mm",400,false),depth=Commands.Number("Section depth mm",400,false),cover=Commands.Number("Cover mm",30,false),diameter=Commands.Number("Longitudinal diameter mm",20,false);
    int count=Commands.Integer("Longitudinal bar quantity",8);
    double linkDiameter=Commands.Number("Link diameter mm",8,false),linkSpacing=Commands.Number("Link spacing mm",150,false),radius=Commands.Number("Link centreline radius mm",40,false);
    using(var tr=Commands.Doc.Database.TransactionManager.StartTransaction()){Settings settings=Store.Settings(tr,Commands.Doc.Database);Frame frame=new Frame(origin);
      // If this throws, the uncommitted transaction is disposed and aborts, so nothing is written.
      if(height<=2*cover+diameter||width<=2*cover+linkDiameter||depth<=2*cover+linkDiameter)throw new ArgumentException("Column dimensions do not clear cover.");
      Rectangle(tr,Commands.Doc.Database,settings,frame,0,0,width,height);double t=cover+diameter/2;
      // All longitudinal bars are drawn as one bar on the line x = t, with the prompted count as
      // its quantity.
      Store.AddBar(tr,Commands.Doc.Database,Straight(frame,member,"V1",diameter,count,"NEAR",frame.At(t,t),frame.At(t,height-t)),settings);
      // The section is drawn 600 to the right of the elevation outline.
      double sectionX=width+600,c=cover+linkDiameter/2;
      Rectangle(tr,Commands.Doc.Database,settings,frame,sectionX,0,width,depth);
      var link=new Bar{Member=member,Mark="R1",Diameter=linkDiameter,Cover=cover,Shape="RectangularLink",Layer="SB-LINKS",Location="LINKS",PlaneNormal=frame.N,Origin=frame.At(sectionX+c,c),AxisX=frame.X,AxisY=frame.Y,BendRadius=radius,Dimensions=new List<double>{width-2*c,depth-2*c,0}};
      // The links are spread up the column height at x = c.
      var group=new BarGroup{Template=link,Pattern="SectionLinks",Start=frame.At(c,0),End=frame.At(c,height),Direction=frame.X,Length=width-2*c,RequestedSpacing=linkSpacing};
      Store.ReplaceGroup(tr,Commands.Doc.Database,group,settings);Store.Reconcile(tr,Commands.Doc.Database);tr.Commit();
    }
    // The palette is refreshed once the transaction has closed.
    Plugin.RefreshPalette();
  });
 }
}
