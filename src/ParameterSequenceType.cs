/*
 * Declares eight sequence kinds, four naming open characters and four naming close characters,
 * numbered zero to seven in order.
 */
namespace taldario.PDFCreator.Conversion.Processing.PdfToolsProcessing
{
    public enum ParameterSequenceType
    {
        BeginsWithSingleOpenCharacter,
        BeginsWithDoubleOpenCharacter,
        EndsWithSingleOpenCharacter,
        EndsWithDoubleOpenCharacter,

        /// <summary>
        /// The close-character members continue the numbering at four, since the blank line above
        /// does not reset it.
        /// </summary>
        BeginsWithSingleCloseCharacter,
        BeginsWithDoubleCloseCharacter,
        EndsWithSingleCloseCharacter,
        EndsWithDoubleCloseCharacter,
    }
}
