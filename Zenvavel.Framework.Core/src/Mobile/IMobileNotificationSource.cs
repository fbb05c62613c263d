/*
 * A notification source exposes only its descriptor: key, title, permission and order.
 */
namespace Zenvavel.Framework.Core.Mobile;

public interface IMobileNotificationSource
{
    MobileNotificationSourceDescriptor Descriptor { get; }
}
