/*
 * Region view model that exposes the settings and debug view models to one view. KeepAlive being
 * true keeps the instance in the region after navigating away. IsNavigationTarget returning true
 * lets navigation reuse it.
 */
namespace Plugin.Automation.SecsGem.ViewModels;

using Prism.Navigation.Regions;

public sealed class SecsGemWorkbenchViewModel : INavigationAware, IRegionMemberLifetime
{
    public SecsGemWorkbenchViewModel(
        SecsGemSettingsViewModel settings,
        SecsGemDebugViewModel debug)
    {
        // Both dependencies are required; a null argument throws ArgumentNullException during
        // construction.
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        Debug = debug ?? throw new ArgumentNullException(nameof(debug));
    }

    public SecsGemSettingsViewModel Settings { get; }

    public SecsGemDebugViewModel Debug { get; }

    public bool KeepAlive => true;

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
    }

    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
    }
}
