namespace RevitAddin.Core;

public enum ProjectCarrierKind
{
    Text,
    Angle,
    SurveyFrame,
    YesNo,
    Integer,
    SiteAngle = Angle,
    Bool = YesNo,
    Int = Integer,
}
