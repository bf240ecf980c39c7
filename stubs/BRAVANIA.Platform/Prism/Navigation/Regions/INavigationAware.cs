// Stand-in for Prism's region navigation contracts; not part of the plug-in.
namespace Prism.Navigation.Regions;

public interface INavigationAware
{
    void OnNavigatedTo(NavigationContext navigationContext);

    bool IsNavigationTarget(NavigationContext navigationContext);

    void OnNavigatedFrom(NavigationContext navigationContext);
}

public interface IRegionMemberLifetime
{
    bool KeepAlive { get; }
}

public sealed class NavigationContext
{
}
