// Stand-in for the platform's themed user control; not part of the plug-in.
using System.Windows.Controls;

namespace BRAVANIA.UI.Foundation;

public class ThemedUserControl : UserControl
{
}
