namespace Zenvavel.Framework.Core.Mobile;

/// <summary>A screen showing and editing one record at a time.</summary>
public interface IMobileRecordScreen : IMobileScreen
{
}
