namespace PelleTia.Desktop.ViewModels;

/// <summary>One line of the Activity list; Tone is success, info, warning or error.</summary>
public sealed record ActivityItem(DateTimeOffset Timestamp, string Title, string Message, string Tone);
