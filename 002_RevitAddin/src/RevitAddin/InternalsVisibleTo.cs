using System.Runtime.CompilerServices;

// The payload's tests read and write the add-in's own stamps on stand-in documents.
[assembly: InternalsVisibleTo("RevitAddin.Tests")]
