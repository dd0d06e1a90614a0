/*
 * Answers a project preview job by finding the loaded element type that matches the job's
 * category, family and type names, rendering it as a 128-pixel PNG and completing the job. A null
 * document or missing type completes the job as not found, and any exception fails the job instead
 * of propagating.
 */
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

// Renders the preview of a family type already loaded in the project.
static class ProjectTypePreview
{
    const int PreviewSizePixels = 128;

    public static void Answer(
        FamilyTypePreviews previews, Document? document, ProjectPreviewJob job)
    {
        try
        {
            var type = document is null ? null : FindLoadedType(document, job.Identity);
            previews.CompleteProject(
                job, type is not null, type is null ? null : FamilyTypePreview.RenderPng(type, PreviewSizePixels));
        }
        catch (Exception exception)
        {
            previews.FailProject(job, exception);
        }
    }

    static ElementType? FindLoadedType(Document document, FamilyTypePreviewIdentity identity)
    {
        // The category is matched by exact, case-sensitive name; an unknown name yields no type.
        var category = document.Settings.Categories.Cast<Category>().FirstOrDefault(
            candidate => candidate.Name == identity.Category);
        if (category is null) return null;
        return new FilteredElementCollector(document)
            .OfCategoryId(category.Id)
            .WhereElementIsElementType()
            .Cast<ElementType>()
            .FirstOrDefault(type =>
                type.FamilyName == identity.Family &&
                type.Name == identity.TypeName);
    }
}
