namespace Zenvavel.Framework.Core.Content;

/// <summary>A term an editor typed by name while filing content; reused if the name exists, else created.</summary>
public sealed record ContentNewTerm(string TaxonomySystemName, string Name, Guid? ParentId = null);
