namespace Zenvavel.Framework.Core.Mobile;

/// <summary>A screen whose rows carry media the app can play.</summary>
public interface IMobileMediaScreen : IMobileScreen
{
}
