using RevitAddin.Core;
using RevitAddin.Loader;
using Serilog;

namespace RevitAddin;

/// <summary>
/// The linked-model refresh of the running payload: its two external events go into the
/// long-lived resource set at Start (where an external event can be created), so the refresher
/// is there when a project is bound (the attacher hands it the host document then). Let go with
/// the payload's resources at Stop.
/// </summary>
public sealed partial class App
{
    private static void StartLinkedContext(IPayloadHost host)
    {
        var resources = Resources;
        CurrentLinkedContext = RevitLinkedContextRefresher.Start(host.Events, resources, Log.Logger);
        resources.Add(() => CurrentLinkedContext = null);
    }
}
