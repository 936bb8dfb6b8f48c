/*
 * Declares two results, numbered zero and one, visible only within this assembly.
 */
namespace taldario.PDFCreator.Conversion.Processing.PdfToolsProcessing
{
    internal enum ParseResult
    {
        RegularDocument,
        SplitDocument
    }
}
