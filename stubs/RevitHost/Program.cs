// Stand-in for the Revit host program: reads an .addin registration (default: the loader's install), starts the
// add-in, then takes typed commands from standard input until quit (or the end of input).
using System.Reflection;

var addinPath = args.Length > 0
    ? args[0]
    : typeof(HostSession).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .First(attribute => attribute.Key == "InstalledAddin").Value!;

var session = new HostSession(Console.Out);
Console.Out.WriteLine($"Revit {session.Application.VersionNumber} (host stand-in): reading {Path.GetFullPath(addinPath)}");
session.Start(addinPath);
Console.Out.WriteLine("ready: new | open <path> | save [path] | list | press <button> | answer <button> | idle | ribbon | quit");

string? line;
while ((line = Console.In.ReadLine()) is not null)
{
    Console.Out.WriteLine($"> {line}");
    if (!session.Run(line))
    {
        return 0;
    }
}
// The end of input closes the host like quit.
session.Quit();
return 0;
