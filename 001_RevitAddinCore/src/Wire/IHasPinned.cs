/*
 * Nullable Pinned flag: implementers may report null as well as true or false.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public interface IHasPinned { bool? Pinned { get; } }
