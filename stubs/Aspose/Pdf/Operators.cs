// Stand-in for Aspose.Pdf (commercial, not available here): content-stream operators of a page (read with PdfPig),
// selecting them and deleting them (the deletion is applied with PDFsharp when the document is saved).
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Aspose.Pdf
{
    public class Operator
    {
        private readonly string text;

        internal Operator(string name, int ordinal, string text)
        {
            Name = name;
            Ordinal = ordinal;
            this.text = text;
        }

        internal string Name { get; }

        // Position among the page's operators of the same name (0-based); identifies the operator at Save.
        internal int Ordinal { get; }

        internal virtual bool Selects(Operator op) => op.Name == Name;

        public override bool Equals(object obj) => obj is Operator op && op.Name == Name && op.Ordinal == Ordinal;

        public override int GetHashCode() => (Name, Ordinal).GetHashCode();

        // Operands and operator as written in the content stream, e.g. "50 192 100 50 re" or "S".
        public override string ToString() => text;
    }

    public class OperatorSelector
    {
        private readonly Operator template;

        public OperatorSelector(Operator template)
        {
            this.template = template;
        }

        public IList<Operator> Selected { get; } = new List<Operator>();

        internal void Select(IEnumerable<Operator> operators)
        {
            foreach (var op in operators.Where(template.Selects))
            {
                Selected.Add(op);
            }
        }
    }

    public class OperatorCollection : IEnumerable<Operator>
    {
        private readonly Page page;
        private List<Operator> items;

        internal OperatorCollection(Page page)
        {
            this.page = page;
        }

        private List<Operator> Items
        {
            get
            {
                if (items == null)
                {
                    items = new List<Operator>();
                    var counts = new Dictionary<string, int>();
                    foreach (var op in page.Read?.Operations ?? Enumerable.Empty<UglyToad.PdfPig.Graphics.Operations.IGraphicsStateOperation>())
                    {
                        counts.TryGetValue(op.Operator, out int n);
                        counts[op.Operator] = n + 1;
                        items.Add(new Operator(op.Operator, n, Text(op)));
                    }
                }
                return items;
            }
        }

        private static string Text(UglyToad.PdfPig.Graphics.Operations.IGraphicsStateOperation op)
        {
            using (var ms = new MemoryStream())
            {
                op.Write(ms);
                return Encoding.Latin1.GetString(ms.ToArray()).Trim();
            }
        }

        public void Accept(OperatorSelector selector)
        {
            selector.Select(Items.Where(op => !page.DeletedOperators.Contains(op)));
        }

        public void Delete(IList<Operator> operators)
        {
            foreach (var op in operators.Where(Items.Contains))
            {
                if (!page.DeletedOperators.Contains(op))
                {
                    page.DeletedOperators.Add(op);
                }
            }
        }

        public IEnumerator<Operator> GetEnumerator() => Items.Where(op => !page.DeletedOperators.Contains(op)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Aspose.Pdf.Operators
{
    // Template for the text-showing operators Tj, TJ, ' and ".
    public class TextShowOperator : Operator
    {
        public TextShowOperator() : base("Tj", -1, "Tj")
        {
        }

        internal override bool Selects(Operator op) => op.Name == "Tj" || op.Name == "TJ" || op.Name == "'" || op.Name == "\"";
    }
}
