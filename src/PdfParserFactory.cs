/*
 * Builds a PdfParser that finds user tokens between the given open and close sequences.
 */
using taldario.PDFCreator.Conversion.Processing.PdfProcessingInterface;

namespace taldario.PDFCreator.Conversion.Processing.PdfToolsProcessing
{
    public class PdfParserFactory : IPdfParserFactory
    {
        public IPdfParser BuildPdfParser(string parameterOpenSequence, string parameterCloseSequence)
        {
            // Each call returns a new parser that keeps both sequences exactly as given.
            return new PdfParser(parameterOpenSequence, parameterCloseSequence);
        }
    }
}
