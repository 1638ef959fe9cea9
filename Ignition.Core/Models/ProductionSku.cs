namespace Ignition.Core.Models
{
    /// <summary>
    /// A SKU the production line can build, as the service lists it.
    /// </summary>
    public class ProductionSku
    {
        public string DisplayName { get; set; }
        public string Tag { get; set; }
    }
}
