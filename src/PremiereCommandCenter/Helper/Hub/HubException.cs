namespace PremiereCommandCenter.Helper.Hub;

/// <summary>A failure whose message is a sentence for the person; the Hub window shows it as it is.</summary>
internal class HubException(string message) : Exception(message);
