// Stand-in for QuestPDF (see Infrastructure.cs): page sizes and colours.
namespace QuestPDF.Helpers;

public record PageSize(float Width, float Height);

public static class PageSizes
{
    public static PageSize A4 { get; } = new(595, 842);
}

public static class Colors
{
    public const string White = "#FFFFFF";
    public const string Black = "#000000";
}
