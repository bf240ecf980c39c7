// Stand-in for the platform's toast level; not part of the plug-in.
namespace BRAVANIA.Core.Models;

public enum ToastLevel
{
    Info,
    Warning
}
