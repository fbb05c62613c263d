namespace Zenvavel.Framework.Core.Content;

/// <summary>What an editor panel is rendered for; ids are null while the item or translation is unsaved.</summary>
public sealed record PostEditorPanelContext(Guid? PostId, Guid? TranslationId, string PostType, string Culture, bool IsNew);
