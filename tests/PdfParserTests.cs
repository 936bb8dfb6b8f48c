/*
 * xUnit tests that run the parser, built with "[" and "]" as delimiters, over PDFs that TestPdf
 * writes to new temp files, then check the ParsedFile. They check the collected tokens, the page
 * count, the split file, and the strings left on each page as read back from the written files.
 * The expected strings cover tokens removed from the shown text, tokens spread over several Tj
 * fragments and text blocks, tokens inside a form, and a split token that moves the pages after it
 * into a second file.
 */
using System.IO;
using System.Linq;
using PdfSharp.Pdf.IO;
using taldario.PDFCreator.Conversion.Processing.PdfProcessingInterface;
using Xunit;

namespace taldario.PDFCreator.Conversion.Processing.PdfToolsProcessing.Tests
{
    public class PdfParserTests
    {
        /// <summary>
        /// Opens a text block that uses font F1 from TestPdf's resources; each test appends its own
        /// Tj operators and closes the block with ET.
        /// </summary>
        private const string Text = "BT /F1 12 Tf 72 700 Td ";

        private static IPdfParser Parser() => new PdfParserFactory().BuildPdfParser("[", "]");

        private static int PageCount(string path) => PdfReader.Open(path, PdfDocumentOpenMode.Import).PageCount;

        [Fact]
        public void TokensAreCollectedAndRemovedFromTheOutput()
        {
            // Page one splits "[Auth" and "or:Ann]" over two fragments, and "[Dept" and ":Sales]"
            // over two separate BT blocks. On page two, "[NoValue]" has no colon, "[Title:Other]"
            // repeats a key, and "[unclosed" is never closed.
            var pdf = TestPdf.Write(new[]
            {
                Text + "(Intro ) Tj ([Title:Report]) Tj (body) Tj ([Auth) Tj (or:Ann]) Tj ET " +
                Text + "( and) Tj ([Dept) Tj ET " + Text + "(:Sales]) Tj (.) Tj ET",
                Text + "([NoValue]) Tj ([Title:Other]) Tj (Page two) Tj (See [Ref:7] here) Tj ET " + Text + "( [unclosed) Tj ET"
            });

            var parsedFile = Parser().ParseDocument(pdf);

            // The pairs are sorted by key because the order of the dictionary is not asserted;
            // Title keeps its first value, Report, and not Other from page two, and NoValue yields
            // no pair.
            Assert.Equal(new[] { ("Author", "Ann"), ("Dept", "Sales"), ("Ref", "7"), ("Title", "Report") },
                parsedFile.UserToken.KeyValueDict.Select(pair => (pair.Key, pair.Value)).OrderBy(pair => pair.Key));
            Assert.Equal(2, parsedFile.NumberOfPages);
            Assert.Null(parsedFile.SplitDocument);
            // Each fragment that held any part of a token is gone whole, surrounding text
            // included: "See [Ref:7] here" leaves nothing, so page two reads "Page two [unclosed".
            Assert.Equal(new[] { "Intro body and.", "Page two [unclosed" }, TestPdf.ReadPages(parsedFile.Filename));
            // Parsing the output a second time finds no tokens, so none survived in the written
            // file.
            Assert.Empty(Parser().ParseDocument(parsedFile.Filename).UserToken.KeyValueDict);
        }

        [Fact]
        public void ValueKeepsEverythingAfterTheFirstColon()
        {
            // The value is a URL that contains further colons.
            var pdf = TestPdf.Write(new[] { Text + "([Url:http://example.org]) Tj ET" });

            // Only the first colon separates key from value, so "Url" maps to the whole address.
            Assert.Equal("http://example.org", Parser().ParseDocument(pdf).UserToken.KeyValueDict["Url"]);
        }

        [Fact]
        public void SplitTokenMovesTheLaterPagesIntoASplitFile()
        {
            // The split token stands alone on the middle page; the lowercase spelling still
            // triggers a split.
            var pdf = TestPdf.Write(new[] { Text + "(One) Tj ET", Text + "([split]) Tj ET", Text + "(Three) Tj ET" });

            var parsedFile = Parser().ParseDocument(pdf);

            // Three pages become two plus one: the page that held the split token stays in the
            // output, with its text removed, and only page three moves.
            Assert.Equal(2, parsedFile.NumberOfPages);
            // The token page reads as an empty string because its only fragment was removed.
            Assert.Equal(new[] { "One", "" }, TestPdf.ReadPages(parsedFile.Filename));
            Assert.Equal(new[] { "Three" }, TestPdf.ReadPages(parsedFile.SplitDocument));
            // Here the token is on the last page, so no page follows it and no split file is made.
            Assert.Null(Parser().ParseDocument(TestPdf.Write(new[] { Text + "([SPLIT]) Tj ET" })).SplitDocument);
        }

        [Fact]
        public void TokenInAGroupIsRemovedAndASplitBeforeTheGroupStays()
        {
            // Page one shows a split token and then draws form Fm1; the second argument is that
            // form's content stream, which shows "Footer " and a Ref token.
            var pdf = TestPdf.Write(new[] { Text + "([SPLIT]) Tj ET /Fm1 Do", Text + "(Two) Tj ET" },
                Text + "(Footer ) Tj ([Ref:42]) Tj ET");

            var parsedFile = Parser().ParseDocument(pdf);

            Assert.Equal("42", parsedFile.UserToken.KeyValueDict["Ref"]);
            // Page one stays in the output with the form still drawn, but both the split fragment
            // and the form's Ref fragment are removed, so only "Footer " is read through the Do.
            Assert.Equal(new[] { "Footer " }, TestPdf.ReadPages(parsedFile.Filename));
            Assert.Equal(new[] { "Two" }, TestPdf.ReadPages(parsedFile.SplitDocument));
        }

        [Fact]
        public void DocumentDataIsCopiedIntoBothFilesOfASplit()
        {
            // Adds an info Title and a plain embedded file to the source; both files of the split
            // are expected to carry them.
            var pdf = TestPdf.Write(new[] { Text + "([SPLIT]) Tj ET", Text + "(Two) Tj ET" }, addData: document =>
            {
                document.Info.Title = "Quarterly";
                document.AddEmbeddedFile("note.txt", new MemoryStream(new byte[] { 1, 2, 3 }));
            });

            var parsedFile = Parser().ParseDocument(pdf);

            foreach (var path in new[] { parsedFile.Filename, parsedFile.SplitDocument })
            {
                var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
                Assert.Equal("Quarterly", document.Info.Title);
                // Reads the first name in the catalog's embedded files name tree, where the file
                // must appear under its original name.
                var names = document.Internals.Catalog.Elements.GetDictionary("/Names").Elements
                    .GetDictionary("/EmbeddedFiles").Elements.GetArray("/Names");
                Assert.Equal("note.txt", names.Elements.GetString(0));
            }
        }
    }
}
