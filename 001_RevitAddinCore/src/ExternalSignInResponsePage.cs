/*
 * Builds the HTML page shown in the browser tab after the loopback callback is answered. Render
 * chooses the heading and an optional subtitle from the outcome, and BuildHtml places them in a
 * fixed page with inline CSS and an SVG logo. The logo is built once from an embedded JSON
 * resource. The policy constant is sent as a header by the listener, so the page can use its
 * inline styles but cannot load anything else.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>
/// Terminal HTML returned to the already-open loopback sign-in tab.
/// The page keeps no state, requests no resources, and embeds only the
/// bundled Lanlafen AI brand mark.
/// </summary>
internal static class ExternalSignInResponsePage
{
    /// <summary>
    /// default-src 'none' blocks scripts, images, fonts and fetches. style-src allows the inline
    /// style block. The last three directives forbid embedding the page, changing its base URI and
    /// submitting forms.
    /// </summary>
    internal const string ContentSecurityPolicy =
        "default-src 'none'; style-src 'unsafe-inline'; frame-ancestors 'none'; " +
        "base-uri 'none'; form-action 'none'";

    internal static string Render(bool succeeded)
    {
        var heading = succeeded ? "Sign-in returned to Revit." : "Invalid sign-in response.";
        // The failure page has no subtitle, so no paragraph is emitted.
        var subtitle = succeeded ? "You can close this tab." : null;
        return BuildHtml(heading, subtitle);
    }

    private static string BuildHtml(string heading, string? subtitle)
    {
        // The leading newline and indentation place the paragraph on its own line under the
        // heading.
        var subtitleMarkup = subtitle is null ? string.Empty : "\n    <p>"
            + WebUtility.HtmlEncode(subtitle) + "</p>";
        // With the $$ raw string, single braces stay literal CSS and only double braces
        // interpolate. The heading is encoded here, the subtitle markup is already encoded, and
        // the SVG is inserted as built.
        return $$"""
            <!doctype html>
            <html lang="en">
            <head>
              <meta charset="utf-8">
              <meta name="viewport" content="width=device-width,initial-scale=1">
              <title>Lanlafen AI — Sign-in</title>
              <style>
                :root {
                  color-scheme: dark light;
                  --bg: #141414;
                  --fg: #f3f3f3;
                  --muted: #a3a3a3;
                  --logo-ink: #ffffff;
                }
                @media (prefers-color-scheme: light) {
                  :root {
                    --bg: #ffffff;
                    --fg: #1a1a1c;
                    --muted: #56585e;
                    --logo-ink: #011E2C;
                  }
                }
                * { box-sizing: border-box; }
                body {
                  margin: 0;
                  min-height: 100vh;
                  display: grid;
                  place-items: center;
                  padding: 24px;
                  background: var(--bg);
                  color: var(--fg);
                  font-family: -apple-system, BlinkMacSystemFont, "Segoe UI", Roboto, system-ui, sans-serif;
                  -webkit-font-smoothing: antialiased;
                }
                main {
                  display: flex;
                  flex-direction: column;
                  align-items: center;
                  text-align: center;
                  max-width: 440px;
                }
                .brand {
                  width: 72px;
                  height: 72px;
                  margin-bottom: 28px;
                  color: var(--logo-ink);
                }
                h1 {
                  margin: 0;
                  font-size: 28px;
                  font-weight: 600;
                  line-height: 1.25;
                  letter-spacing: -0.02em;
                }
                p {
                  margin: 14px 0 0;
                  font-size: 16px;
                  line-height: 1.5;
                  color: var(--muted);
                }
              </style>
            </head>
            <body>
              <main>
                {{LogoSvg}}
                <h1>{{WebUtility.HtmlEncode(heading)}}</h1>{{subtitleMarkup}}
              </main>
            </body>
            </html>
            """;
    }

    /// <summary>
    /// Every property read here is required, and GetProperty throws if one is absent. The numbers
    /// are formatted with the invariant culture, so 1.5 never becomes "1,5" in a culture that uses
    /// a comma decimal separator.
    /// </summary>
    private static string BuildLogoSvg()
    {
        using var stream = typeof(ExternalSignInResponsePage).Assembly
            .GetManifestResourceStream("FennoRa.BrandSymbol.json")
            ?? throw new InvalidOperationException("FennoRa.BrandSymbol.json resource missing.");
        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;
        // The fallbacks apply only when the JSON value is null.
        var viewBox = root.GetProperty("viewBox").GetString() ?? "0 0 16 16";
        var scale = root.GetProperty("scale").GetDouble().ToString("G",
            CultureInfo.InvariantCulture);
        var translateX = root.GetProperty("translateX").GetDouble().ToString("G",
            CultureInfo.InvariantCulture);
        var translateY = root.GetProperty("translateY").GetDouble().ToString("G",
            CultureInfo.InvariantCulture);
        var strokeWidth = root.GetProperty("strokeWidth").GetDouble().ToString("G",
            CultureInfo.InvariantCulture);
        // accentPath is a zero-based index into paths. That path is stroked with the accent color,
        // and the others use currentColor, which follows the .brand color and so switches with the
        // light or dark scheme.
        var accentPath = root.GetProperty("accentPath").GetInt32();
        var accent = root.GetProperty("colors").GetProperty("accent").GetString() ?? "#9B45F1";
        var markup = new System.Text.StringBuilder();
        markup.Append($"<svg class=\"brand\" viewBox=\"{WebUtility.HtmlEncode(viewBox)}\" role=\"img\" " +
            "aria-label=\"Lanlafen AI\" xmlns=\"http://www.w3.org/2000/svg\">");
        markup.Append($"<g transform=\"scale({scale}) translate({translateX}, {translateY})\">");
        var index = 0;
        foreach (var pathElement in root.GetProperty("paths").EnumerateArray())
        {
            var data = pathElement.GetString() ?? string.Empty;
            var stroke = index == accentPath ? accent : "currentColor";
            markup.Append($"<path fill=\"none\" stroke=\"{stroke}\" stroke-width=\"{strokeWidth}\" " +
                $"stroke-linejoin=\"round\" stroke-linecap=\"butt\" d=\"{WebUtility.HtmlEncode(data)}\"/>");
            index++;
        }
        markup.Append("</g></svg>");
        return markup.ToString();
    }

    /// <summary>
    /// The field is filled once when the type initializes, so a missing or malformed resource
    /// surfaces as a TypeInitializationException on first use.
    /// </summary>
    private static readonly string LogoSvg = BuildLogoSvg();
}
