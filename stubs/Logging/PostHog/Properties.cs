// Stand-in for the PostHog analytics client (PostHog.Model): the properties of one event.
namespace PostHog.Model;

public class Properties : Dictionary<string, object?>
{
}
