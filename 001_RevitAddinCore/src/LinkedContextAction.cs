namespace RevitAddin.Core;

public enum LinkedContextAction
{
    Upload,
    Attach,
    /// <summary>The first upload of a new model, under the name the pass exports by: the same step as <see cref="Upload"/>.</summary>
    Export = Upload,
}
