// Stand-in for DocuWare's .NET client library (DocuWare.Platform.ServerClient): the annotation and
// stamp types that DW2WIN sends; the stand-in server records them on the document.
namespace DocuWare.Platform.ServerClient
{
    public class DocumentAnnotationsPlacement
    {
        public List<SectionAnnotationsPlacement> Annotations { get; set; }
    }

    public class SectionAnnotationsPlacement
    {
        public int PageNumber { get; set; }
        public int SectionNumber { get; set; }
        public AnnotationsPlacement AnnotationsPlacement { get; set; }
    }

    public class AnnotationsPlacement
    {
        public List<object> Items { get; set; }
    }

    public class DocumentAnnotations
    {
    }

    public class Annotation
    {
        public List<Layer> Layer { get; set; }
    }

    public class Layer
    {
        public int Id { get; set; }
        public List<EntryBase> Items { get; set; }
    }

    public abstract class EntryBase
    {
        public AnnotationRectangle Location { get; set; }
    }

    public class TextEntry : EntryBase
    {
        public string Value { get; set; }
        public Font Font { get; set; }
    }

    public class RectEntry : EntryBase
    {
        public bool Filled { get; set; }
        public bool Ellipse { get; set; }
    }

    public class AnnotationRectangle
    {
        public int Left { get; set; }
        public int Top { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class Font
    {
        public int FontSize { get; set; }
        public string FontName { get; set; }
    }

    public class DWPoint
    {
    }

    public class StampPlacement
    {
        public string StampId { get; set; }
        public int Layer { get; set; }
        public List<FormFieldValue> Field { get; set; }
    }

    public class FormFieldValue
    {
        public string Name { get; set; }
        public DocumentIndexFieldValue TypedValue { get; set; }
    }
}
