namespace TeltaBex.Services;

internal class RepositoryService : IRepositoryService
{
	/// <summary>
	/// The cached file the report viewer shows.
	/// </summary>
	public string GetPdfSource()
	{
		return Path.Combine(FileSystem.CacheDirectory, "Report.pdf");
	}
}
