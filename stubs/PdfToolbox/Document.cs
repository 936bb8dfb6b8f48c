// Stand-in for the commercial PDF toolbox (PdfTools.FourHeights.PdfToolbox), which no registry here
// serves. It has only the members that the parser calls and hands the PDF work on to PDFsharp.
// Not done: text of fonts without a simple byte encoding (CID fonts) is read as raw codes; groups
// (form XObjects) are never ungrouped; a form XObject that several pages share takes the content
// generated last for it; a document without pages cannot be written (PDFsharp refuses one);
// document data is copied as a tree of objects that has no cycles.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using PdfTools.FourHeights.PdfToolbox.Pdf.Content;
using PdfTools.FourHeights.PdfToolbox.Pdf.Navigation;
using PdfContent = PdfTools.FourHeights.PdfToolbox.Pdf.Content.Content;

namespace PdfTools.FourHeights.PdfToolbox.Pdf
{
    /// <summary>
    /// A PDF that is read (Open), or a new one (Create) that is written to its stream on Dispose.
    /// </summary>
    public class Document : IDisposable
    {
        private static readonly string[] ViewerSettingKeys = { "/PageMode", "/PageLayout", "/ViewerPreferences" };

        private readonly PdfDocument _pdf;

        private readonly Stream _output;

        /// <summary>
        /// The copies made by Import, by the object of the other document, so that an object that
        /// is referred to twice is copied once.
        /// </summary>
        private readonly Dictionary<PdfObject, PdfReference> _imported = new Dictionary<PdfObject, PdfReference>();

        private Document(PdfDocument pdf, Stream output)
        {
            _pdf = pdf;
            _output = output;
        }

        public List<Page> Pages { get; } = new List<Page>();

        public IccBasedColorSpace OutputIntent { get; set; }

        public Metadata Metadata { get; set; }

        public ViewerSettings ViewerSettings { get; set; }

        public List<FileReference> AssociatedFiles { get; } = new List<FileReference>();

        public List<FileReference> PlainEmbeddedFiles { get; } = new List<FileReference>();

        public static Document Open(Stream stream, string password)
        {
            var document = new Document(PdfReader.Open(stream, password, PdfDocumentOpenMode.Import), null);
            foreach (var pdfPage in document._pdf.Pages)
            {
                var page = new Page { Source = pdfPage, Size = pdfPage.MediaBox };
                page.Content.Elements.AddRange(ReadElements(ContentReader.ReadContent(pdfPage),
                    pdfPage.Elements.GetDictionary("/Resources"), pdfPage));
                document.Pages.Add(page);
            }

            var catalog = document._pdf.Internals.Catalog;
            document.Metadata = new Metadata { Entries = document._pdf.Info };
            var viewerSettings = new PdfDictionary();
            foreach (var key in ViewerSettingKeys.Where(catalog.Elements.ContainsKey))
                viewerSettings.Elements[key] = catalog.Elements[key];
            document.ViewerSettings = new ViewerSettings { Entries = viewerSettings };
            var outputIntents = catalog.Elements.GetArray("/OutputIntents");
            if (outputIntents != null && outputIntents.Elements.Count > 0)
                document.OutputIntent = new IccBasedColorSpace { Item = outputIntents.Elements[0] };
            foreach (var fileSpecification in catalog.Elements.GetArray("/AF")?.Elements ?? Enumerable.Empty<PdfItem>())
                document.AssociatedFiles.Add(new FileReference { Item = fileSpecification });
            ReadNameTree(catalog.Elements.GetDictionary("/Names")?.Elements.GetDictionary("/EmbeddedFiles"),
                document.PlainEmbeddedFiles);
            return document;
        }

        /// <summary>
        /// A new, empty PDF; the two options are not used by the stand-in.
        /// </summary>
        public static Document Create(Stream stream, object firstOption, object secondOption)
        {
            return new Document(new PdfDocument(), stream);
        }

        public void Dispose()
        {
            if (_output != null)
            {
                foreach (var page in Pages)
                    WritePage(page);
                WriteDocumentData();
                _pdf.Save(_output, false);
            }
            _pdf.Dispose();
        }

        /// <summary>
        /// Copies an object of another document, with all that it refers to, into this document.
        /// </summary>
        internal PdfItem Import(PdfItem item)
        {
            switch (item)
            {
                case PdfReference reference:
                    if (_imported.TryGetValue(reference.Value, out var imported))
                        return imported;
                    var copy = (PdfObject)Import(reference.Value);
                    _pdf.Internals.AddObject(copy);
                    return _imported[reference.Value] = copy.Reference;
                case PdfDictionary dictionary:
                    var dictionaryCopy = new PdfDictionary(_pdf);
                    foreach (var key in dictionary.Elements.Keys.Where(key => key != "/Length"))
                        dictionaryCopy.Elements[key] = Import(dictionary.Elements[key]);
                    if (dictionary.Stream != null)
                        dictionaryCopy.CreateStream(dictionary.Stream.Value);
                    return dictionaryCopy;
                case PdfArray array:
                    return new PdfArray(_pdf, array.Elements.Select(Import).ToArray());
                default:
                    // Names, strings, numbers and booleans belong to no document.
                    return item;
            }
        }

        private static List<ContentElement> ReadElements(CSequence operators, PdfDictionary resources, PdfPage origin)
        {
            var elements = new List<ContentElement>();
            TextElement textElement = null;
            foreach (var op in operators.OfType<COperator>())
            {
                if (op.Name == "BT")
                    elements.Add(textElement = new TextElement { Origin = origin });
                if (textElement != null)
                {
                    textElement.Operators.Add(op);
                    if (TextElement.ShowsText(op))
                        textElement.Text.Add(new TextFragment(op));
                    if (op.Name == "ET")
                        textElement = null;
                    continue;
                }

                var form = op.Name == "Do" ? GetForm(resources, op) : null;
                if (form == null)
                {
                    elements.Add(new ContentElement { Operator = op, Origin = origin });
                    continue;
                }
                var groupElement = new GroupElement { Operator = op, Origin = origin, Group = new Group() };
                groupElement.Group.Content.Elements.AddRange(ReadElements(
                    ContentReader.ReadContent(form.Stream.UnfilteredValue),
                    form.Elements.GetDictionary("/Resources") ?? resources, origin));
                elements.Add(groupElement);
            }
            return elements;
        }

        private static PdfDictionary GetForm(PdfDictionary resources, COperator doOperator)
        {
            var name = ((CName)doOperator.Operands[0]).Name;
            var xObject = resources?.Elements.GetDictionary("/XObject")?.Elements.GetDictionary(name);
            return xObject?.Elements.GetName("/Subtype") == "/Form" ? xObject : null;
        }

        private static void ReadNameTree(PdfDictionary node, List<FileReference> files)
        {
            if (node == null)
                return;
            var names = node.Elements.GetArray("/Names");
            for (var i = 0; names != null && i + 1 < names.Elements.Count; i += 2)
                files.Add(new FileReference { Name = names.Elements.GetString(i), Item = names.Elements[i + 1] });
            var kids = node.Elements.GetArray("/Kids");
            for (var i = 0; kids != null && i < kids.Elements.Count; i++)
                ReadNameTree(kids.Elements.GetDictionary(i), files);
        }

        /// <summary>
        /// A copied page is imported whole. A created page imports the source page that its
        /// elements came from, for its resources, and gets the generated content in place of the
        /// source's; a page with no such element stays blank.
        /// </summary>
        private void WritePage(Page page)
        {
            if (page.Source != null)
            {
                _pdf.AddPage(page.Source);
                return;
            }
            var origin = page.Content.Elements.Select(element => element.Origin).FirstOrDefault(o => o != null);
            if (origin == null)
            {
                _pdf.AddPage().MediaBox = page.Size;
                return;
            }
            var outPage = _pdf.AddPage(origin);
            outPage.Contents.ReplaceContent(WriteContent(page.Content, outPage.Elements.GetDictionary("/Resources")));
        }

        /// <summary>
        /// Turns the elements into operators; the generated content of each group replaces the
        /// stream of the form XObject that it names.
        /// </summary>
        private static CSequence WriteContent(PdfContent content, PdfDictionary resources)
        {
            var sequence = new CSequence();
            foreach (var element in content.Elements)
            {
                var form = element is GroupElement ? GetForm(resources, element.Operator) : null;
                if (form != null)
                {
                    var formContent = WriteContent(((GroupElement)element).Group.Content,
                        form.Elements.GetDictionary("/Resources") ?? resources).ToContent();
                    form.Elements.Remove("/Filter");
                    form.Elements.Remove("/DecodeParms");
                    form.Stream.Value = formContent;
                }
                element.WriteTo(sequence);
            }
            return sequence;
        }

        private void WriteDocumentData()
        {
            var catalog = _pdf.Internals.Catalog;
            if (OutputIntent != null)
                catalog.Elements["/OutputIntents"] = new PdfArray(_pdf, OutputIntent.Item);
            foreach (var key in Metadata?.Entries.Elements.Keys ?? Enumerable.Empty<string>())
                _pdf.Info.Elements[key] = Metadata.Entries.Elements[key];
            foreach (var key in ViewerSettings?.Entries.Elements.Keys ?? Enumerable.Empty<string>())
                catalog.Elements[key] = ViewerSettings.Entries.Elements[key];
            if (AssociatedFiles.Count > 0)
                catalog.Elements["/AF"] = new PdfArray(_pdf, AssociatedFiles.Select(file => file.Item).ToArray());
            foreach (var file in PlainEmbeddedFiles)
            {
                var fileSpecification = (PdfDictionary)(file.Item is PdfReference reference ? reference.Value : file.Item);
                var embeddedFile = fileSpecification.Elements.GetDictionary("/EF").Elements.GetDictionary("/F");
                _pdf.AddEmbeddedFile(file.Name, new MemoryStream(embeddedFile.Stream.UnfilteredValue));
            }
        }
    }
}
