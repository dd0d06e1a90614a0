// Stand-in for the PostHog analytics client (PostHog.Library): builds event properties fluently.
using PostHog.Model;

namespace PostHog.Library;

public static class PropertiesExtensions
{
    public static Properties SetEventProperty(this Properties properties, string name, object? value)
    {
        properties[name] = value;
        return properties;
    }
}
