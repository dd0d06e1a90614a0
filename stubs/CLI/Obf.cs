// Stand-in for the native point-cloud library (PointStreamCLI): refreshes the library's protected state after a
// licence check; the stand-in keeps no such state and only counts the calls.
namespace CLI;

public static class Obf
{
    public static int Updates { get; private set; }

    public static void Update() => Updates++;
}
