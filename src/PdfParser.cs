using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NLog;
using taldario.PDFCreator.Conversion.Processing.PdfProcessingInterface;
using taldario.PDFCreator.Conversion.Jobs.Jobs;
using PdfTools.FourHeights.PdfToolbox.Pdf;
using PdfTools.FourHeights.PdfToolbox.Pdf.Content;
using PdfTools.FourHeights.PdfToolbox.Pdf.Navigation;
using SystemInterface.IO;
using Page = PdfTools.FourHeights.PdfToolbox.Pdf.Page;

namespace taldario.PDFCreator.Conversion.Processing.PdfToolsProcessing
{
    /// <summary>
    /// Copies each page of a PDF into a new file, drops text fragments that hold user tokens and
    /// stores each token as a key/value pair. A split token ends parsing and moves the later pages
    /// into a second file.
    /// </summary>
    public class PdfParser : IPdfParser
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly string _parameterCloseSequence;

        private readonly string _parameterOpenSequence;

        public PdfParser(string parameterOpenSequence, string parameterCloseSequence)
        {
            _parameterOpenSequence = parameterOpenSequence;
            _parameterCloseSequence = parameterCloseSequence;
        }

        public ParsedFile ParseDocument(string pdfFile)
        {
            var parsedFile = new ParsedFile(GenerateUniqueFilename(pdfFile));
            using (var inStream = new FileStream(pdfFile, FileMode.Open, FileAccess.Read))
            using (var inDocument = Document.Open(inStream, null))
            using (var parsedFileStream = new FileStream(parsedFile.Filename, FileMode.Create, FileAccess.ReadWrite))
            using (var outDocument = Document.Create(parsedFileStream, null, null))
            {
                CopyDocumentData(inDocument, outDocument);
                for (var pageIdx = 0; pageIdx < inDocument.Pages.Count; pageIdx++)
                {
                    var inPage = inDocument.Pages[pageIdx];
                    var outPage = Page.Create(outDocument, inPage.Size);

                    var parseResult = ParsePageForUserTokens(inPage.Content, outPage.Content, outDocument, parsedFile);

                    outDocument.Pages.Add(outPage);
                    parsedFile.NumberOfPages++;

                    // A split token on the last page is ignored, as no pages follow it. Otherwise the
                    // current page stays in this file and only the pages after it go to the split file.
                    if (parseResult == ParseResult.SplitDocument && pageIdx + 1 < inDocument.Pages.Count)
                    {
                        //Create new document from pages but not from current page (pdfFile, inDocument) 
                        parsedFile.SplitDocument = CreateNewDocumentFromPageIndex(inDocument, pdfFile, pageIdx).Filename;
                        //stop parsing pages and return what is here
                        return parsedFile;
                    }
                }
            }

            return parsedFile;
        }

        private ParseResult ParsePageForUserTokens(Content inContent, Content outContent, Document outDocument, ParsedFile parsedFile)
        {
            var result = ParseResult.RegularDocument;

            var extractor = new ContentExtractor(inContent) { Ungrouping = UngroupingSelection.SafelyUngroupable };
            using (var generator = new ContentGenerator(outContent, false))
            {
                var tokenList = new List<string>();
                var tokenString = "";
                var textStatus = TextStatus.Default;
                var contentBacklog = new List<ContentElement>();

                foreach (var element in extractor)
                {
                    GroupElement outGroupElement = null;
                    if (element is GroupElement groupElement)
                    {
                        outGroupElement = GroupElement.CopyWithoutContent(outDocument, groupElement);
                        // A split result found inside this group stays, whatever comes after it.
                        if (ParsePageForUserTokens(groupElement.Group.Content, outGroupElement.Group.Content,
                            outDocument, parsedFile) == ParseResult.SplitDocument)
                            result = ParseResult.SplitDocument;
                    }

                    // A group comes into the output as the copy that the nested call filled with
                    // its cleaned content; any other element as a copy of itself.
                    var copy = outGroupElement ?? ContentElement.Copy(outDocument, element);

                    if (copy is TextElement textElement)
                    {
                        // This removes token fragments from the copied text before the copy is
                        // appended or held back.
                        SetTokenStringAndTextStatus(textElement.Text, ref tokenString, ref textStatus);
                        switch (textStatus)
                        {
                            case TextStatus.Default:
                                // After a token in a single fragment, the status has already been
                                // reset to Default, but the token text is still in tokenString. It
                                // is therefore parsed here.
                                if (!string.IsNullOrEmpty(tokenString))
                                {
                                    SetTokens(tokenString, ref tokenList);
                                    result = ParseTokenList(tokenList, parsedFile, result);
                                    tokenString = "";
                                }
                                generator.AppendContentElement(copy);
                                break;
                            case TextStatus.OpeningToken:
                                // A new opening token means earlier held-back text had no closing
                                // sequence, so it is written out as it was.
                                FlushContentBacklog(contentBacklog, generator);
                                contentBacklog.Add(copy);
                                break;
                            case TextStatus.OpenedToken:
                                contentBacklog.Add(copy);
                                break;
                            case TextStatus.ClosedToken:
                                SetTokens(tokenString, ref tokenList);
                                result = ParseTokenList(tokenList, parsedFile, result);
                                tokenString = "";
                                textStatus = TextStatus.Default;
                                // The held-back element that opened the token keeps its text before the
                                // opening fragment, and this one its text after the closing fragment.
                                // The held-back elements between them held only token text and are dropped.
                                var openingText = ((TextElement)contentBacklog[0]).Text;
                                while (!openingText[openingText.Count - 1].Text.Contains(_parameterOpenSequence))
                                    openingText.RemoveAt(openingText.Count - 1);
                                openingText.RemoveAt(openingText.Count - 1);
                                generator.AppendContentElement(contentBacklog[0]);
                                generator.AppendContentElement(copy);
                                contentBacklog.Clear();
                                break;
                        }
                    }
                    else
                    {
                        generator.AppendContentElement(copy);
                    }
                }

                // Elements still held back from an unclosed token are written out at the end of
                // the page.
                FlushContentBacklog(contentBacklog, generator);
                return result;
            }
        }

        /// <summary>
        /// Appends held-back elements in their original order, then empties the list.
        /// </summary>
        private static void FlushContentBacklog(List<ContentElement> contentBacklog, ContentGenerator generator)
        {
            foreach (var backlogContent in contentBacklog)
                generator.AppendContentElement(backlogContent);
            contentBacklog.Clear();
        }

        /// <summary>
        ///     Checks if open or close the sequence is part of textString. The token is than added to tokenString and removed
        ///     from the text element textString.
        ///     Handling of nested strings with opposite sequence to the ones being searched for are ignored, for example "[<app:title
        ///     [:Title:]>]"
        ///     The string "[:Title:]>" would be taken as valid token.
        /// </summary>
        /// <param name="text">pdf text element</param>
        /// <param name="tokenString">temporary storage string for the current string</param>
        /// <param name="textStatus">current status of the text regarding tokens</param>
        private void SetTokenStringAndTextStatus(Text text, ref string tokenString, ref TextStatus textStatus)
        {
            TextStatus[] textStatusInTokenText = { TextStatus.OpeningToken, TextStatus.OpenedToken };
            int? startOfToken = null;
            for (var i = 0; i < text.Count; i++)
            {
                var textElementFragment = text[i];
                // Once a token is open, every later fragment goes through the state update, even
                // fragments without a sequence. This lets a token span several fragments.
                if (ContainsUserTokenParameterSequence(textElementFragment.Text) || textStatusInTokenText.Contains(textStatus))
                {
                    var fragmentType = UpdateTokenStringAndTextStatus(textElementFragment, ref tokenString, ref textStatus);
                    switch (fragmentType)
                    {
                        case FragmentType.FullTokenFragment:
                            //Token contained in single fragment
                            text.RemoveAt(i);
                            // Step back after removing a fragment so the next fragment, now at
                            // this index, is not skipped.
                            i--;
                            textStatus = TextStatus.Default;
                            startOfToken = null;
                            break;

                        case FragmentType.OpenTokenFragment:
                            startOfToken = i;
                            break;

                        case FragmentType.CloseTokenFragment:
                            // A closing fragment whose opening was in an earlier text element
                            // removes this element's fragments up to it and leaves the status
                            // ClosedToken, so that the caller trims the held-back elements.
                            if (startOfToken != null || textStatus == TextStatus.ClosedToken)
                            {
                                //Token spans multiple fragments
                                var fragmentsToRemove = 0;
                                // A token that opened in an earlier text element starts at the first fragment.
                                // Removes everything from the opening fragment through the closing
                                // one. For example, with the opening at 2 and the closing at 4,
                                // fragments 4, 3 and 2 are removed and i goes from 4 to 1.
                                for (var removeIdx = i; removeIdx >= (startOfToken ?? 0); removeIdx--)
                                {
                                    text.RemoveAt(removeIdx);
                                    fragmentsToRemove++;
                                }
                                //to not jump a regular element
                                i -= fragmentsToRemove;
                                if (startOfToken != null)
                                    textStatus = TextStatus.Default;
                                startOfToken = null;
                            }

                            break;
                    }
                }
            }
        }

        /// <summary>
        ///     Tests if the open or close sequence is part of the textString.
        /// </summary>
        /// <param name="textString"></param>
        /// <returns></returns>
        private bool ContainsUserTokenParameterSequence(string textString)
        {
            return textString.Contains(_parameterOpenSequence) || textString.Contains(_parameterCloseSequence);
        }

        private FragmentType UpdateTokenStringAndTextStatus(TextFragment fragment, ref string tokenString, ref TextStatus textStatus)
        {
            var fragmentType = GetFragmentType(fragment);
            switch (fragmentType)
            {
                case FragmentType.OpenTokenFragment:
                    if (textStatus == TextStatus.OpenedToken || textStatus == TextStatus.OpeningToken)
                        //reset to new token and not add to total, because previous opening token was empty
                        tokenString = fragment.Text;
                    else
                        tokenString += fragment.Text;
                    textStatus = TextStatus.OpeningToken;
                    break;

                case FragmentType.FullTokenFragment:
                    if (textStatus == TextStatus.OpenedToken || textStatus == TextStatus.OpeningToken)
                        //reset to new token
                        tokenString = fragment.Text;
                    else
                        tokenString += fragment.Text;
                    textStatus = TextStatus.ClosedToken;
                    break;

                case FragmentType.CloseTokenFragment:
                    if (textStatus == TextStatus.OpenedToken || textStatus == TextStatus.OpeningToken)
                    {
                        tokenString += fragment.Text;
                        textStatus = TextStatus.ClosedToken;
                    }
                    else
                    {
                        // A closing sequence with no opening before it resets the collected text.
                        tokenString = "";
                        textStatus = TextStatus.Default;
                    }

                    break;

                case FragmentType.RegularFragment:
                default:
                    if (textStatus == TextStatus.OpeningToken)
                        textStatus = TextStatus.OpenedToken;
                    // Text before an opening sequence is not collected. Only text inside a token
                    // is added.
                    tokenString += textStatus == TextStatus.OpenedToken ? fragment.Text : "";
                    break;
            }
            return fragmentType;
        }

        /// <summary>
        /// A fragment that holds both sequences, in any order, counts as a full token.
        /// </summary>
        private FragmentType GetFragmentType(TextFragment textFragment)
        {
            if (textFragment.Text.Contains(_parameterOpenSequence))
            {
                if (!textFragment.Text.Contains(_parameterCloseSequence))
                    return FragmentType.OpenTokenFragment;
                return FragmentType.FullTokenFragment;
            }
            if (textFragment.Text.Contains(_parameterCloseSequence))
            {
                if (!textFragment.Text.Contains(_parameterOpenSequence))
                    return FragmentType.CloseTokenFragment;
                return FragmentType.FullTokenFragment;
            }
            return FragmentType.RegularFragment;
        }

        private void SetTokens(string tokenString, ref List<string> tokens)
        {
            // This splits on each character of the close sequence, not on the whole sequence. Each
            // piece then gets the full close sequence added back.
            // Text before a piece's last open sequence is not part of its token.
            var tokenList =
                from s in tokenString.Split(_parameterCloseSequence.ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
                where !string.IsNullOrWhiteSpace(s)
                select s.Substring(Math.Max(0, s.LastIndexOf(_parameterOpenSequence, StringComparison.Ordinal))).Trim();

            foreach (var token in tokenList)
            {
                var newToken = "";
                // A piece is cut at the first close-sequence character, and that part is added
                // with the close sequence. In that case the break skips the rest of the piece, but
                // the lines below still add the piece a second time.
                foreach (var character in token)
                    if (_parameterCloseSequence.Contains(character))
                    {
                        newToken += _parameterCloseSequence;
                        tokens.Add(newToken);
                        break;
                    }
                    else
                    {
                        newToken += character;
                    }
                newToken += _parameterCloseSequence;
                tokens.Add(newToken);
            }
        }

        private ParseResult ParseTokenList(IEnumerable<string> tokens, ParsedFile parsedFile, ParseResult parseResult)
        {
            // Tokens are never removed from the list that is passed in, so each call parses every
            // token gathered so far on this page again.
            var nonEmptyTokens = tokens.Where(tokenString => !string.IsNullOrWhiteSpace(tokenString));
            foreach (var tokenString in nonEmptyTokens)
                if (IsSplitToken(tokenString))
                {
                    parseResult = ParseResult.SplitDocument;
                }
                else
                {
                    try
                    {
                        if (!tokenString.Contains(":"))
                        {
                            _logger.Warn("The user token does not contain a value: '{0}'", tokenString);
                            continue;
                        }
                        // The value is everything after the first colon, later colons included.
                        var tokenParts = tokenString.Split(':', 2);
                        // The key drops the first open-sequence-length characters, and the value
                        // drops the last close-sequence-length characters. With "[" and "]",
                        // "[Title:Report]" gives the key "Title" and the value "Report".
                        var key = tokenParts[0].Substring(_parameterOpenSequence.Length);
                        var value = tokenParts[1].Substring(0, tokenParts[1].Length - _parameterCloseSequence.Length);

                        if (!parsedFile.UserToken.KeyValueDict.ContainsKey(key))
                            parsedFile.UserToken.AddKeyValuePair(key, value);
                    }
                    catch (InvalidOperationException ex)
                    {
                        _logger.Warn(ex, "Error while parsing user token '{0}'", tokenString);
                        throw;
                    }
                }

            return parseResult;
        }

        private bool IsSplitToken(string textString)
        {
            // The split token is the word SPLIT between the open and close sequences. Case is
            // ignored, but surrounding text must not be present.
            var splitTokenPattern = _parameterOpenSequence + "SPLIT" + _parameterCloseSequence;
            return string.Equals(textString, splitTokenPattern, StringComparison.InvariantCultureIgnoreCase);
        }

        private static ParsedFile CreateNewDocumentFromPageIndex(Document inDocument, string pdfFile, int pageIndex)
        {
            var filename = GenerateUniqueFilename(pdfFile);

            using (var outStream = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite))
            using (var outDocument = Document.Create(outStream, null, null))
            {
                CopyDocumentData(inDocument, outDocument);
                // Starts after pageIndex, so the page that held the split token is not repeated.
                for (var idx = pageIndex + 1; idx < inDocument.Pages.Count; idx++)
                {
                    // Pages are copied unchanged, so tokens on the later pages stay in their text
                    // and are not collected.
                    var outPage = Page.Copy(outDocument, inDocument.Pages[idx], new PageCopyOptions());
                    outDocument.Pages.Add(outPage);
                }
            }

            return new ParsedFile(filename);
        }

        private static string GenerateUniqueFilename(string originalFilename)
        {
            string filename;
            string destination;

            // A new GUID is drawn until the path does not exist yet, so an existing file is not
            // overwritten. The name keeps the original's folder and base name, so "a.pdf" becomes
            // "a_<guid>.pdf".
            do
            {
                filename = PathSafe.GetFileNameWithoutExtension(originalFilename);
                var directory = PathSafe.GetDirectoryName(originalFilename);
                destination = $"{filename}_{Guid.NewGuid()}.pdf";
                destination = PathSafe.Combine(directory, destination);
            } while (File.Exists(destination));

            return destination;
        }

        /// <summary>
        /// Copies document-level data: output intent, metadata, viewer settings and attached files.
        /// Both output files therefore keep the source's document properties.
        /// </summary>
        private static void CopyDocumentData(Document inDoc, Document outDoc)
        {
            if (inDoc.OutputIntent != null)
                outDoc.OutputIntent = IccBasedColorSpace.Copy(outDoc, inDoc.OutputIntent);
            outDoc.Metadata = Metadata.Copy(outDoc, inDoc.Metadata);
            outDoc.ViewerSettings = ViewerSettings.Copy(outDoc, inDoc.ViewerSettings);

            var outAssociatedFiles = outDoc.AssociatedFiles;
            foreach (var inAssociatedFile in inDoc.AssociatedFiles)
                outAssociatedFiles.Add(FileReference.Copy(outDoc, inAssociatedFile));

            var outPlain = outDoc.PlainEmbeddedFiles;
            foreach (var inPlain in inDoc.PlainEmbeddedFiles)
                outPlain.Add(FileReference.Copy(outDoc, inPlain));
        }
    }
}
