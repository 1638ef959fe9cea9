/*
 * Event arguments carrying the view model for a view change.
 */
using System;

namespace Ignition.Core.Communication
{
    public class ViewChangedArgs : EventArgs
    {
        public object ViewModel {get;set;}
    }
}
