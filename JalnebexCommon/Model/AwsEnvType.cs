/*
 * Lists the cloud environments; each name completes UrlInfo's appSettings keys, such as
 * CloudServiceUrl.Production.
 */
namespace JalnebexCommon.Model
{
    public enum AwsEnvType
    {
        Production,
        Development,
        Experimental
    }
}
