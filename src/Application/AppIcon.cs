/*
 * Loads the window icon from Assets\app.ico beside the running assembly, or the standard system
 * application icon if that file is absent.
 */
using System.Drawing;
using System.IO;
using System.Reflection;

namespace DrariRio.Application;

public static class AppIcon
{
    public static Icon Load()
    {
        var iconPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!, "Assets", "app.ico");
        return File.Exists(iconPath) ? new Icon(iconPath) : SystemIcons.Application;
    }
}
