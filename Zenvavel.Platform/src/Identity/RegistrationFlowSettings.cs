/*
 * Site-scoped settings stored under one key that choose the registration experience through a
 * single property.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Identity;

public sealed class RegistrationFlowSettings : ISettings
{
    public static string SettingsKey => "platform.auth.registration.flow";

    public static SettingsScope Scope => SettingsScope.Site;

    [Display(Name = "روش ثبت\u200cنام")]
    public RegistrationExperience Experience { get; set; }
}
