/*
 * Registers the two Streaming Pack writer module licences using the same pattern as
 * MPlatformSDKLic: send the text once, then repeat the data exchange on every call. Its proxy sits
 * in a separate static field from the one in MPlatformSDKLic. Each class's InitializeProtection
 * must therefore be called for that class's licences to be sent.
 */
using MLPROXYLib;
namespace SoldeNia.WPF.Infrastructure.MLProtect
{
	public class StreamingPackLic
	{
		// Use a field for COM objects that persist
		private static CoMLProxyClass objMLProxy = null;

		private static readonly string StrLicInfo = 
			"[MediaLooks]\n" +
			"License.ProductName=Streaming Pack\n" +
			"License.IssuedTo=SoldeNia Control Ltd.\n" +
			"License.CompanyID=<COMPANY_ID>\n" +
			"License.UUID={EC15BFC4-618E-4644-9E34-951001C3F549}\n" +
			"License.Key={LICENSE_KEY_PLACEHOLDER}\n" +
			"License.Name=MWriter Module\n" +
			"License.UpdateExpirationDate=June 16, 2026\n" +
			"License.Edition=dvb\n" +
			"License.AllowedModule=*.*\n" +
			"License.Signature=LICENSE_SIGNATURE_PLACEHOLDER\n" +
			"\n" +
			
			"[MediaLooks]\n" +
			"License.ProductName=Streaming Pack\n" +
			"License.IssuedTo=SoldeNia Control Ltd.\n" +
			"License.CompanyID=<COMPANY_ID>\n" +
			"License.UUID={61988FE4-9014-4082-9DD3-F76FE274EBAD}\n" +
			"License.Key={LICENSE_KEY_PLACEHOLDER}\n" +
			"License.Name=MFWriter Module\n" +
			"License.UpdateExpirationDate=June 16, 2026\n" +
			"License.Edition=dvb\n" +
			"License.AllowedModule=*.*\n" +
			"License.Signature=LICENSE_SIGNATURE_PLACEHOLDER\n" +
			"\n";

		/// <summary>
		/// Creates the proxy and sends the licences only while the field is null. The exchange
		/// below runs on every call.
		/// </summary>
		public static void InitializeProtection()
		{
			if (objMLProxy == null)
			{
				objMLProxy = new CoMLProxyClass();
				objMLProxy.PutString(StrLicInfo);
			}
			UpdatePersonalProtection();
		}
		/// <summary>
		/// Returns 1 when nValue has an odd number of set bits and 0 otherwise. For example, 7
		/// gives 1 and 5 gives 0.
		/// </summary>
		private static uint SummBits(uint nValue)
		{
			uint dwBitSumm = 0;
			while (nValue > 0)
			{ dwBitSumm = dwBitSumm + (nValue & 0x00000001); nValue = nValue >> 1; }
			return dwBitSumm % 2;
		}
		/// <summary>
		/// Uses the same calculation as MPlatformSDKLic. An nDataU of 0, which is also the result
		/// when the proxy is missing, makes the modulo throw, and the catch then skips SetData.
		/// </summary>
		private static void UpdatePersonalProtection()
		{
			try
			{
				int nDataD = 0, nDataU = 0;
				objMLProxy?.GetData(out nDataD, out nDataU);
				long nData1 = nDataD * 62379133L % 62257933L;
				long nData2 = nDataU * 63601297L % 51288079L;
				uint dwNDataR = SummBits((uint)(nData1 + nData2));
				long nData3 = (long)(nDataD - 29) * (nDataD - 23) % nDataU;
				int rand = new System.Random().Next(0x00007FFF);
				int nData4 = (int)nData3 + rand * (dwNDataR > 0 ? 1 : -1);
				objMLProxy?.SetData(nDataD, nDataU, (int)nData3, nData4);
			}
			catch (System.Exception)
			{
			}
		}
	}
}
