/*
 * Wraps a failed downstream HTTP call as an exception holding the status, an optional code and a
 * parameter map. ToBridge exposes the code and scalar params only when the caller's allow-list
 * contains that code; otherwise it gives a generic status-derived code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace FenviZa.Client.Local
{
    /// <summary>
    /// 다운스트림 HTTP 실패의 타이핑된 표현. 브리지로 넘길 때는 호출자가 허용한 code와
    /// 스칼라 params만 투영한다.
    /// </summary>
    public sealed class LocalApiError : Exception
    {
        public readonly int Status;
        public readonly string Code;            // 없으면 null
        public readonly IDictionary<string, object> Params;

        /// <summary>
        /// The message joins what, status and code, e.g. what "upload", status 409, code "conflict"
        /// gives "upload: HTTP 409 conflict"; a null prm becomes an empty ordinal map.
        /// </summary>
        public LocalApiError(string what, int status, string code,
            IDictionary<string, object> prm)
            : base(what + ": HTTP " + status.ToString(CultureInfo.InvariantCulture) + (code == null ? "" : " " + code))
        {
            Status = status;
            Code = code;
            Params = prm ?? new Dictionary<string, object>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Returns the value only when it is a string; a missing key and a non-string value both
        /// yield null.
        /// </summary>
        public string Param(string key)
        {
            object v;
            return Params != null && Params.TryGetValue(key, out v) ? v as string : null;
        }

        /// <summary>쓰기 핸들러가 브리지 envelope로 리매핑: 허용된 code와 스칼라 params만 통과.</summary>
        public BridgeError ToBridge(ICollection<string> allowed)
        {
            if (Code != null && allowed != null && allowed.Contains(Code))
            {
                var prm = new Dictionary<string, object>(StringComparer.Ordinal);
                if (Params != null)
                {
                    foreach (var kv in Params)
                    {
                        // Only null, string, bool, int, long, decimal and double values are
                        // copied; nested objects, lists and any other type are dropped.
                        if (kv.Value == null || kv.Value is string || kv.Value is bool
                            || kv.Value is int || kv.Value is long || kv.Value is decimal
                            || kv.Value is double)
                            prm[kv.Key] = kv.Value;
                    }
                }
                return new BridgeError(Code, prm);
            }
            // An unlisted or absent code collapses to the status with no params, e.g. 503 becomes
            // "http_503".
            return new BridgeError("http_" + Status.ToString(CultureInfo.InvariantCulture), null);
        }
    }
}
