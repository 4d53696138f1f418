/*
 * Member names are used verbatim as appSettings key strings.
 */
namespace SelraNia.Web.Extensions
{
    public enum AppSettingsKeys
    {
        MaxUncompressedStreamSize,
        StreamOperationBufferSize
    }
}
