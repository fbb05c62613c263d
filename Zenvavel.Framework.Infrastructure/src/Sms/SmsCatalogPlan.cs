using System.Collections.Frozen;
using System.Reflection;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Sms;

namespace Zenvavel.Framework.Infrastructure.Sms;

/// <summary>
/// What an SMS catalog interface means, worked out once instead of on every call.
///
/// <para>
/// The proxy intercepts whatever the consuming module calls, with the method and the
/// arguments, long after the signature has been built. Doing the name convention, the
/// attribute lookups and the candidate searches on every single send would charge a
/// reflection walk to a call that should be a dictionary lookup, and it would do so on
/// the hot path of a checkout or an order. It is all here instead, built when the catalog
/// is registered and kept for the life of the process.
/// </para>
/// </summary>
internal sealed class SmsCatalogPlan
{
    /// <summary>
    /// Keyed by the MethodInfo the proxy receives. It is frozen because it is only read after
    /// Build, and many sends can read it at once.
    /// </summary>
    private readonly FrozenDictionary<MethodInfo, SmsCatalogMethodPlan> _methods;

    private SmsCatalogPlan(Type catalogType, FrozenDictionary<MethodInfo, SmsCatalogMethodPlan> methods,
        IReadOnlyList<SmsTemplateDescriptor> templates)
    {
        CatalogType = catalogType;
        _methods = methods;
        Templates = templates;
    }

    public Type CatalogType { get; }

    /// <summary>The messages this catalog declares, in declaration order, for admin.</summary>
    public IReadOnlyList<SmsTemplateDescriptor> Templates { get; }

    public SmsCatalogMethodPlan? Find(MethodInfo method) => _methods.GetValueOrDefault(method);

    public static SmsCatalogPlan Build(Type catalogType)
    {
        ArgumentNullException.ThrowIfNull(catalogType);

        // DispatchProxy can only implement interfaces. Refusing a class here names the type at
        // registration instead of failing when the proxy is first created.
        if (!catalogType.IsInterface)
        {
            throw new InvalidOperationException(
                $"{catalogType.FullName} is not an interface. An SMS catalog must be an interface " +
                $"so the framework can supply its implementation.");
        }

        var catalogAttribute = catalogType.GetCustomAttribute<SmsCatalogAttribute>()
            ?? throw new InvalidOperationException($"{catalogType.FullName} is missing [SmsCatalog].");

        var methods = new Dictionary<MethodInfo, SmsCatalogMethodPlan>();
        var templates = new List<SmsTemplateDescriptor>();

        // A method without a template fails the whole catalog at startup, not at its first send.
        foreach (var method in EnumerateMethods(catalogType))
        {
            var template = method.GetCustomAttribute<SmsTemplateAttribute>()
                ?? throw new InvalidOperationException(
                    $"{Describe(method)} is missing [SmsTemplate(\"...\")]. Every method on an SMS catalog is one " +
                    $"message, so every method needs a template code.");

            var (plan, descriptor) = BuildMethod(method, template, catalogAttribute);
            methods.Add(method, plan);
            templates.Add(descriptor);
        }

        if (methods.Count == 0)
        {
            throw new InvalidOperationException(
                $"{catalogType.FullName} declares no methods, so registering it as an SMS catalog does nothing.");
        }

        // The templates stay a list because the admin screen wants declaration order, and the
        // frozen dictionary does not keep it.
        return new SmsCatalogPlan(catalogType, methods.ToFrozenDictionary(), templates);
    }

    /// <summary>
    /// The interface's own methods and, for catalogs that share a base, the ones it inherits.
    ///
    /// A catalog is one interface in the ordinary case. Two modules whose messages share
    /// a recipient model can still be two catalogs, deriving from a shared message list,
    /// which is why the inherited methods are read rather than refused.
    /// </summary>
    private static IEnumerable<MethodInfo> EnumerateMethods(Type catalogType) =>
        catalogType.GetMethods().Concat(catalogType.GetInterfaces().SelectMany(parent => parent.GetMethods()));

    private static (SmsCatalogMethodPlan Plan, SmsTemplateDescriptor Descriptor) BuildMethod(
        MethodInfo method, SmsTemplateAttribute template, SmsCatalogAttribute catalog)
    {
        var returnKind = ResolveReturnKind(method);

        var parameters = method.GetParameters();

        int recipientIndex = -1;
        int userIdIndex = -1;
        int sendAtIndex = -1;
        int cancellationTokenIndex = -1;

        var substitutions = new List<SmsCatalogParameterPlan>();
        var declared = new List<SmsTemplateParameter>();
        var recipientCandidates = new List<int>();

        for (var index = 0; index < parameters.Length; index++)
        {
            var parameter = parameters[index];
            // Nullable is unwrapped so that CancellationToken?, SmsSendAt? and Guid? pass the same
            // checks as their plain forms.
            var type = Nullable.GetUnderlyingType(parameter.ParameterType) ?? parameter.ParameterType;

            // The first matching branch wins. A token or send time is never a value or a
            // recipient. [SmsUser] on a parameter named phone makes it the user, not a candidate.
            if (type == typeof(CancellationToken))
            {
                cancellationTokenIndex = index;
                continue;
            }

            if (type == typeof(SmsSendAt))
            {
                Reject(sendAtIndex >= 0, method, "declares more than one SmsSendAt parameter");
                sendAtIndex = index;
                continue;
            }

            if (parameter.GetCustomAttribute<SmsUserAttribute>() is not null)
            {
                // The type is compared after unwrapping, so a Guid? parameter is accepted as well.
                Reject(type != typeof(Guid), method, "[SmsUser] must sit on a Guid parameter");
                Reject(userIdIndex >= 0, method, "declares more than one [SmsUser] parameter");
                userIdIndex = index;
                continue;
            }

            if (parameter.GetCustomAttribute<SmsToAttribute>() is not null)
            {
                Reject(recipientIndex >= 0, method, "declares more than one [SmsTo] parameter");
                recipientIndex = index;
                continue;
            }

            // An ignored parameter is neither recipient nor template value, and the proxy never
            // reads it.
            if (parameter.GetCustomAttribute<SmsIgnoreAttribute>() is not null)
            {
                continue;
            }

            // Only strings qualify. They are held back here, and ResolveRecipient decides whether
            // one is the recipient or they all become template values.
            if (type == typeof(string) && IsRecipientName(parameter.Name))
            {
                recipientCandidates.Add(index);
                continue;
            }

            var declaration = parameter.GetCustomAttribute<SmsParameterAttribute>();
            // The attribute's Name overrides the C# name, so the template token can differ from
            // the parameter name.
            var name = declaration?.Name ?? parameter.Name
                ?? throw new InvalidOperationException($"{Describe(method)} has an unnamed parameter.");

            substitutions.Add(new SmsCatalogParameterPlan(index, name));
            // Without an attribute the parameter is required, limited to 200 characters, and
            // labelled with its name.
            declared.Add(new SmsTemplateParameter(name, declaration?.Label ?? name)
            {
                Sample = declaration?.Sample,
                Required = declaration?.Required ?? true,
                MaxLength = declaration?.MaxLength ?? 200
            });
        }

        (recipientIndex, userIdIndex) = ResolveRecipient(method, recipientIndex, userIdIndex, recipientCandidates,
            substitutions, declared);

        var plan = new SmsCatalogMethodPlan
        {
            TemplateCode = template.Code,
            Priority = method.GetCustomAttribute<SmsPriorityAttribute>()?.Priority ?? SmsPriority.Normal,
            ReturnKind = returnKind,
            RecipientIndex = recipientIndex,
            UserIdIndex = userIdIndex,
            SendAtIndex = sendAtIndex,
            CancellationTokenIndex = cancellationTokenIndex,
            Parameters = substitutions,
            Signature = Describe(method)
        };

        var descriptor = new SmsTemplateDescriptor
        {
            Code = template.Code,
            Title = template.Title ?? template.Code,
            Description = template.Description ?? string.Empty,
            Category = template.Category ?? catalog.Category ?? "عمومی",
            Parameters = declared,
            Priority = plan.Priority,
            SampleText = template.SampleText,
            Source = catalog.Source ?? "Platform"
        };

        return (plan, descriptor);
    }

    /// <summary>
    /// Decides who the message is for.
    ///
    /// This is a contract between two teams who know nothing about each other: one writes
    /// a catalog, the other writes the module that calls it. So the pairing is decided here,
    /// at startup, with a message that names the method.
    /// </summary>
    private static (int Recipient, int UserId) ResolveRecipient(MethodInfo method, int recipientIndex, int userIdIndex,
        List<int> conventionCandidates, List<SmsCatalogParameterPlan> substitutions,
        List<SmsTemplateParameter> declared)
    {
        // Both at once is refused first, so a send never has to choose between a phone and a user.
        Reject(recipientIndex >= 0 && userIdIndex >= 0, method,
            "declares both [SmsTo] and [SmsUser]; a message has one recipient");

        if (recipientIndex >= 0 || userIdIndex >= 0)
        {
            // An explicit recipient makes everything else substitutable too: declaring
            // a recipient on top of parameters that otherwise become tokens would either
            // drop it silently or fail for a missing value at the worst possible moment.
            foreach (var index in conventionCandidates)
            {
                // These take the C# name as token and label. The candidate branch runs before
                // [SmsParameter] is read, so no attribute values apply. They are appended after
                // every other value, not in parameter order.
                var name = method.GetParameters()[index].Name!;
                substitutions.Add(new SmsCatalogParameterPlan(index, name));
                declared.Add(new SmsTemplateParameter(name, name));
            }

            return (recipientIndex, userIdIndex);
        }

        // Exactly one candidate becomes the recipient. Zero or several is a startup error that
        // names the method.
        return conventionCandidates.Count switch
        {
            1 => (conventionCandidates[0], -1),
            0 => throw new InvalidOperationException(
                $"{Describe(method)} does not say who to send to. Mark a string parameter with " +
                $"[SmsTo], a Guid parameter with [SmsUser], or name the parameter 'phone'/'mobile'/'to'/'recipient'/'number'."),
            _ => throw new InvalidOperationException(
                $"{Describe(method)} has more than one parameter that could be the recipient " +
                $"({string.Join(", ", conventionCandidates.Select(index => method.GetParameters()[index].Name))}). " +
                $"Mark the right one with [SmsTo].")
        };
    }

    private static SmsCatalogReturnKind ResolveReturnKind(MethodInfo method)
    {
        var returnType = method.ReturnType;

        // Types are compared exactly, so ValueTask, void or a Task of any other type is refused.
        if (returnType == typeof(Task))
        {
            return SmsCatalogReturnKind.Task;
        }

        if (returnType == typeof(Task<SmsReceipt>))
        {
            return SmsCatalogReturnKind.Receipt;
        }

        if (returnType == typeof(Task<Result>))
        {
            return SmsCatalogReturnKind.Result;
        }

        if (returnType == typeof(Task<Result<SmsReceipt>>))
        {
            return SmsCatalogReturnKind.ResultOfReceipt;
        }

        throw new InvalidOperationException(
            $"{Describe(method)} returns {returnType.Name}, which an SMS catalog cannot supply. " +
            $"Use Task, Task<SmsReceipt>, Task<Result> or Task<Result<SmsReceipt>>.");
    }

    /// <summary>
    /// The parameter names a sender reaches for when it does not say otherwise.
    ///
    /// Deliberately short: anything not here stays a message token, so a method that
    /// wants to name its recipient parameter something else simply says so with [SmsTo].
    /// </summary>
    private static bool IsRecipientName(string? name) =>
        name is not null && name.ToLowerInvariant() is "phone" or "mobile" or "number" or "to" or "recipient"
            or "phonenumber" or "mobilenumber";

    private static void Reject(bool condition, MethodInfo method, string problem)
    {
        if (condition)
        {
            throw new InvalidOperationException($"{Describe(method)} {problem}.");
        }
    }

    /// <summary>
    /// Only the interface and method name are used, with no parameters, so overloads read the same
    /// in messages.
    /// </summary>
    private static string Describe(MethodInfo method) => $"{method.DeclaringType?.Name}.{method.Name}";
}
