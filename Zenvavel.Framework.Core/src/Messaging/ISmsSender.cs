namespace Zenvavel.Framework.Core.Messaging;

/// <summary>The older SMS delivery seam, kept beside <see cref="IEmailSender"/>; new code sends through the SMS service.</summary>
public interface ISmsSender;
