using System.Windows;
using System.Windows.Controls;

namespace ZenneTro;

/// <summary>Modal broadcast settings, built in code like Updater's mandatory window.</summary>
public sealed class BroadcastSettingsWindow : Window
{
    static readonly string[] Codecs = { "auto", "h264", "vp8", "vp9", "av1" };

    public BroadcastPresets Result { get; private set; }

    public BroadcastSettingsWindow(BroadcastPresets current, bool? siteHq)
    {
        // Result starts as the given presets, so a cancelled dialog hands back the same object.
        Result = current;
        // Until the program has saved its own presets, the site's HQ choice comes first.
        var hq = new CheckBox
        {
            Content = "Высокое качество (HQ)",
            IsChecked = !current.Configured && siteHq.HasValue ? siteHq.Value : current.Hq,
        };
        // An unknown stored codec gives IndexOf -1, so the list falls back to the first entry,
        // auto.
        var codec = new ComboBox { ItemsSource = Codecs, SelectedIndex = Math.Max(0, Array.IndexOf(Codecs, current.Codec)), Width = 160, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
        var save = new Button { Content = "Сохранить", Padding = new Thickness(18, 8, 18, 8), Margin = new Thickness(0, 0, 10, 0), IsDefault = true };
        var cancel = new Button { Content = "Отмена", Padding = new Thickness(18, 8, 18, 8), IsCancel = true };
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "Настройки вещания", FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
        panel.Children.Add(hq);
        panel.Children.Add(new TextBlock { Text = "Кодек", Margin = new Thickness(0, 12, 0, 0) });
        panel.Children.Add(codec);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 18, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        actions.Children.Add(save); actions.Children.Add(cancel);
        panel.Children.Add(actions);

        Title = "Личный кабинет — настройки вещания";
        Content = panel;
        Width = 420;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        // CenterOwner needs the caller to set Owner before ShowDialog.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        // Cancel (IsCancel) and closing the window give DialogResult false.
        save.Click += (_, _) =>
        {
            // A new object is built, so the one passed in stays unchanged. It is not Configured
            // until the caller saves it.
            Result = new BroadcastPresets { Hq = hq.IsChecked == true, Codec = (string)codec.SelectedItem };
            DialogResult = true;
        };
    }
}
