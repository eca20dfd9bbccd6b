namespace Pip.View;

internal static class Config
{
    /// <summary>The file in the app folder into which the server writes its origin when it starts on another port.</summary>
    public const string FileName = "server-url.txt";
}
