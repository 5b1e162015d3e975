/*
 * Supports a sign-in handshake that uses the S256 code-challenge method. The client keeps a random
 * verifier, sends its SHA-256 challenge when starting, and later redeems with the request id, poll
 * token and verifier. IsExpectedVerificationUrl accepts a verification link only if it is HTTPS,
 * carries no user info, matches the configured website origin (ignoring case), has exactly the
 * /account/manage path with no query, and has the fragment client_login= followed by the request
 * id. The request and response classes are the serializable JSON bodies for the start and redeem
 * calls.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Expedition.Client.Core
{
    public static class ClientLoginProof
    {
        public static string CreateVerifier()
        {
            // 32 random bytes encode to 43 base64url characters without padding.
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            return Base64Url(bytes);
        }

        public static string Challenge(string verifier)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
            }
        }

        private static string Base64Url(byte[] bytes)
        {
            // Produces the URL-safe base64 form without padding, which is the form both the
            // verifier and the challenge use.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static bool IsExpectedVerificationUrl(string url, string websiteOrigin, string requestId)
        {
            Uri uri;
            return !string.IsNullOrEmpty(websiteOrigin)
                && Uri.TryCreate(url, UriKind.Absolute, out uri)
                && uri.Scheme == Uri.UriSchemeHttps
                && string.IsNullOrEmpty(uri.UserInfo)
                && string.Equals(uri.GetLeftPart(UriPartial.Authority), websiteOrigin, StringComparison.OrdinalIgnoreCase)
                && uri.AbsolutePath == "/account/manage"
                && uri.Query == string.Empty
                && uri.Fragment == "#client_login=" + requestId;
        }
    }

    [Serializable]
    public sealed class ClientLoginStartRequest
    {
        public string code_challenge;
        public string code_challenge_method = "S256";
    }

    [Serializable]
    public sealed class ClientLoginStartResponse : ApiEnvelope
    {
        public string request_id;
        public string poll_token;
        public string display_code;
        public string verification_uri;
        public int expires_in;
        public int interval;
    }

    [Serializable]
    public sealed class ClientLoginRedeemRequest
    {
        public string request_id;
        public string poll_token;
        public string code_verifier;
    }

    [Serializable]
    public sealed class ClientLoginRedeemResponse : LoginResponse
    {
        public string state;
    }
}
