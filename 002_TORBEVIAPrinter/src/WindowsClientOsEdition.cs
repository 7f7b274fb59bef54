/*
 * Windows client editions RepairInstallationCommand accepts, plus Unsupported for every other
 * system.
 */
namespace TORBEVIA.Printer
{
	public enum WindowsClientOsEdition
	{
		Unsupported,
		Vista,
		Win7,
		Win8,
		Win8Point1,
		Win10,
		WinNewerThan10
	}
}
