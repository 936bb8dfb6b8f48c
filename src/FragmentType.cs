/*
 * Declares seven fragment kinds without explicit values, so C# numbers them zero to six in the
 * listed order.
 */
namespace taldario.PDFCreator.Conversion.Processing.PdfToolsProcessing
{
    public enum FragmentType
    {
        RegularFragment,
        OpenTokenFragment,
        PartialOpenTokenFragment,
        PartiallyEnclosedTokenFragment,
        PartialCloseTokenFragment,
        CloseTokenFragment,
        FullTokenFragment
    }
}
