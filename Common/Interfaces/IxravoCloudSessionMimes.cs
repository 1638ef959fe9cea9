namespace Common.Interfaces
{
    /// <summary>
    /// Provides common content type headers for Ixravo Cloud
    /// </summary>
    public static class IxravoCloudSessionMimes
    {
        public static readonly string URLENCODED = "application/x-www-form-urlencoded; charset=UTF-8";
        public static readonly string TEXT = "text/plain";
    }
}
