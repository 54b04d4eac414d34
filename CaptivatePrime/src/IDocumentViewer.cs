/*
 * Declares a contract for showing the document file found at a given path.
 */
namespace CaptivatePrime
{
    public interface IDocumentViewer
    {
        void ShowDocumentFile(string filepath);
    }
}
