using Plugin.Automation.SecsGem.ViewModels;
using BRAVANIA.UI.Foundation;
using System.Windows;
using System.Windows.Controls;

namespace Plugin.Automation.SecsGem.Views;

/// <summary>
/// GEM 定义树形视图交互逻辑
/// </summary>
public partial class SecsGemGemDefinitionView : ThemedUserControl
{
    public SecsGemGemDefinitionView()
    {
        InitializeComponent();
    }

    private void GemDefTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Selection is ignored unless the DataContext is the settings view model.
        if (this.DataContext is not SecsGemSettingsViewModel vm)
        {
            return;
        }

        // 类目节点点击 → 同步类目选中态
        if (e.NewValue is GemDefCategoryViewModel category)
        {
            // A category click sets the category; when it changes, the setter also selects that
            // category's default definition.
            vm.SelectedGemDefCategory = category.Key;
            return;
        }

        // 其他节点点击 → 写入选中定义；TreeViewItem 容器本身不写回 VM。
        if (e.NewValue is not TreeViewItem)
        {
            vm.SelectedGemDef = e.NewValue;
        }
    }
}
