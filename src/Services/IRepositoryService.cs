/*
 * Internal contract that returns a PDF source as a string.
 */
namespace TeltaBex.Services;

internal interface IRepositoryService
{
	public string GetPdfSource();
}
