/*
 * Display-ready rows whose values are fixed at creation through required and init-only properties.
 */
namespace PatchVault.App.Views
{
    public sealed class CharacterRow
    {
        public required string Name { get; init; }
        public string Detail { get; init; } = string.Empty;
        public required string When { get; init; }
        public required string State { get; init; }
        /// <summary>
        /// Detail defaults to an empty string rather than null, so this is false unless a detail
        /// was given.
        /// </summary>
        public bool HasDetail => Detail.Length > 0;
        public bool IsSent { get; init; }
        public bool IsWaiting { get; init; }
        public bool IsFailed { get; init; }
    }

    public sealed class FolderRow
    {
        public required string Title { get; init; }
        public required string Path { get; init; }
    }
}
