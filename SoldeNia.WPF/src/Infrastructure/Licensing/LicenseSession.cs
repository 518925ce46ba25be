/*
 * One session that the CodeMeter runtime holds on a licence: the firm and product codes and the id
 * of the process that opened it.
 */
namespace SoldeNia.WPF.Infrastructure.Licensing;

public record LicenseSession(uint FirmCode, uint ProductCode, uint ProcessId);
