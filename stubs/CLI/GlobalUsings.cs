// Stand-in for the native point-cloud library (PointStreamCLI): WPF projects do not import System.IO implicitly.
global using System.IO;
