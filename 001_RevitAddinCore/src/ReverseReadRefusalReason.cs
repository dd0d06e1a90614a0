namespace RevitAddin.Core;

/// <summary>Why a reverse read of one element was not recorded as its baseline.</summary>
public enum ReverseReadRefusalReason
{
    DocumentUndrained,
    PersonsEditInFlight,
    KeptRecordMayBeNewerThanTheRead,
    KeptRecordIsNewerEvenWhenUnchanged,
}
