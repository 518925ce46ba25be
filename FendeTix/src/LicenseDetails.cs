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
        string t = $"    Product Code: {ProductCode}\n      Maintenance Period End: {MaintenancePeriod}\n";
        if (IsTemporary)
            t += $"      Expiration Date: {ExpirationDate}\n";
        t += $"      Feature Map: {FeatureMap}\n";
        return t;
    }
}
