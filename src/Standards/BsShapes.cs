/*
 * Holds one British shape rule's text fields and flags, plus a reference string built from its
 * code.
 */
namespace ObtaVio.Standards { public sealed class BritishShapeRule
 { public string Code{get;set;} public string Name{get;set;} public string Dimensions{get;set;} public string FreeDimension{get;set;} public string Formula{get;set;} public bool CanGenerate{get;set;} public bool Spatial{get;set;}
   public string Reference=>"BS 8666:2020 / Table 5 shape "+Code+"; Tables 2, 4; clauses 8.1–8.4";
 } }
