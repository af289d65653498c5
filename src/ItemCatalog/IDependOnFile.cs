/*
 * Contract for catalog entries bound to a file path, with a parameterless import call.
 */
namespace ItemCatalog
{
    public interface IDependOnFile
    {
        void InstantImport();
        string FilePath { get; }
    }
}
