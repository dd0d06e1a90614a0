/*
 * Pairs a Level's last posted name and building-story flag; null means unknown.
 */
namespace RevitAddin.Core;

public readonly record struct PostedLevelFields(
    string? Name,
    bool? IsBuildingStory);
