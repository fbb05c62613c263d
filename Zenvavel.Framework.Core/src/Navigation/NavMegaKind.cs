namespace Zenvavel.Framework.Core.Navigation;

/// <summary>How a mega-menu panel is drawn; stored as its number.</summary>
public enum NavMegaKind
{
    None = 0,
    Columns = 1,
    BlockGrid = 2
}
