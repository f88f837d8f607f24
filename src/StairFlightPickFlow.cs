/*
 * Runs an interactive pick sequence for one stair flight as a state machine over a step counter:
 * three plan points, a soffit section, the two landing edges, then review. The input supplies
 * every pick and decision and steps back by throwing StairPickBackException. An earlier flight
 * seeds thicknesses, ids and connection settings so a redo keeps them.
 */
using System; using System.Collections.Generic; using System.Linq; using ObtaVio.Core; namespace ObtaVio.Geometry; public static class StairFlightPickFlow{
 public static ExistingStairFlight Run(IStairFlightPickInput input,DogLegStairParameters parameters,string name,ExistingStairFlight previous=null){var points=new List<V3>();StairSectionChoice section=null;V3?lowerEdge=null,upperEdge=null;int step=0;
  // Thicknesses come from the earlier flight if given, otherwise from parameters; they are
  // reassigned after each review so edits made there survive a redo.
  double waist=previous==null?parameters.Waist:ExistingStair.Waist(previous),landing=previous?.LandingThickness??parameters.LandingThickness;double? lowerLanding=previous?.LowerLandingThickness,upperLanding=previous?.UpperLandingThickness;
  // Step 1 asks again without advancing while the end lies under 1 unit from the start. Step 2
  // passes the candidate plan area to ExistingStair.Measure before storing the width point. Going
  // back from step 0 cancels; going back to steps 0 to 2 trims points down to that step count.
  while(true){try{if(step<3){var point=input.Point((StairPickStep)step,points,section);if(step==0){points.Clear();points.Add(point);}else if(step==1){if((point-points[0]).Length<1)continue;if(points.Count>1)points[1]=point;else points.Add(point);}else{ExistingStair.Measure(new StairPlanArea{Start=points[0],End=points[1],WidthPoint=point});if(points.Count>2)points[2]=point;else points.Add(point);}step++;continue;}
  if(step==3){section=input.Section(points);lowerEdge=section.LowerEdge;upperEdge=section.UpperEdge;step=4;continue;}
  if(step==4){if(lowerEdge==null)lowerEdge=input.Point(StairPickStep.LowerLanding,points,section);step=5;continue;}
  if(step==5){if(upperEdge==null)upperEdge=input.Point(StairPickStep.UpperLanding,points,section);step=6;continue;}
  // Soffit is ordered lower edge, slope lower, slope upper, upper edge; the landing code reads
  // indexes 0 and 3.
  var flight=new ExistingStairFlight{Id=previous?.Id??Guid.NewGuid().ToString("N"),Name=name,Plan=new StairPlanArea{Start=points[0],End=points[1],WidthPoint=points[2]},Soffit=new List<V3>{lowerEdge.Value,section.Lower,section.Upper,upperEdge.Value},WaistPoint=StairPickGeometry.WaistPoint(section.Lower,section.Upper,waist),LandingThickness=landing,LowerLandingThickness=lowerLanding,UpperLandingThickness=upperLanding,LowerBeamId=previous?.LowerBeamId??"",UpperBeamId=previous?.UpperBeamId??"",MinimumBentTail=previous?.MinimumBentTail??100,MainFirstOffset=previous?.MainFirstOffset??0,LowerLandingEnd=previous?.LowerLandingEnd??"Straight",UpperLandingEnd=previous?.UpperLandingEnd??"Straight",LandingBentTail=previous?.LandingBentTail??100,LandingBendRadius=previous?.LandingBendRadius,Sources=section.Sources.ToList()};
  var decision=input.Review(flight,parameters);waist=ExistingStair.Waist(flight);landing=flight.LandingThickness;lowerLanding=flight.LowerLandingThickness;upperLanding=flight.UpperLandingThickness;
  // PlanAgain restarts at step 0, which clears the points; SectionAgain keeps the plan and repicks
  // from the section.
  if(decision==StairPickDecision.Use)return flight;if(decision==StairPickDecision.PlanAgain){step=0;section=null;lowerEdge=upperEdge=null;}else{step=3;section=null;lowerEdge=upperEdge=null;}}
  catch(StairPickBackException){if(step==0)throw new OperationCanceledException();if(step<=3){step--;if(step<3)while(points.Count>step)points.RemoveAt(points.Count-1);section=null;lowerEdge=upperEdge=null;}else if(step==4){step=3;section=null;lowerEdge=upperEdge=null;}else if(step==5){step=4;lowerEdge=upperEdge=null;}else step=3;}}}
}
