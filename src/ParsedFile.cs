namespace taldario.PDFCreator.Conversion.Jobs.Jobs
{
    /// <summary>
    /// The result of parsing a PDF: the cleaned output file, its page count, the split file if any
    /// and the user tokens that were found.
    /// </summary>
    public class ParsedFile
    {
        public ParsedFile(string filename)
        {
            Filename = filename;
        }

        public string Filename { get; }

        public int NumberOfPages { get; set; }

        /// <summary>
        /// The file that holds the pages after a split token, or null when there was no split.
        /// </summary>
        public string SplitDocument { get; set; }

        public UserToken UserToken { get; } = new UserToken();
    }
}
