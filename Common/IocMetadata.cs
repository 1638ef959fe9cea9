/*
 * Pairs the metadata key "scope" with its single value, WebRequestScope.
 */
namespace Common
{
    public enum IocMetadata
    {
        WebRequestScope,
    }

    public static class IocMetadataConstants
    {
        public const string SCOPE = "scope";
    }
}
