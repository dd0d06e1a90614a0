// Stand-in for Revit's API: the host stand-in and the tests drive the host-only members (idle, raising UI events).
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("RevitHost")]
[assembly: InternalsVisibleTo("RevitAddin.Tests")]
