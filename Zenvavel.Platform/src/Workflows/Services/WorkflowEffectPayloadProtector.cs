/*
 * Wraps ASP.NET Core Data Protection with one fixed purpose string, so only a protector made with
 * that same purpose can unprotect these payloads.
 */
using Microsoft.AspNetCore.DataProtection;
namespace Zenvavel.Platform.Features.Workflows.Services;
public sealed class WorkflowEffectPayloadProtector
{
  private readonly IDataProtector _protector;
  public WorkflowEffectPayloadProtector(IDataProtectionProvider provider)
  {
    ArgumentNullException.ThrowIfNull(provider);
    _protector=provider.CreateProtector("Zenvavel.Workflows.EffectOutbox.v1");
  }
  public string Protect(string payload)=>_protector.Protect(payload);
  /// <summary>
  /// Throws when the input was altered or protected under another purpose.
  /// </summary>
  public string Unprotect(string protectedPayload)=>_protector.Unprotect(protectedPayload);
}
