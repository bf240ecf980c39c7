// Stand-in for the platform's event base class; not part of the plug-in.
namespace BRAVANIA.Core.Events;

public abstract class BRAVANIAEventBase
{
}
