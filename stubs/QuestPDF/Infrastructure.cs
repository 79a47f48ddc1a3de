// Stand-in replacement for the QuestPDF library, written for this project.
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure;

public enum LicenseType { Community, Professional, Enterprise }

public enum Unit { Point, Millimetre }

public interface IContainer { }

public interface IDocumentContainer
{
    void Page(Action<PageDescriptor> handler);
}

public interface IDocument
{
    DocumentMetadata GetMetadata();
    void Compose(IDocumentContainer container);
}

public sealed class DocumentMetadata
{
    public static DocumentMetadata Default => new();
}

// Every field is optional: unset fields are inherited from the enclosing style.
public sealed record TextStyle
{
    internal string? Family { get; init; }
    internal float? Size { get; init; }
    internal string? Color { get; init; }
    internal bool? Bold { get; init; }

    internal TextStyle Over(TextStyle o) => new()
    {
        Family = o.Family ?? Family, Size = o.Size ?? Size, Color = o.Color ?? Color, Bold = o.Bold ?? Bold
    };
}
