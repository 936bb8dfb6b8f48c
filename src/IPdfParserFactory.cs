/*
 * Contract that builds a parser bound to one token delimiter pair.
 */
namespace taldario.PDFCreator.Conversion.Processing.PdfProcessingInterface
{
    public interface IPdfParserFactory
    {
        IPdfParser BuildPdfParser(string parameterOpenSequence, string parameterCloseSequence);
    }
}
