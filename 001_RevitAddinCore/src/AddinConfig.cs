using System.Text.Json.Nodes;
using FluentValidation;

namespace RevitAddin.Core;

/// <summary>
/// The add-in's settings: the shipped <c>config.default.json</c> of the install, overlaid by the
/// user's <c>config.json</c> (<see cref="AddinConfigFiles"/>). <c>baseUrl</c> names the service
/// every call goes to; nothing else points the add-in anywhere.
/// </summary>
public sealed record AddinConfig
{
    public const string DefaultFileName = "config.default.json";

    /// <summary>The service's origin, as configured (<c>baseUrl</c>).</summary>
    public string BaseUrl { get; init; } = "";

    /// <summary>A development sign-in secret (<c>devLoginSecret</c>); null outside development.</summary>
    public string? DevLoginSecret { get; init; }

    /// <summary>The base URL as the HTTP client's base address (with its trailing slash).</summary>
    public Uri ServiceUri => new(BaseUrl.TrimEnd('/') + "/", UriKind.Absolute);

    /// <summary>
    /// Reads the user file (<see cref="AddinConfigFiles.UserPath"/>) over the shipped default found
    /// beside this assembly or in the install folder above it. Throws when neither file exists.
    /// </summary>
    public static AddinConfig Load() => Load(AddinConfigFiles.UserPath, ShippedDefaultPath());

    public static AddinConfig Load(string userPath, string defaultPath) => From(AddinConfigFiles.Load(userPath, defaultPath));

    /// <summary>The settings from a merged config object; keys are matched ignoring case.</summary>
    public static AddinConfig From(JsonObject values)
    {
        ArgumentNullException.ThrowIfNull(values);
        string? Text(string key) => values
            .LastOrDefault(entry => string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase)).Value?.GetValue<string>();
        return new AddinConfig { BaseUrl = Text("baseUrl") ?? "", DevLoginSecret = Text("devLoginSecret") };
    }

    /// <summary>Returns this config when it is usable; throws <see cref="ValidationException"/> naming what is not.</summary>
    public AddinConfig Validate()
    {
        new Validator().ValidateAndThrow(this);
        return this;
    }

    private static string ShippedDefaultPath()
    {
        var here = Path.GetDirectoryName(typeof(AddinConfig).Assembly.Location) ?? AppContext.BaseDirectory;
        var beside = Path.Combine(here, DefaultFileName);
        // The payload runs from a folder inside the install; the install keeps the shipped default.
        var parent = Path.GetDirectoryName(here);
        return File.Exists(beside) || parent is null ? beside : Path.Combine(parent, DefaultFileName);
    }

    private sealed class Validator : AbstractValidator<AddinConfig>
    {
        public Validator() =>
            RuleFor(config => config.BaseUrl)
                .NotEmpty()
                .Must(url => Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                .WithMessage("baseUrl must be an absolute http(s) URL.");
    }
}
