using Avalonia.Media;

namespace GaldaLor.App;

/// <summary>
/// Display row for the certificate picker window: an optional icon plus name and detail text, both
/// defaulting to empty.
/// </summary>
public class CertItem
{
    public CertItem(Geometry? icon, string name, string detail)
    {
        Icon = icon;
        Name = name;
        Detail = detail;
    }

    public Geometry? Icon { get; set; }
    public string Name { get; set; } = "";
    public string Detail { get; set; } = "";
}
