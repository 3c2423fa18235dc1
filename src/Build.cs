/*
 * Holds constants for the product name, exe name, version and expected installed size.
 */
namespace SkidHubSetup
{
    static class Build
    {
        public const string Version = "0.1.12";
        public const string ProductName = "Skid-Hub Agent";
        public const string ExeName = "Skid-Hub-Agent";
        public const long InstalledBytes = 405877619L;
    }
}
