/*
 * Defines five named process exit codes, with zero for the compliant outcome.
 */
namespace SytaVan
{
    enum LorrivioExitCode
    {
        Compliant = 0,
        IssueDetected = 1,
        RemediationFailed = 2,
        Deferred = 3,
        Partial = 4
    }
}
