/*
 * Configures Swashbuckle from the API group registry, turning each group into its own Swagger
 * document. Operations are placed into a document by comparing their API Explorer group name with
 * the document name, ignoring case. It also names schemas for generic types, declares a bearer JWT
 * scheme required document-wide, and adds a filter that documents the Accept-Language header.
 */
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi.Models;
using Zenvavel.Framework.Core.Api;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Zenvavel.Framework.Web.Api.Swagger;

/// <summary>
/// Registers one Swagger document per API group and the bearer security scheme.
/// </summary>
public sealed class ConfigureSwaggerOptions : IConfigureOptions<SwaggerGenOptions>
{
    private readonly IApiGroupRegistry _groups;

    public ConfigureSwaggerOptions(IApiGroupRegistry groups) => _groups = groups;

    public void Configure(SwaggerGenOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        foreach (var group in _groups.All)
        {
            options.SwaggerDoc(group.SystemName, new OpenApiInfo
            {
                Title = group.Title,
                Version = group.Version,
                Description = group.Description
            });
        }

        // An operation appears only in the document of its own API group.
        options.DocInclusionPredicate((docName, apiDescription) =>
            string.Equals(apiDescription.GroupName, docName, StringComparison.OrdinalIgnoreCase));

        // When several actions share a method and route, the first description is kept so
        // generation does not fail on the conflict.
        options.ResolveConflictingActions(descriptions => descriptions.First());
        options.CustomSchemaIds(SchemaId);

        var bearerScheme = new OpenApiSecurityScheme
        {
            Name = "Authorization",
            Type = SecuritySchemeType.Http,
            Scheme = "bearer",
            BearerFormat = "JWT",
            In = ParameterLocation.Header,
            Description = "توکن JWT را وارد کنید (بدون پیشوند Bearer).",
            Reference = new OpenApiReference { Type = ReferenceType.SecurityScheme, Id = "Bearer" }
        };

        options.AddSecurityDefinition("Bearer", bearerScheme);
        // The scope list is empty because scopes apply only to OAuth2 and OpenID schemes; as a
        // global requirement it marks every operation as needing the bearer token.
        options.AddSecurityRequirement(new OpenApiSecurityRequirement
        {
            [bearerScheme] = new List<string>()
        });

        // Documents the optional Accept-Language culture header on every operation.
        options.OperationFilter<AcceptLanguageOperationFilter>();
    }

    /// <summary>
    /// Recurses into type arguments to build readable ids without namespaces, e.g.
    /// Dictionary&lt;string, List&lt;int&gt;&gt; has Name "Dictionary`2", trimmed to "Dictionary",
    /// giving "DictionaryOfStringAndListOfInt32".
    /// </summary>
    private static string SchemaId(Type type)
    {
        if (!type.IsGenericType)
        {
            return type.Name;
        }

        var name = type.Name[..type.Name.IndexOf('`')];
        var arguments = string.Join("And", type.GetGenericArguments().Select(SchemaId));
        return name + "Of" + arguments;
    }
}

/// <summary>
/// Documents the optional Accept-Language culture header on every API operation.
/// </summary>
public sealed class AcceptLanguageOperationFilter : IOperationFilter
{
    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        ArgumentNullException.ThrowIfNull(operation);

        // Parameters may be null on an operation without parameters, so the list is created before
        // the header is added.
        operation.Parameters ??= new List<OpenApiParameter>();
        operation.Parameters.Add(new OpenApiParameter
        {
            Name = "Accept-Language",
            In = ParameterLocation.Header,
            Required = false,
            Description = "کد فرهنگ محتوا، مثلاً fa-IR یا en-US.",
            Schema = new OpenApiSchema { Type = "string" }
        });
    }
}
