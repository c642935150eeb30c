/*
 * Two abstract bases that answer Revit's button-enablement question, so a tool's availability type
 * can subclass one and add no code.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace IXNENO.Core.Modules;

/// <summary>
/// Enables a tool when a project document is active and disables it otherwise.
/// Lets modules inherit rather than reimplement the same check per tool.
/// </summary>
public abstract class ProjectDocumentAvailability : IExternalCommandAvailability
{
    public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
    {
        // The null-conditional chain covers no application, no active view and no document, and
        // each of these disables the tool.
        var doc = applicationData?.ActiveUIDocument?.Document;
        // Family documents are excluded, so the tool is enabled only for a non-family document.
        return doc is not null && !doc.IsFamilyDocument;
    }
}

/// <summary>Always enabled - for tools that open their own work or don't need a document.</summary>
public abstract class AlwaysAvailable : IExternalCommandAvailability
{
    /// <summary>
    /// Ignores the application and the selection and always answers true.
    /// </summary>
    public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories) => true;
}
