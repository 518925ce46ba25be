/*
 * Registers a block of MPlatform SDK module licences with the SDK's licence proxy, then answers
 * the proxy's data exchange. InitializeProtection is the only entry point. On the first call it
 * creates the shared proxy and hands it the licence text. On every call it runs
 * UpdatePersonalProtection, which reads two integers from the proxy, derives two more from them
 * and writes all four back. The proxy lives in a static field, so every caller in the process
 * shares one registration and the text is sent once.
 */
using MLPROXYLib;

namespace SoldeNia.WPF.Infrastructure.MLProtect
{
    /// <summary>
    /// All members are static, so an instance carries no state of its own and every caller works on
    /// the same proxy.
    /// </summary>
    public class MPlatformSDKLic
    {
        // Use a field for COM objects that persist
        private static CoMLProxyClass objMLProxy = null;

        /// <summary>
        /// The whole text is built once at type initialisation and passed unchanged to PutString.
        /// Each module is one [MediaLooks] section of key=value lines, and sections are separated
        /// by a blank line. Keeping every section in one string lets a single call register all
        /// modules.
        /// </summary>
        private static readonly string StrLicInfo =
            "[MediaLooks]\n" +
            "License.ProductName=MPlatform SDK\n" +
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=<COMPANY_ID>\n" +
            "License.UUID={70AD058E-0642-430A-B58C-C803164B5D19}\n" +
            "License.Key={LICENSE_KEY_PLACEHOLDER}\n" +
            "License.Name=MPlaylist Module\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=Standard\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE_SIGNATURE_PLACEHOLDER\n" +
            "\n" +

            "[MediaLooks]\n" +
            "License.ProductName=MPlatform SDK\n" +
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=<COMPANY_ID>\n" +
            "License.UUID={A1017237-37C9-43A4-AD4A-8F4B0FD395F4}\n" +
            "License.Key={LICENSE_KEY_PLACEHOLDER}\n" +
            "License.Name=MFile Module\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=Standard\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE_SIGNATURE_PLACEHOLDER\n" +
            "\n" +

            "[MediaLooks]\n" +
            "License.ProductName=MPlatform SDK\n" +
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=<COMPANY_ID>\n" +
            "License.UUID={EB01017B-C25A-4357-88CA-ED8F440A421B}\n" +
            "License.Key={LICENSE_KEY_PLACEHOLDER}\n" +
            "License.Name=MLive Module\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=Standard\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE_SIGNATURE_PLACEHOLDER\n" +
            "\n" +

            "[MediaLooks]\n" +
            "License.ProductName=MPlatform SDK\n" +
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=<COMPANY_ID>\n" +
            "License.UUID={62FA677E-7FC9-4CFA-9717-2E596D8DE159}\n" +
            "License.Key={LICENSE_KEY_PLACEHOLDER}\n" +
            "License.Name=MRenderer Module\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=Standard\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE_SIGNATURE_PLACEHOLDER\n" +
            "\n" +

            "[MediaLooks]\n" +
            "License.ProductName=MPlatform SDK\n" +
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=<COMPANY_ID>\n" +
            "License.UUID={12AD2836-9E45-4AC5-BC76-7010A12DE37D}\n" +
            "License.Key={LICENSE_KEY_PLACEHOLDER}\n" +
            "License.Name=MTransportDS Module\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=Standard\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE_SIGNATURE_PLACEHOLDER\n" +
            "\n" +

            "[MediaLooks]\n" +
            "License.ProductName=MPlatform SDK\n" +
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=<COMPANY_ID>\n" +
            "License.UUID={1A09CF51-E3F7-48F6-AEAC-9BD867BF8E1B}\n" +
            "License.Key={LICENSE_KEY_PLACEHOLDER}\n" +
            "License.Name=MMixer Module (BETA)\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=Standard\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE_SIGNATURE_PLACEHOLDER\n" +
            "\n" +

            "[MediaLooks]\n" +
            "License.ProductName=MPlatform SDK\n" +
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=<COMPANY_ID>\n" +
            "License.UUID={F29B50C7-7875-41AC-B202-C9332A1AA4AD}\n" +
            "License.Key={LICENSE_KEY_PLACEHOLDER}\n" +
            "License.Name=MediaLooks Character Generator\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=Professional\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE_SIGNATURE_PLACEHOLDER\n" +
            "\n" +

            "[MediaLooks]\n" +
            "License.ProductName=MPlatform SDK\n" +
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=<COMPANY_ID>\n" +
            "License.UUID={123E8780-B26D-49FA-8FC9-6ED1ED24D800}\n" +
            "License.Key={LICENSE_KEY_PLACEHOLDER}\n" +
            "License.Name=MPlatform Module\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=Standard\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE_SIGNATURE_PLACEHOLDER\n" +
            "\n" +

            "[MediaLooks]\n" +
            "License.ProductName=MPlatform SDK\n" +
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=<COMPANY_ID>\n" +
            "License.UUID={BB3F9A76-B11A-430E-91DE-EE369AD2634F}\n" +
            "License.Key={LICENSE_KEY_PLACEHOLDER}\n" +
            "License.Name=Medialooks DXGI Screen Capture\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=Standard\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE_SIGNATURE_PLACEHOLDER\n" +
            "\n" +

            "[MediaLooks]\n" +
            "License.ProductName=MPlatform SDK\n" +
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=<COMPANY_ID>\n" +
            "License.UUID={4AC82705-6D80-4815-80AA-765054B2E949}\n" +
            "License.Key={LICENSE_KEY_PLACEHOLDER}\n" +
            "License.Name=MWebRTC module\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=Standard\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE_SIGNATURE_PLACEHOLDER\n" +
            "\n" +

            "[MediaLooks]\n" +
            "License.ProductName=MPlatform SDK\n" +
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=<COMPANY_ID>\n" +
            "License.UUID={53C0F3D9-9DA2-4A73-AB57-7EB45F678523}\n" +
            "License.Key={LICENSE_KEY_PLACEHOLDER}\n" +
            "License.Name=Delay internal module\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=Standard\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE_SIGNATURE_PLACEHOLDER\n" +
            "\n";

        /// <summary>
        /// Safe to call repeatedly: the proxy is created and given the licences only once, while
        /// the data exchange is repeated on every call.
        /// </summary>
        public static void InitializeProtection()
        {
            // The null check on the static field is what limits creation and PutString to the
            // first call in the process.
            if (objMLProxy == null)
            {
                objMLProxy = new CoMLProxyClass();
                // The licence text is handed over before the exchange below, so that exchange
                // always runs on a proxy that has already received it.
                objMLProxy.PutString(StrLicInfo);
            }
            // This runs on every call, not only the first, so each call repeats the exchange with
            // fresh values from GetData.
            UpdatePersonalProtection();
        }

        /// <summary>
        /// Returns the parity of the set bits: 1 when their count is odd, 0 when it is even. For
        /// example, 11 (binary 1011) has three set bits and gives 1, 6 (binary 110) has two and
        /// gives 0, and 0 skips the loop and gives 0.
        /// </summary>
        private static uint SummBits(uint nValue)
        {
            uint dwBitSumm = 0;

            // Each pass adds the lowest bit and shifts it out. Because the value is a uint, the
            // loop runs at most 32 times.
            while (nValue > 0)
            {
                dwBitSumm = dwBitSumm + (nValue & 0x00000001);
                nValue = nValue >> 1;
            }

            return dwBitSumm % 2;
        }

        /// <summary>
        /// Reads nDataD and nDataU from the proxy, derives nData3 and nData4, and sends all four
        /// back through SetData. Any exception is swallowed, so a failure leaves the registration
        /// as it was and the caller sees nothing.
        /// </summary>
        private static void UpdatePersonalProtection()
        {
            try
            {
                int nDataD = 0, nDataU = 0;

                // If the proxy is null, the call is skipped and both values stay 0. An nDataU of 0
                // makes the modulo below throw DivideByZeroException, which the catch absorbs, so
                // SetData is never reached.
                objMLProxy?.GetData(out nDataD, out nDataU);

                // The long literals force 64-bit multiplication, so an int times these constants
                // cannot overflow before the remainder is taken. C# % keeps the sign of the
                // dividend, so a negative input gives a negative remainder.
                long nData1 = nDataD * 62379133L % 62257933L;
                long nData2 = nDataU * 63601297L % 51288079L;

                // The sum is cast to uint before counting, so a negative sum is counted as its low
                // 32 bits in two's complement. The result is only 0 or 1 and selects the sign
                // applied to the random term.
                uint dwNDataR = SummBits((uint)(nData1 + nData2));

                // The cast to long comes before the multiply, so the product is computed in 64
                // bits. The remainder's magnitude is below that of nDataU, so the later int cast
                // keeps it. For example, nDataD 40 and nDataU 100 give 11 * 17 = 187, and 187 %
                // 100 = 87.
                long nData3 = (long)(nDataD - 29) * (nDataD - 23) % nDataU;

                // The upper bound is exclusive, so rand lies between 0 and 32766.
                int rand = new System.Random().Next(0x00007FFF);
                // A parity of 1 adds rand and a parity of 0 subtracts it. For example, nData3 87
                // with rand 100 gives 187 or -13.
                int nData4 = (int)nData3 + rand * (dwNDataR > 0 ? 1 : -1);

                objMLProxy?.SetData(nDataD, nDataU, (int)nData3, nData4);
            }
            catch (System.Exception)
            {
            }
        }
    }
}
