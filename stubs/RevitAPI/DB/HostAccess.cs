// Stand-in for Revit's API: the stand-in host (stubs/RevitHost) lists a document's inner state.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("RevitHost")]
