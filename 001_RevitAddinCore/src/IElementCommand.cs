/*
 * Describes one element to create by source name, kind and authority; host, anchor and translation
 * default to absent or unchanged.
 */
namespace RevitAddin.Core;

public interface IElementCommand
{
    string SourceName { get; }
    string Kind { get; }
    TypeAuthority Authority { get; }
    string? HostSourceName => null;
    bool MovesWithHostInRevit => HostSourceName is not null;
    PointXY? PrimaryAnchor => null;
    IElementCommand TranslatedBy(double dxMeters, double dyMeters) => this;
}
