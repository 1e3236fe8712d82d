/*
 * Computes SHA-256 digest answers for Shelly devices in two forms that share one hash chain.
 * ParseChallenge turns a WWW-Authenticate header into a case-insensitive map, and
 * BuildHttpAuthorization turns that map into an Authorization header. BuildRpcAuth turns an RPC
 * challenge object into the auth object for the next request. Both builders go through Response,
 * where HA1 hashes user, realm and password, HA2 hashes the request text, and the answer hashes
 * HA1, nonce, nc, cnonce, "auth" and HA2.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace EvvoNia.Shelly.Core
{
    /// <summary>
    /// Shelly Gen2 digest authentication: user "admin", SHA-256, qop "auth", over HTTP
    /// (Authorization header) and over RPC (the request's "auth" object).
    /// </summary>
    public static class ShellyAuth
    {
        public const string User = "admin";

        /// <summary>Reads the parameters of a <c>WWW-Authenticate: Digest ...</c> header.</summary>
        public static Dictionary<string, string> ParseChallenge(string wwwAuthenticate)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each match is a name followed by either a quoted value (group 2, which may hold
            // commas) or a bare value up to a comma or space (group 3). The word "Digest" has no
            // "=" and is skipped. For Digest realm="r", nonce="n1", algorithm=SHA-256 the map gets
            // realm=r, nonce=n1 and algorithm=SHA-256, and a repeated name keeps its last value.
            foreach (Match m in Regex.Matches(wwwAuthenticate ?? string.Empty, "(\\w+)=(?:\"([^\"]*)\"|([^,\\s]*))"))
                result[m.Groups[1].Value] = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            return result;
        }

        /// <summary>Authorization header value answering an HTTP challenge (cnonce null: a new one is made).</summary>
        public static string BuildHttpAuthorization(Dictionary<string, string> challenge, string password, string method, string uri, int nc, string cnonce)
        {
            string realm, nonce;
            challenge.TryGetValue("realm", out realm);
            challenge.TryGetValue("nonce", out nonce);
            // A new cnonce is 8 random bytes written as 16 lowercase hex digits.
            cnonce = cnonce ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
            // nc goes out as eight lowercase hex digits, so 1 gives "00000001" and 26 gives
            // "0000001a", and the same text is hashed and sent.
            string ncText = nc.ToString("x8", CultureInfo.InvariantCulture);
            string response = Response(realm, password, nonce, ncText, cnonce, method + ":" + uri);
            return "Digest username=\"" + User + "\", realm=\"" + realm + "\", nonce=\"" + nonce + "\", uri=\"" + uri
                + "\", algorithm=SHA-256, response=\"" + response + "\", qop=auth, nc=" + ncText + ", cnonce=\"" + cnonce + "\"";
        }

        /// <summary>The "auth" object answering an RPC challenge (the 401 error message parsed as JSON).</summary>
        public static Dictionary<string, object> BuildRpcAuth(Dictionary<string, object> challenge, string password)
        {
            string realm = JsonExtensions.Str(challenge, "realm");
            // A missing nonce hashes as "0" and a missing nc as "1", both formatted by Text.
            double nonce = JsonExtensions.Num(challenge, "nonce") ?? 0;
            double nc = JsonExtensions.Num(challenge, "nc") ?? 1;
            double cnonce = RandomNumberGenerator.GetInt32(int.MaxValue);
            string response = Response(realm, password, Text(nonce), Text(nc), Text(cnonce), "dummy_method:dummy_uri");
            return new Dictionary<string, object>
            {
                { "realm", realm },
                { "username", User },
                { "nonce", nonce },
                { "cnonce", cnonce },
                { "response", response },
                { "algorithm", "SHA-256" }
            };
        }

        private static string Text(double value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static string Response(string realm, string password, string nonce, string nc, string cnonce, string ha2Text)
        {
            // A null password hashes as the empty string, so "admin:realm:" is still a valid HA1
            // input.
            string ha1 = Hash(User + ":" + realm + ":" + (password ?? string.Empty));
            return Hash(ha1 + ":" + nonce + ":" + nc + ":" + cnonce + ":auth:" + Hash(ha2Text));
        }

        private static string Hash(string text)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }
    }
}
