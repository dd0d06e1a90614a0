// Stand-in for the PostHog analytics client (PostHog): the client EventTracker would send through; here it only
// counts what it was given (no network).
namespace PostHog;

public class PostHogClient
{
    public int Captured { get; private set; }

    public void Capture(string eventName, PostHog.Model.Properties? properties) => Captured++;
}
