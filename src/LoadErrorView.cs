/*
 * Shows a failed load's title, message and optional host with a retry button over a sky tinted by
 * the current accent; each change of the accent brush or of visibility repaints the backdrop.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Cylenor;

/// A full-tab placeholder for a failed load: the error, the site and a retry, over the accent's sky.
public partial class LoadErrorView : UserControl
{
    private readonly Action retry;

    public LoadErrorView(string title, string message, string host, Action retry)
    {
        InitializeComponent();
        // A resource reference keeps SkyAccent following theme changes, and its property callback
        // then calls ApplySky.
        SetResourceReference(SkyAccentProperty, "DesignAccentInk");
        IsVisibleChanged += (_, _) => ApplySky();
        this.retry = retry;
        Heading.Text = title;
        Explanation.Text = message;
        Site.Text = host;
        Site.Visibility = string.IsNullOrEmpty(host) ? Visibility.Collapsed : Visibility.Visible;
    }

    private static readonly DependencyProperty SkyAccentProperty = DependencyProperty.Register(
        "SkyAccent", typeof(Brush), typeof(LoadErrorView),
        new PropertyMetadata(null, (view, _) => ((LoadErrorView)view).ApplySky()));

    private async void ApplySky()
    {
        if (!IsVisible || GetValue(SkyAccentProperty) is not SolidColorBrush accent)
        {
            return;
        }
        var photo = await SkyColor.ImageAsync(SkyColor.Rotation(accent.Color));
        // Discards the image if the view was hidden or a newer accent brush arrived during the
        // await.
        if (!IsVisible || !ReferenceEquals(GetValue(SkyAccentProperty), accent))
        {
            return;
        }
        Backdrop.Source = photo;
    }

    private void RetryClick(object sender, RoutedEventArgs e) => retry();
}
