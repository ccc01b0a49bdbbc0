/*
 * Holds the single address the web client loads as its home page.
 */
namespace PipeConnect.WebClient
{
    internal static class AppUrls
    {
        internal const string WebApp = "https://web-pipeconnect.example/app.html";
    }
}
