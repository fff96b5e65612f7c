/*
 * Enums for whether fax collection found fax installed and how sure that evidence is.
 */
namespace SYDATRA.Models
{
    public enum FaxCollectionState
    {
        Unknown = 0,
        Installed = 1,
        NotInstalled = 2
    }

    public enum FaxEvidenceConfidence
    {
        None = 0,
        Probable = 1,
        Confirmed = 2
    }
}
