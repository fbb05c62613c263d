namespace Zenvavel.Framework.Core.Autosave;

public sealed class ContentAutosaveRequest
{
}
