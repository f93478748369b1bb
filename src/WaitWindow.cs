using System.Windows;

namespace Resto.Front.Api.VtbSbpPlugin
{
  /// <summary>
  /// Small topmost window that shows the given text while Pay polls the bank.
  /// </summary>
  public class WaitWindow : Window
  {
    public WaitWindow(string text)
    {
      Title = VtbSbpPlugin.PluginName;
      Content = new System.Windows.Controls.TextBlock { Text = text, FontSize = 24, Margin = new Thickness(24) };
      SizeToContent = SizeToContent.WidthAndHeight;
      WindowStartupLocation = WindowStartupLocation.CenterScreen;
      Topmost = true;
    }
  }
}
