namespace FenviZa.Client.Local
{
    /// <summary>
    /// An upstream gateway answer in the words the runner judges a turn by: "ok", "budget",
    /// "auth", "busy", "context", "bad_request" or "net". Null (a 1xx or 3xx) keeps the
    /// previous word.
    /// </summary>
    public static class GatewayLast
    {
        public static string FromResponse(int status, string code)
        {
            if (status <= 0) return "net";
            if (status >= 200 && status <= 299) return "ok";
            if (status == 402 || code == "gw_budget") return "budget";
            if (code != null && code.IndexOf("context", System.StringComparison.Ordinal) >= 0) return "context";
            if (status == 401 || status == 403) return "auth";
            if (status == 408 || status == 429 || status >= 500) return "busy";
            if (status == 413) return "context";
            if (status >= 400) return "bad_request";
            return null;
        }
    }
}
