namespace RevitAddin.Core;

public enum ProjectCarrierKind
{
    Text,
    Angle,
    SurveyFrame,
    YesNo,
    Integer,
    SiteAngle,
    Bool,
    Int,
}
