namespace Zenvavel.Framework.Core.Autosave;

public interface IContentAutosaveStore
{
}
