/*
 * Declares the kinds of failure a signed document can report, and a store interface that loads,
 * saves and deletes a stored license, and loads and saves a trial document and the local state.
 */
#nullable enable
#pragma warning disable CA1056
#pragma warning disable CA1054
#pragma warning disable CA1307
#pragma warning disable CA1310
#pragma warning disable CA1303
#pragma warning disable SYSLIB1045
#pragma warning disable CA1860
#pragma warning disable CA1861
#pragma warning disable CA2264

namespace Obdania.Licensing
{
    public enum SignedDocumentErrorKind
    {
        UnknownKeyId,
        MalformedEnvelope,
        InvalidSignature,
        MalformedDocument,
    }

    public interface ILicenseStore
    {
        StoredLicense? LoadLicense();

        void SaveLicense(StoredLicense license);

        void DeleteLicense();

        SignedDocument? LoadTrial();

        void SaveTrial(SignedDocument trial);

        LicenseLocalState? LoadState();

        /// <summary>
        /// Unlike the other save methods, SaveState returns a bool to its caller.
        /// </summary>
        bool SaveState(LicenseLocalState state);
    }
}
