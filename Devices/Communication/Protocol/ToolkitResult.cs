using Devices.Communication.Toolkit;

namespace Devices.Communication.Protocol
{
    /// <summary> Standard result object for Device.Communications.Toolkit functions  </summary>
    public class ToolkitResult
    {
        /// <summary>  <see cref="System.Exception"/> in the called function  </summary>
        public System.Exception Ex { get; set; }

        /// <summary>  <see cref="Devices.Communication.Toolkit.ToolkitException"/> If <see cref="Ex"/> is set, otherwise passes through  </summary>
        protected T Throws<T>(T result)
        {
            if (Ex != null)
            {
                throw new ToolkitException(this.GetType().Name.Replace("Result", "") + " threw an exception", Ex);
            }
            return result;
        }
    }
}
