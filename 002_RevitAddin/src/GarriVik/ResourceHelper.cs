/*
 * Loads images embedded as WPF resources through pack URIs and caches one frozen BitmapImage per
 * URI. It also builds Revit contextual help that points at an HTML file in a Help folder next to
 * the executing assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Autodesk.Revit.UI;

namespace GarriVik;

internal class ResourceHelper
{
    public static System.Windows.Media.Imaging.BitmapImage LoadBitmapFromResource(string pathInApplication,
                                                            Assembly assembly = null)
    {
        // Null or empty paths return null without touching the cache.
        if (string.IsNullOrEmpty(pathInApplication))
            return null;
        if ( assembly == null )
        {
            // Called inside this method, GetCallingAssembly resolves the assembly that called
            // LoadBitmapFromResource, so resources are looked up in the caller's assembly.
            assembly             = Assembly.GetCallingAssembly();
        }
        if (pathInApplication[0] == '/')
        {
            pathInApplication = pathInApplication.Substring(1);
        }
        string            uriString = @"pack://application:,,,/" + assembly.GetName().Name + ";component/" + pathInApplication;
        if(_bitmapImageCache.ContainsKey(uriString))
            return _bitmapImageCache[uriString];
        var image = new System.Windows.Media.Imaging.BitmapImage(new Uri(uriString, UriKind.Absolute));
        // Freezing makes the image immutable and usable from any thread, so the cached instance
        // can be shared.
        image.Freeze();
        _bitmapImageCache[uriString] = image;
        return image;
    }

    /// <summary>
    /// A static cache keyed by the full pack URI. Entries are never removed.
    /// </summary>
    static Dictionary<string, System.Windows.Media.Imaging.BitmapImage>
                                 _bitmapImageCache = new();

    public static ContextualHelp CreateHelp(string name)
    {
	    var localDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
	    // Example: name "Render" gives "<assembly folder>/Help/Render.html". The file's existence
	    // is not checked.
	    var fullPath = localDir + @"/Help/" +name + ".html";
	    return new ContextualHelp(ContextualHelpType.Url, fullPath);
    }
}
