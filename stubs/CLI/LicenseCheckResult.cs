// Stand-in for the native point-cloud library (PointStreamCLI): the answers of the licence check.
namespace CLI;

public enum LicenseCheckResult
{
    valid = 0,
    license_init_error,
    license_invalid,
    license_expired,
    server_unreachable,
}
