using RevitAddin.Tests.Payload;
using Xunit;

namespace RevitAddin.Tests.Ifc;

/// <summary>The linked-model refresh the payload starts with itself and lets go at Stop.</summary>
[Collection(nameof(PayloadSession))]
public sealed class LinkedContextStartTests
{
    [Fact]
    public void ThePayloadStartsTheLinkedModelRefreshAndLetsItGoAtStop()
    {
        using var session = new PayloadSession();
        var app = new App();
        try
        {
            session.Start(app);
            Assert.NotNull(App.CurrentLinkedContext);
        }
        finally
        {
            app.Stop();
        }
        Assert.Null(App.CurrentLinkedContext);
    }
}
