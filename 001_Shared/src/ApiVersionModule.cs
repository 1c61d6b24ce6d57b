/*
 * Holds API and peer version strings, bit-flag peer capabilities, and a check that calls two
 * dotted versions compatible when their first two parts match.
 */
using System;

namespace Shared
{
    public static class ApiVersionModule
    {
        public static class PeerCapabilitiesModule
        {
            /// <summary>
            /// Each value is a distinct bit, so capabilities can be combined with bitwise OR.
            /// </summary>
            public const long FileSystemV1 = 0x00000001;
            public const long AnonymousV1 = 0x00000002;
            public const long BinaryTransfers = 0x00000004;
        }
        public const string API_VERSION = "0.8.4124";
        public const string PEER_API_VERSION = "0.5.3242";

        public static bool isVersionCompatible(string clientVersion, string serverVersion)
        {
            if (clientVersion == null || serverVersion == null)
            {
                return false;
            }

            var client = clientVersion.Split('.');
            var server = serverVersion.Split('.');

            if (client.Length < 3 || server.Length < 3)
            {
                return false;
            }
            // Parts compare as text and the third part is ignored, so "0.8.4124" matches "0.8.1"
            // but not "0.08.4124".
            if (client[0] == server[0])
            {
                if (client[1] == server[1])
                {
                    return true;
                }
            }

            return false;
        }
    }
}
