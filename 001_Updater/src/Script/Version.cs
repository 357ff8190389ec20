/*
 * One entry of the remote version list; VersionController recomputes versionNumber from a
 * well-formed version.
 */
namespace Updater.Script
{
    class Version
    {
        public string version { get; set; }
        public string packageUrl { get; set; }
        public long size { get; set; }
        public string md5 { get; set; }
        public int versionNumber { get; set; }
    }
}
