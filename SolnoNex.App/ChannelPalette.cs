/*
 * The 16 fixed trace colours. AI n uses entry n, and AO0 and AO1 use entries 0 and 8, the colours
 * of the inputs they are wired back to.
 */
using System.Windows.Media;

namespace SolnoNex.App;

public static class ChannelPalette
{
    private static readonly Brush[] brushes = new[]
    {
        "#1F77B4", "#FF7F0E", "#2CA02C", "#D62728", "#9467BD", "#8C564B", "#E377C2", "#7F7F7F",
        "#BCBD22", "#17BECF", "#AEC7E8", "#FFBB78", "#98DF8A", "#FF9896", "#C5B0D5", "#F7B6D2",
    }.Select(color =>
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return (Brush)brush;
    }).ToArray();

    public static Brush Get(int index) => brushes[index];
}
