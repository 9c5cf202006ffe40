using Avalonia.Data.Converters;
using Avalonia.Media;

namespace InsurgenceInstaller.ViewModels;

/// <summary>The checklist's look: the active step in bold, the ones still to come dimmed.</summary>
public static class Converters
{
    public static readonly IValueConverter BoldWhenTrue = new FuncValueConverter<bool, FontWeight>(b => b ? FontWeight.SemiBold : FontWeight.Normal);

    public static readonly IValueConverter DimWhenTrue = new FuncValueConverter<bool, double>(b => b ? 0.5 : 1.0);
}
