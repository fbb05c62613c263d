/*
 * Supplies the built-in sign-up form under a fixed id. Its fields are produced by a factory that
 * gets services from the provider passed to it each time it runs. Whether e-mail is required is
 * asked of SelfRegistrationService on each run, so a change to that setting shows up the next time
 * fields are built. All other field rules are fixed.
 */
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Forms;
using Zenvavel.Platform.Features.Identity.Services;

namespace Zenvavel.Platform.Features.Identity.Workflow;

/// <summary>
/// The built-in sign-up form the registration workflow opens with. Its field names are the ones the
/// registration step's default mappings read (<c>{{form.firstName}}</c>, ...); the e-mail field is required
/// when the registration settings require an address.
/// </summary>
internal sealed class SignUpFormProvider : IProvisionedFormProvider
{
    /// <summary>
    /// The registration workflow's default graph refers to this form through this id, in its form
    /// node's formId setting.
    /// </summary>
    public static readonly Guid FormId = new("d3ba0853-9953-4247-85fa-39721e18a3d0");

    public IEnumerable<ProvisionedFormDescriptor> GetForms()
    {
        yield return new ProvisionedFormDescriptor
        {
            Id = FormId,
            Name = "فرم ثبت‌نام",
            Description = "فرم آغاز فرایند ثبت‌نام کاربران.",
            SubmitLabel = "ثبت‌نام",
            FieldFactory = BuildFieldsAsync,
        };
    }

    private static async Task<IReadOnlyList<FormFieldSpec>> BuildFieldsAsync(IServiceProvider services, CancellationToken cancellationToken)
    {
        // The service is resolved from the provider the factory receives, since this class takes
        // no constructor dependencies.
        var emailRequired = await services.GetRequiredService<SelfRegistrationService>()
            .IsEmailRequiredAsync(cancellationToken)
            .ConfigureAwait(false);

        // Only email depends on settings. The national code field is always optional, mobile has
        // no MaxLength, and confirmPassword is tied to password through ConfirmFor.
        return
        [
            new FormFieldSpec { Name = "firstName", Label = "نام", Type = "text", Required = true, Width = 6, MaxLength = 80 },
            new FormFieldSpec { Name = "lastName", Label = "نام خانوادگی", Type = "text", Required = true, Width = 6, MaxLength = 100 },
            new FormFieldSpec { Name = "mobile", Label = "شماره موبایل", Type = "tel", Required = true, Width = 6, Placeholder = "09xxxxxxxxx" },
            new FormFieldSpec { Name = "email", Label = "ایمیل", Type = "email", Required = emailRequired, Width = 6, MaxLength = 256 },
            new FormFieldSpec { Name = "nationalCode", Label = "کد ملی", Type = "text", Width = 6, MaxLength = 10 },
            new FormFieldSpec { Name = "password", Label = "گذرواژه", Type = "password", Required = true, Width = 6, MaxLength = 128 },
            new FormFieldSpec { Name = "confirmPassword", Label = "تکرار گذرواژه", Type = "passwordConfirm", Required = true, Width = 6, ConfirmFor = "password" },
        ];
    }
}
