/*
 * Outcome of releasing a host document: Released, NotHeld or Refused.
 */
namespace RevitAddin.Core;

public enum HostDocumentReleaseOutcome
{
    Released,
    NotHeld,
    Refused,
}
