/*
 * Exposes the loader's theme query as a flag or "light"/"dark".
 */
using RevitAddin.Loader;

namespace RevitAddin;

internal static class RevitUiTheme
{
	public static bool IsLight()
	{
		return RevitUiThemeQuery.IsLight();
	}

	public static string CurrentName()
	{
		return IsLight() ? "light" : "dark";
	}
}
