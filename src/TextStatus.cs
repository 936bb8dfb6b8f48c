/*
 * Declares five text statuses; Default, listed first, is zero and so is what an unassigned field
 * holds.
 */
namespace taldario.PDFCreator.Conversion.Processing.PdfToolsProcessing
{
    public enum TextStatus
    {
        Default,
        OpeningToken,
        OpenedToken,
        ClosingToken,
        ClosedToken
    }
}
