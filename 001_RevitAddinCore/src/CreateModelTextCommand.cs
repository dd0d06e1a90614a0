using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace RevitAddin.Core;

// Aggregate-less authoring command for one paper-space annotation (e.g. a machine
// label / "(MOTOR)" tag). Placed as an administrative annotation type (Generic Model
// based on Model Text) — never a physical construction component. The adapter reuses
// the shared Model Text factory; authored family names carry the bounded FennoRa_
// prefix and are matched exact-name.
public sealed record CreateModelTextCommand(
    string SourceName,
    string Text,
    double LocationXMeters,
    double LocationYMeters,
    double LocationZMeters,
    double LevelElevationMeters,
    ModelTextBasis Basis,
    double TextSizeMeters,
    double DepthMeters,
    string? FontName,
    ModelTextHorizontalAlign HorizontalAlign,
    RevitName MaterialName = default,
    MaterialAppearance? MaterialAppearance = null,
    string? HostId = null,
    LevelRef LevelName = default) : IElementCommand
{
    public const string FamilyNamePrefix = "FennoRa_ModelText_";

    public TypeAuthority Authority => TypeAuthority.Stated;

    public string Kind => "model_text";

    public PointXY? PrimaryAnchor => new(LocationXMeters, LocationYMeters);

    public IElementCommand TranslatedBy(double dxMeters, double dyMeters)
    {
        // Only X and Y shift; Z, level and basis stay, and location is not part of
        // AuthoredFamilyName, so a moved copy keeps its type.
        return this with
        {
            LocationXMeters = LocationXMeters + dxMeters,
            LocationYMeters = LocationYMeters + dyMeters,
        };
    }

    // Deterministic per resolved geometry+content+material.
    public string AuthoredFamilyName()
    {
        var sb = new StringBuilder();
        // Invariant culture and four decimals keep the name independent of machine locale and of
        // differences below 0.0001.
        sb.Append(Text).Append('|')
          .AppendFormat(CultureInfo.InvariantCulture, "{0:F4}|{1:F4}|", TextSizeMeters, DepthMeters)
          .Append(FontName).Append('|').Append(HorizontalAlign).Append('|')
          .Append(MaterialName.Value).Append('|')
          .Append(MaterialAppearance?.Signature ?? string.Empty).Append('|');
        // Vertical-up labels hash only a marker and leave out yaw, so labels that differ only in
        // heading share one type.
        if (Basis.IsVerticalUp)
        {
            sb.Append('V');
        }
        else
        {
            sb.AppendFormat(CultureInfo.InvariantCulture,
                "T:{0:F4},{1:F4},{2:F4};{3:F4},{4:F4},{5:F4}",
                Basis.Right.X, Basis.Right.Y, Basis.Right.Z,
                Basis.Up.X, Basis.Up.Y, Basis.Up.Z);
        }

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        // The name is the prefix plus the first 6 hash bytes as 12 uppercase hex digits.
        return FamilyNamePrefix + Convert.ToHexString(bytes.AsSpan(0, 6));
    }
}
