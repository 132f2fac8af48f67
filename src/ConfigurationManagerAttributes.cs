namespace MellaTor;

/// <summary>
/// The shape the configuration manager reads by field name; Plugin sets Order and IsAdvanced.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    public bool? Browsable;
    public string? DispName;
    public int? Order;
    public string? Category;
    public bool? IsAdvanced;
}
