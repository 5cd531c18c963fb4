/*
 * Declares an immutable pair holding a shortcut's target and its argument string.
 */
namespace AlvaTo.Student.UI.Install;

internal sealed record LegacyUserShortcutReference(string Target, string Arguments);
