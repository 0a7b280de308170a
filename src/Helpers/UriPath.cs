using System;

namespace NorbeRex.Helpers
{
    public static class UriPath
    {
        public static string Combine(string url1, string url2)
        {
            if (string.IsNullOrWhiteSpace(url1))
            {
                throw new ArgumentNullException(nameof(url1));
            }
            
            if (string.IsNullOrWhiteSpace(url2))
            {
                return url1;
            }
            
            url1 = url1.TrimEnd('/');
            url2 = url2.TrimStart('/');
            
            return $"{url1}/{url2}";
        }
    }
}
