// Part of the stand-in for the PDF toolbox: see Document.cs. Each class holds PDF objects of one
// document; Copy makes the same data usable in the target document.
using PdfSharp.Pdf;

namespace PdfTools.FourHeights.PdfToolbox.Pdf
{
    /// <summary>
    /// The entries of the document information dictionary.
    /// </summary>
    public class Metadata
    {
        internal PdfDictionary Entries;

        public static Metadata Copy(Document document, Metadata metadata)
        {
            return new Metadata { Entries = (PdfDictionary)document.Import(metadata.Entries) };
        }
    }

    /// <summary>
    /// A file specification, with its name where it stands in the embedded files name tree.
    /// </summary>
    public class FileReference
    {
        internal string Name;

        internal PdfItem Item;

        public static FileReference Copy(Document document, FileReference fileReference)
        {
            return new FileReference { Name = fileReference.Name, Item = document.Import(fileReference.Item) };
        }
    }

    /// <summary>
    /// The output intent dictionary, with its ICC profile stream.
    /// </summary>
    public class IccBasedColorSpace
    {
        internal PdfItem Item;

        public static IccBasedColorSpace Copy(Document document, IccBasedColorSpace colorSpace)
        {
            return new IccBasedColorSpace { Item = document.Import(colorSpace.Item) };
        }
    }
}

namespace PdfTools.FourHeights.PdfToolbox.Pdf.Navigation
{
    /// <summary>
    /// The catalog's page mode, page layout and viewer preferences.
    /// </summary>
    public class ViewerSettings
    {
        internal PdfDictionary Entries;

        public static ViewerSettings Copy(Document document, ViewerSettings viewerSettings)
        {
            return new ViewerSettings { Entries = (PdfDictionary)document.Import(viewerSettings.Entries) };
        }
    }
}
