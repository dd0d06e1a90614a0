// Stand-in for the product UI library (UIComponents.Dialogs): prepares a point cloud published at a URL for insert.
using UIComponents.ProjectSources;
using UIComponents.ProjectSources.NavVis;

namespace UIComponents.Dialogs;

public class InsertUrlService
{
    public PointCloudModel? Model { get; private set; }
    public ProjectSource? Source { get; private set; }
    public string ErrorMessage { get; private set; } = "";

    /// <summary>Fetches the cloud at the URL; false with ErrorMessage when it cannot be read.</summary>
    public async Task<bool> PrepareInsertAsync(string url, CancellationToken token, bool sync)
    {
        Model = null;
        Source = null;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
        {
            ErrorMessage = $"\"{url}\" is not an http(s) URL.";
            return false;
        }
        try
        {
            var source = new NavVisSource();
            var model = sync ? source.Open(url) : await Task.Run(() => source.Open(url), token).ConfigureAwait(false);
            if (model == null)
            {
                ErrorMessage = $"No point cloud found at \"{url}\".";
                return false;
            }
            Model = model;
            Source = source;
            return true;
        }
        catch (HttpRequestException e)
        {
            ErrorMessage = e.Message;
            return false;
        }
    }
}
