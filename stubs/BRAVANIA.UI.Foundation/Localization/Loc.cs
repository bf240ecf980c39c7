// Stand-in for the platform's localization lookup: returns the given text; not part of the plug-in.
namespace BRAVANIA.UI.Foundation.Localization;

public static class Loc
{
    public static string T(string key, string text) => text;
}
