/*
 * Switches a Settings instance between two drawing presets by changing it in place.
 */
namespace ObtaVio.Core;

public static class DrawingStyle {
    public static void Reference(Settings settings) {
        settings.Notation = "ReferenceDrawing";
        // Text height is the annotation scale times the paper text height, so both must already be
        // set. Only the listed layers get fixed colour indices.
        settings.TextHeight = settings.AnnotationScale * settings.PaperTextHeight;
        settings.LayerColors["SB-REBAR-TOP"] = 5; settings.LayerColors["SB-REBAR-BOTTOM"] = 5;
        settings.LayerColors["SB-LINKS"] = 5; settings.LayerColors["SB-LABELS"] = 3;
        settings.LayerColors["SB-LEADERS"] = 1; settings.LayerColors["SB-RANGES"] = 6;
        settings.LayerColors["SB-CONCRETE"] = 8;
    }

    public static void Standard(Settings settings) {
        settings.Notation = "CountTypeDiameterSpacing";
        // Restores each layer colour a new Settings has by default. Other layers keep their
        // colours, and text height is left unchanged.
        foreach (var colour in new Settings().LayerColors) settings.LayerColors[colour.Key] = colour.Value;
    }
}
