/*
 * The connection states a scanner can be in.
 */
namespace SensorTester.Models
{
    public enum ConnectionState
    {
        Disconnected,
        Connected,
        Scanning
    }
}
