/// <summary>
/// Immutable record pairing a success flag with level, matched name, message, score and voice text.
/// </summary>
internal sealed record HighlightResult(bool Ok, string Level, string MatchedName, string Message, double Score, string VoiceText);
