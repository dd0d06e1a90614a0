// Stand-in for the product UI library (UIComponents): WPF projects do not import System.IO implicitly.
global using System.IO;
global using System.Net.Http;
