// Part of the stand-in for the PDF toolbox: see Document.cs. A BT ... ET block is one TextElement
// whose fragments are its text-showing operators; a Do of a form XObject is a GroupElement; every
// other operator is a plain ContentElement.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content.Objects;

namespace PdfTools.FourHeights.PdfToolbox.Pdf.Content
{
    public class Content
    {
        internal readonly List<ContentElement> Elements = new List<ContentElement>();
    }

    public enum UngroupingSelection
    {
        SafelyUngroupable
    }

    public class ContentExtractor : IEnumerable<ContentElement>
    {
        private readonly Content _content;

        public ContentExtractor(Content content)
        {
            _content = content;
        }

        public UngroupingSelection Ungrouping { get; set; }

        public IEnumerator<ContentElement> GetEnumerator() => _content.Elements.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ContentGenerator : IDisposable
    {
        private readonly Content _content;

        public ContentGenerator(Content content, bool option)
        {
            _content = content;
        }

        public void AppendContentElement(ContentElement element)
        {
            _content.Elements.Add(element);
        }

        /// <summary>
        /// The body is empty here, unlike the toolbox, whose generator finishes the content when it
        /// is disposed; in this stub each appended element is already in the content's list.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ContentElement
    {
        internal COperator Operator;

        /// <summary>
        /// The source page whose resources the element uses.
        /// </summary>
        internal PdfPage Origin;

        /// <summary>
        /// The document argument is ignored here: the stub only clones the element, which keeps its
        /// source page as Origin, while the toolbox copies the element's resources into the target
        /// document.
        /// </summary>
        public static ContentElement Copy(Document document, ContentElement element)
        {
            return element.Clone();
        }

        internal virtual ContentElement Clone() => (ContentElement)MemberwiseClone();

        internal virtual void WriteTo(CSequence sequence) => sequence.Add(Operator);
    }

    public class TextElement : ContentElement
    {
        internal readonly List<COperator> Operators = new List<COperator>();

        public Text Text { get; private set; } = new Text();

        internal static bool ShowsText(COperator op) => op.Name is "Tj" or "TJ" or "'" or "\"";

        internal override ContentElement Clone()
        {
            var copy = (TextElement)base.Clone();
            copy.Text = new Text();
            copy.Text.AddRange(Text);
            return copy;
        }

        /// <summary>
        /// Writes the block without the text-showing operators of removed fragments.
        /// </summary>
        internal override void WriteTo(CSequence sequence)
        {
            foreach (var op in Operators.Where(op => !ShowsText(op) || Text.Exists(fragment => fragment.Operator == op)))
                sequence.Add(op);
        }
    }

    public class Text : List<TextFragment>
    {
    }

    public class TextFragment
    {
        internal readonly COperator Operator;

        internal TextFragment(COperator op)
        {
            Operator = op;
            Text = string.Concat(op.Operands.OfType<CString>().Select(s => s.Value)
                .Concat(op.Operands.OfType<CArray>().SelectMany(a => a.OfType<CString>()).Select(s => s.Value)));
        }

        public string Text { get; }
    }

    public class GroupElement : ContentElement
    {
        public Group Group { get; internal set; }

        public static GroupElement CopyWithoutContent(Document document, GroupElement element)
        {
            return new GroupElement { Operator = element.Operator, Origin = element.Origin, Group = new Group() };
        }
    }

    public class Group
    {
        public Content Content { get; } = new Content();
    }
}
