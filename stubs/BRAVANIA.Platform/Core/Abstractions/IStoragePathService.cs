// Stand-in for the platform's storage path service interface; not part of the plug-in.
namespace BRAVANIA.Core.Abstractions;

public interface IStoragePathService
{
    string GetStatePath(params string[] segments);
}
