/*
 * Views implement this to receive their view model after construction.
 */
namespace Ignition.EtoViews
{
    public interface IIgnitionView
    {
	    void SetModel(object viewModel);
	}
}
