/*
 * Defines two marker attributes: one stores a CodeQualityIssueTypes value and an optional
 * description on whatever element it marks, and the other carries no data.
 */
using System;

namespace Obnovel.Libraries.Utility.Attributes
{
    public class CodeQualityIssueAttribute : Attribute
    {
        public CodeQualityIssueTypes IssueType { get; set; }
        public string Description { get; set; } = "";

        public CodeQualityIssueAttribute(CodeQualityIssueTypes i_codeQualityIssueType, string i_description = "")
        {
            IssueType = i_codeQualityIssueType;
            Description = i_description;
        }
    }

    public class LegacyAttribute : Attribute
    { }
}
