using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using Autodesk.Revit.UI;
using RevitAddin.Loader;
using RevitAddin.Update;
using Xunit;

namespace RevitAddin.Tests.Payload;

/// <summary>
/// As the loader runs the installed payload: its assemblies go into a collectible context of
/// their own (the loader's PayloadLoadPlan and PayloadLoadContext), RevitAddin.App is created by
/// name there and is the loader's IPayload, it starts on the loader's surface and binds the ribbon,
/// stops, and its context then unloads (nothing of the session keeps the payload alive).
/// </summary>
[Collection(nameof(PayloadSession))]
public class PayloadUnderLoaderTests
{
    [Fact]
    public void The_installed_payload_starts_in_its_own_context_stops_and_unloads()
    {
        using var session = new PayloadSession();
        var install = Directory.CreateTempSubdirectory("payload-install-").FullName;
        File.Copy(typeof(App).Assembly.Location, Path.Combine(install, "RevitAddin.dll"));

        var (context, bound) = StartAndStop(session, install);
        session.Ribbon.Unbind();
        var unload = context.Unload();

        Assert.Contains(RibbonButton.Cowork, bound);
        Assert.Contains(RibbonButton.DeleteViews, bound);
        Assert.True(unload.Unloaded, unload.Reason);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static (PayloadLoadContext Context, IReadOnlyCollection<RibbonButton> Bound) StartAndStop(PayloadSession session, string install)
    {
        var plan = PayloadLoadPlan.For(new PayloadCandidate.Baseline("installed", install));
        var context = new PayloadLoadContext(plan.ContextName, plan.AssemblyNames, AssemblyLoadContext.Default);
        var entry = PayloadLoadPlan.CreateEntry(plan.LoadInto(context), "RevitAddin", "RevitAddin.App");
        var payload = Assert.IsAssignableFrom<IPayload>(entry);
        // The entry is the payload's own copy, not the one this test assembly sees.
        Assert.NotSame(typeof(App).Assembly, entry.GetType().Assembly);

        session.Start(payload);
        var bound = session.Ribbon.Bound.Keys.ToArray();
        var message = "";
        var about = session.Ribbon.Bound[RibbonButton.About].Execute(new ExternalCommandData(session.Ui), ref message, new Autodesk.Revit.DB.ElementSet());
        Assert.Equal(Result.Succeeded, about);
        payload.Stop();
        Assert.True(payload.IsIdle);
        return (context, bound);
    }
}
