/*
 * Contract for key-based resource lookup, typed or by indexer, plus visual resources.
 */
namespace Resources.Resources
{
	public interface IResourceProvider
	{
		T Get<T> (string key);
		object GetVisualResources();
		object this [string index] { get; }
    }
}
