/*
 * Maps an AwsEnvType to the Cognito client ID and region for that environment. Development,
 * Experimental and Production each have their own fixed client ID string, and all three use the
 * us-east-2 region. Any other enum value gets an empty string from both methods rather than an
 * exception.
 */
using JalnebexCommon.Model;

namespace SeamUploader.Model
{
    public class CognitoInfo
    {
        public static string GetClientId(AwsEnvType type)
        {
            switch (type)
            {
                case AwsEnvType.Development:
                    return "YOUR_DEVELOPMENT_CLIENT_ID";
                case AwsEnvType.Experimental:
                    return "YOUR_EXPERIMENTAL_CLIENT_ID";
                case AwsEnvType.Production:
                    return "YOUR_PRODUCTION_CLIENT_ID";
                default:
                    return "";
            }
        }

        public static string GetRegion(AwsEnvType type)
        {
            switch (type)
            {
                case AwsEnvType.Development:
                    return "us-east-2";
                case AwsEnvType.Experimental:
                    return "us-east-2";
                case AwsEnvType.Production:
                    return "us-east-2";
                default:
                    return "";
            }
        }
    }
}
