/*
 * Contract that turns one PDF path into a ParsedFile result.
 */
using taldario.PDFCreator.Conversion.Jobs.Jobs;

namespace taldario.PDFCreator.Conversion.Processing.PdfProcessingInterface
{
    public interface IPdfParser
    {
        ParsedFile ParseDocument(string pdfFile);
    }
}
