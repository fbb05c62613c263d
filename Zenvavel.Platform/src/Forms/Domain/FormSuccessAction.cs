namespace Zenvavel.Platform.Features.Forms.Domain;

/// <summary>Public action taken after a successful anonymous form submission.</summary>
/// <remarks>A string column is deliberately avoided so a stray value can never reach a redirect location.</remarks>
public enum FormSuccessAction
{
    /// <summary>Display the form's success message.</summary>
    Message = 0,

    /// <summary>Redirect to the form's success URL.</summary>
    Redirect = 1,
}
