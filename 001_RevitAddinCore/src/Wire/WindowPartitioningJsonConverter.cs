/*
 * Converts WindowPartitioning values to and from fixed snake_case JSON strings. Read matches the
 * text from WireJson.ReadString exactly and case-sensitively, so "Single_Panel" fails through
 * WireJson.NoMember. Write maps each of the nine members back and throws
 * ArgumentOutOfRangeException for any undefined value. Keeping both tables aligned is what lets a
 * written value read back as the same member.
 */
using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire {
    internal sealed class WindowPartitioningJsonConverter: JsonConverter<WindowPartitioning> {
        public override WindowPartitioning Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
            // Each arm is an ordinal comparison tried in order; any other non-null string falls to
            // the last arm and is reported under the enum's name.
            return WireJson.ReadString(ref reader, nameof(WindowPartitioning)) switch {
                "single_panel" => WindowPartitioning.SinglePanel,
                "double_panel_vertical" => WindowPartitioning.DoublePanelVertical,
                "double_panel_horizontal" => WindowPartitioning.DoublePanelHorizontal,
                "triple_panel_vertical" => WindowPartitioning.TriplePanelVertical,
                "triple_panel_horizontal" => WindowPartitioning.TriplePanelHorizontal,
                "triple_panel_bottom" => WindowPartitioning.TriplePanelBottom,
                "triple_panel_top" => WindowPartitioning.TriplePanelTop,
                "triple_panel_left" => WindowPartitioning.TriplePanelLeft,
                "triple_panel_right" => WindowPartitioning.TriplePanelRight,
                string other => throw WireJson.NoMember(nameof(WindowPartitioning), other),
            };
        }

        public override void Write(Utf8JsonWriter writer, WindowPartitioning value, JsonSerializerOptions options) {
            // The options parameter is ignored, so serializer naming policies leave these fixed
            // strings unchanged.
            writer.WriteStringValue(value switch {
                WindowPartitioning.SinglePanel => "single_panel",
                WindowPartitioning.DoublePanelVertical => "double_panel_vertical",
                WindowPartitioning.DoublePanelHorizontal => "double_panel_horizontal",
                WindowPartitioning.TriplePanelVertical => "triple_panel_vertical",
                WindowPartitioning.TriplePanelHorizontal => "triple_panel_horizontal",
                WindowPartitioning.TriplePanelBottom => "triple_panel_bottom",
                WindowPartitioning.TriplePanelTop => "triple_panel_top",
                WindowPartitioning.TriplePanelLeft => "triple_panel_left",
                WindowPartitioning.TriplePanelRight => "triple_panel_right",
                _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
            });
        }
    }
}
