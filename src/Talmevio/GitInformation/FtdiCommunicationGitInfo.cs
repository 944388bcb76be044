/*
 * Build hash and description constants embedded at compile time.
 */
namespace Talmevio.GitInformation
{
    class FtdiCommunicationGitInfo
    {
        public const string BuildHashShort = "FDB9E1B";
        public const string BuildDescription = "2.2.8.1+";
    }
}
