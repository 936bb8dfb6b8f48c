/*
 * Builds small PDFs with PDFsharp and reads their shown strings back for the parser tests. Write
 * gives every page, and the optional form Fm1, one shared resource dictionary with font F1. It
 * parses each content string into operators, lets the caller add document data, and saves to a
 * fresh temp path. ReadPages walks each page's operators recursively, joining string operands and
 * descending into forms drawn by Do.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace taldario.PDFCreator.Conversion.Processing.PdfToolsProcessing.Tests
{
    /// <summary>
    /// Writes test PDFs from content streams, with a Type1 Helvetica font in WinAnsiEncoding so
    /// that each Tj is one text fragment, and reads back the strings that a PDF shows.
    /// </summary>
    internal static class TestPdf
    {
        /// <summary>
        /// Each entry of pages is one page's content stream; form, when given, becomes the content
        /// of XObject Fm1, which a page draws with "/Fm1 Do".
        /// </summary>
        public static string Write(string[] pages, string form = null, Action<PdfDocument> addData = null)
        {
            var document = new PdfDocument();
            var fonts = new PdfDictionary(document);
            // The font is made an indirect object, so every page and the form point at one font
            // object.
            fonts.Elements["/F1"] = Indirect(document, Dictionary(document, "/Type", "/Font", "/Subtype", "/Type1",
                "/BaseFont", "/Helvetica", "/Encoding", "/WinAnsiEncoding"));
            var resources = new PdfDictionary(document);
            resources.Elements["/Font"] = fonts;
            if (form != null)
            {
                var formObject = Dictionary(document, "/Type", "/XObject", "/Subtype", "/Form");
                formObject.Elements["/BBox"] = new PdfArray(document, new PdfInteger(0), new PdfInteger(0),
                    new PdfInteger(612), new PdfInteger(792));
                // The form gets the same resource dictionary as the pages, so its text can select
                // F1 as well.
                formObject.Elements["/Resources"] = resources;
                formObject.CreateStream(Encoding.ASCII.GetBytes(form));
                resources.Elements["/XObject"] = Dictionary(document);
                // Fm1 is stored by reference, so the pages and the form's own resources refer to
                // one form object.
                resources.Elements.GetDictionary("/XObject").Elements["/Fm1"] = Indirect(document, formObject);
            }
            foreach (var content in pages)
            {
                var page = document.AddPage();
                page.Elements["/Resources"] = resources;
                // ReadContent parses the ASCII string into PDFsharp content objects, and
                // ReplaceContent writes them as the page's content stream.
                page.Contents.ReplaceContent(ContentReader.ReadContent(Encoding.ASCII.GetBytes(content)));
            }
            // Runs after the pages exist and before saving, so callers can set Info entries or
            // embed files.
            addData?.Invoke(document);
            // A new Guid for each call gives every test PDF its own file name in the temp folder.
            var path = Path.Combine(Path.GetTempPath(), $"test_{Guid.NewGuid()}.pdf");
            document.Save(path);
            return path;
        }

        /// <summary>
        /// The shown strings of each page, with those of the forms that it draws.
        /// </summary>
        public static List<string> ReadPages(string path)
        {
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            // Returns one string per page, in page order; a page with no shown strings yields an
            // empty string, as the split test expects.
            return document.Pages.Cast<PdfPage>().Select(page => Strings(ContentReader.ReadContent(page), page.Resources)).ToList();
        }

        /// <summary>
        /// A CString gives its value, and a Do operator is replaced by the strings of the form it
        /// names, read with the page's resources. Any other operator gives the strings among its
        /// operands, which takes in TJ arrays, and nested sequences are walked. Example: "BT (A) Tj
        /// ET /Fm1 Do" with Fm1 showing "B" gives "AB".
        /// </summary>
        private static string Strings(CSequence sequence, PdfDictionary resources) => string.Concat(sequence.Cast<CObject>().Select(item =>
            item is CString text ? text.Value
            : item is COperator { Name: "Do" } draw ? Strings(ContentReader.ReadContent(resources.Elements.GetDictionary("/XObject")
                .Elements.GetDictionary(((CName)draw.Operands[0]).Name).Stream.UnfilteredValue), resources)
            : item is COperator op ? Strings(op.Operands, resources)
            : item is CSequence inner ? Strings(inner, resources) : ""));

        private static PdfDictionary Dictionary(PdfDocument document, params string[] names)
        {
            var dictionary = new PdfDictionary(document);
            // names alternates keys and values, and each value becomes a PdfName; with an odd
            // count, names[i + 1] throws.
            for (var i = 0; i < names.Length; i += 2)
                dictionary.Elements[names[i]] = new PdfName(names[i + 1]);
            return dictionary;
        }

        private static PdfItem Indirect(PdfDocument document, PdfDictionary dictionary)
        {
            // AddObject turns the dictionary into an indirect object, and its Reference is what
            // other dictionaries store to point at it.
            document.Internals.AddObject(dictionary);
            return dictionary.Reference;
        }
    }
}
