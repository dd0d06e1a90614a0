/*
 * Converts WindowPanelOperation values to and from fixed snake_case JSON strings. Read takes the
 * token text from WireJson.ReadString and matches it exactly, case included, so "Side_Hung" fails
 * with the exception that WireJson.NoMember builds. Write maps each of the eleven members back and
 * throws ArgumentOutOfRangeException for anything else, such as an undefined integer cast to the
 * enum. The two tables must stay mirror images, or a written value could fail to read back.
 */
using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire {
    internal sealed class WindowPanelOperationJsonConverter: JsonConverter<WindowPanelOperation> {
        public override WindowPanelOperation Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
            // Arms are ordinal string comparisons tried from the top; the final string pattern
            // catches any other non-null text and reports it together with the enum's name.
            return WireJson.ReadString(ref reader, nameof(WindowPanelOperation)) switch {
                "side_hung" => WindowPanelOperation.SideHung,
                "tilt_and_turn" => WindowPanelOperation.TiltAndTurn,
                "top_hung" => WindowPanelOperation.TopHung,
                "bottom_hung" => WindowPanelOperation.BottomHung,
                "pivot_horizontal" => WindowPanelOperation.PivotHorizontal,
                "pivot_vertical" => WindowPanelOperation.PivotVertical,
                "sliding_horizontal" => WindowPanelOperation.SlidingHorizontal,
                "sliding_vertical" => WindowPanelOperation.SlidingVertical,
                "removable_casement" => WindowPanelOperation.RemovableCasement,
                "fixed_casement" => WindowPanelOperation.FixedCasement,
                "other_operation" => WindowPanelOperation.OtherOperation,
                string other => throw WireJson.NoMember(nameof(WindowPanelOperation), other),
            };
        }

        public override void Write(Utf8JsonWriter writer, WindowPanelOperation value, JsonSerializerOptions options) {
            // The options parameter is unused in both directions, so naming policies in
            // JsonSerializerOptions never change these strings.
            writer.WriteStringValue(value switch {
                WindowPanelOperation.SideHung => "side_hung",
                WindowPanelOperation.TiltAndTurn => "tilt_and_turn",
                WindowPanelOperation.TopHung => "top_hung",
                WindowPanelOperation.BottomHung => "bottom_hung",
                WindowPanelOperation.PivotHorizontal => "pivot_horizontal",
                WindowPanelOperation.PivotVertical => "pivot_vertical",
                WindowPanelOperation.SlidingHorizontal => "sliding_horizontal",
                WindowPanelOperation.SlidingVertical => "sliding_vertical",
                WindowPanelOperation.RemovableCasement => "removable_casement",
                WindowPanelOperation.FixedCasement => "fixed_casement",
                WindowPanelOperation.OtherOperation => "other_operation",
                _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
            });
        }
    }
}
