// Stand-in for the QuestPDF library (not served by any registry here): only the members that
// src/Pdf calls, written from those calls. It lays the content out and draws it with SkiaSharp.
namespace QuestPDF.Infrastructure;

public enum LicenseType { Community, Professional, Enterprise }

/// <summary>A slot of the layout that takes one child element.</summary>
public interface IContainer { }

/// <summary>A document under construction: its pages.</summary>
public interface IDocumentContainer { }

public readonly record struct Size(float Width, float Height);

/// <summary>An immutable text style; unset values come from the enclosing style.</summary>
public record TextStyle
{
    public static TextStyle Default { get; } = new();

    internal float? Size { get; init; }
    internal string? Color { get; init; }
    internal string[]? Families { get; init; }
    internal int? Weight { get; init; }
    internal bool? Italic { get; init; }
    internal float? LetterSpacing { get; init; }

    /// <summary>This style over <paramref name="parent"/>: what this one sets wins.</summary>
    internal TextStyle Over(TextStyle parent) => new()
    {
        Size = Size ?? parent.Size,
        Color = Color ?? parent.Color,
        Families = Families ?? parent.Families,
        Weight = Weight ?? parent.Weight,
        Italic = Italic ?? parent.Italic,
        LetterSpacing = LetterSpacing ?? parent.LetterSpacing,
    };
}
