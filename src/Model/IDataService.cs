/*
 * An empty interface that DataService implements.
 */
namespace SeamUploader.Model
{
    public interface IDataService
    {
    }
}
