using System.Runtime.CompilerServices;

// The test project exercises Core's internal rules (config merge, bounded codec paths).
[assembly: InternalsVisibleTo("RevitAddin.Tests")]
