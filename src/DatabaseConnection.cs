/*
 * Reads the API and Tally base addresses from app settings, falling back to built-in defaults, and
 * joins relative paths onto the API base.
 */
using System;
using System.Configuration;

namespace Welnovel
{
    public static class DatabaseConnection
    {
        public static readonly string ApiBaseUrl = ConfigurationManager.AppSettings["ApiBaseUrl"] ?? "https://webapi.example/api/";
        public static readonly string TallyUrl = ConfigurationManager.AppSettings["TallyUrl"] ?? "http://localhost:9000";

        public static string Url(string relativePath)
        {
            // A null or blank path returns the base unchanged, trailing slash included.
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return ApiBaseUrl;
            }

            // Trims both sides so one slash joins them: "api/" plus "/users" gives "api/users".
            return ApiBaseUrl.TrimEnd('/') + "/" + relativePath.TrimStart('/');
        }
    }
}
