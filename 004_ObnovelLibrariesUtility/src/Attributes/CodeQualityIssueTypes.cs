/*
 * Lists the kinds of issue that CodeQualityIssueAttribute can record.
 */
namespace Obnovel.Libraries.Utility.Attributes
{

    public enum CodeQualityIssueTypes
    {
        AppSpecificCodeInLibrary,
        LocalInstanceOfDependencyShouldBePassedDown,
        TightlyCoupledDependency
    }

}
