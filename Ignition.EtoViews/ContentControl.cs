/*
 * A Panel whose data context is fixed at construction, so bindings in its content resolve against
 * the given object.
 */
using Eto.Drawing;
using Eto.Forms;
using Ignition.Core;
using Ignition.Core.ViewModels;

namespace Ignition.EtoViews
{
    public class ContentControl : Panel
    {
        public ContentControl(object context) : base()
        {
            DataContext = context;
        }
    }
}
