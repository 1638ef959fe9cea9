/*
 * Declares an interface requiring a readable and writable string BindingId property.
 */
namespace PrivoVik
{
	public interface IWcfClientBinding
	{
		string BindingId { get; set; }
	}
}
