using System;

namespace CommonAPI
{
    /// <summary>
    /// Base URLs of the online services the code calls. When the environment variable
    /// O365_SERVICE_URL is set, its value takes the place of all four hosts, paths unchanged.
    /// </summary>
    public static class ServiceUrls
    {
        private static readonly string m_Override = Environment.GetEnvironmentVariable("O365_SERVICE_URL")?.TrimEnd('/');

        public static string Graph => string.IsNullOrEmpty(m_Override) ? "https://graph.microsoft.com" : m_Override;
        public static string Login => string.IsNullOrEmpty(m_Override) ? "https://login.microsoftonline.com" : m_Override;
        public static string Outlook => string.IsNullOrEmpty(m_Override) ? "https://outlook.office365.com" : m_Override;
        public static string Connectivity => string.IsNullOrEmpty(m_Override) ? "https://clients3.google.com" : m_Override;
    }
}
