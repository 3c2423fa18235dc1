/*
 * Holds the version and install folder read for an existing copy.
 */
namespace SkidHubSetup
{
    sealed class Installed
    {
        public string Version;
        public string Location;
    }
}
