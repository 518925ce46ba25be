using System;

namespace FendeTix;

public record LicenseDetails
{
    public int ProductCode { get; set; }
    public DateTime MaintenancePeriod { get; set; }
    public bool IsTemporary { get; set; }
    public DateTime ExpirationDate { get; set; }
    public int FeatureMap { get; set; }

    public override string ToString()
    {
        string text = $"    Product Code: {ProductCode}\n      Maintenance Period End: {MaintenancePeriod}\n";
        if (IsTemporary)
            text += $"      Expiration Date: {ExpirationDate}\n";
        text += $"      Feature Map: {FeatureMap}\n";
        return text;
    }
}
