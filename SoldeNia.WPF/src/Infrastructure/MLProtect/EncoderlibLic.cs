/*
 * Passes a license string to an MLPROXYLib.CoMLProxyClass held in a static field and then trades
 * values with it. Repeated InitializeProtection calls reuse the proxy and redo only the
 * GetData/SetData exchange.
 */
using System;

namespace SoldeNia.WPF.Infrastructure.MLProtect;

public class EncoderlibLic
{
    private static MLPROXYLib.CoMLProxyClass objMLProxy;

    public static void InitializeProtection()
    {
        if (objMLProxy == null)
        {
            objMLProxy = new MLPROXYLib.CoMLProxyClass();
            objMLProxy.PutString(StrLicInfo);
        }
        UpdatePersonalProtection();
    }

    private static uint SummBits(UInt32 nValue)
    {
        UInt32 Result = 0;
        while (nValue > 0)
        {
            Result += (nValue & 1);
            nValue >>= 1;
        }
        return Result % 2;
    }

    private static void UpdatePersonalProtection()
    {
        try
        {
            int nPrevYear = 0;
            int nMaxMonth = 0;
            objMLProxy?.GetData(out nPrevYear, out nMaxMonth);

            var v1 = Convert.ToInt64(nPrevYear) * 62379133 % 62257933;
            var v2 = Convert.ToInt64(nMaxMonth) * 63601297 % 51288079;
            var summ = SummBits((uint)(v1 + v2));
            // Any exception in this block is swallowed by the empty catch, and SetData is then
            // skipped. This includes the DivideByZeroException raised here when the proxy reports
            // zero as the second value.
            var b = Convert.ToInt64(nPrevYear - 29) * (nPrevYear - 23) % nMaxMonth;
            var v = new Random().Next(32767);
            var cs = ((int)b + (v * (summ > 0 ? 1 : -1)));
            objMLProxy?.SetData(nPrevYear, nMaxMonth, (int)b, cs);
        }
        catch (Exception)
        {
        }
    }

    private static readonly string StrLicInfo = "<MEDIALOOKS_ENCODER_LICENSE>";
}
