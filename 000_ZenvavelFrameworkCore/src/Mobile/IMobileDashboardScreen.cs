namespace Zenvavel.Framework.Core.Mobile;

/// <summary>A screen drawing live figures over a time window.</summary>
public interface IMobileDashboardScreen : IMobileScreen
{
}
