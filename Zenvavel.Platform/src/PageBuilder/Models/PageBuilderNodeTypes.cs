/*
 * Names the five node type strings and gathers them into an ordinal, case-sensitive set so a
 * node's Type can be checked by exact match.
 */
namespace Zenvavel.Platform.Features.PageBuilder.Models;

public static class PageBuilderNodeTypes
{
    public const string Section = "section";
    public const string Container = "container";
    public const string Column = "column";
    public const string Widget = "widget";
    public const string BlockReference = "blockRef";

    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Section,
        Container,
        Column,
        Widget,
        BlockReference
    };
}
