/*
 * Writes a report through the caller's delegate into a reports folder under app data, replacing
 * any file of the same name, and returns the path.
 */
namespace Fennorio.Pages.Transport;

internal static class TransportReportExport
{
	public static async Task<string> ExportAsync(string fileName, Action<Stream> write)
	{
		var folder = Path.Combine(FileSystem.AppDataDirectory, "reports");
		Directory.CreateDirectory(folder);

		var path = Path.Combine(folder, fileName);
		await using var stream = new FileStream(path, FileMode.Create, FileAccess.Write);
		write(stream);

		return path;
	}
}
