/*
 * Reads and validates the client's release version and API version from a bundled JSON asset, and
 * declares serializable shapes for a service's version and compatibility reply.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Expedition.Client.Core
{
    public sealed class ClientReleaseIdentity
    {
        public const string VersionHeader = "X-FenvoVio-Client-Version";
        public const string ApiVersionHeader =
            "X-FenvoVio-API-Version";
        /// <summary>
        /// Three dot-separated integers without leading zeros, each at most nine digits, with
        /// nothing after them. For example, 1.2.3 and 0.10.0 pass, while 01.2.3, 1.2, and 1.2.3
        /// followed by a newline fail.
        /// </summary>
        private static readonly Regex CanonicalVersion = new Regex(
            @"^(0|[1-9][0-9]{0,8})" +
            @"\.(0|[1-9][0-9]{0,8})" +
            @"\.(0|[1-9][0-9]{0,8})\z",
            RegexOptions.CultureInvariant);
        private static ClientReleaseIdentity current;

        public string Version { get; }
        public int ApiVersion { get; }

        private ClientReleaseIdentity(string version, int apiVersion)
        {
            Version = version;
            ApiVersion = apiVersion;
        }

        /// <summary>
        /// Loads and parses the asset on first access. Only a successful parse is cached, so a
        /// missing or invalid asset returns null and is tried again on the next read.
        /// </summary>
        public static ClientReleaseIdentity Current
        {
            get
            {
                if (current != null)
                    return current;
                TextAsset asset = ClientContent.Load<TextAsset>(
                    "FenvoVio/ClientReleaseIdentity");
                if (asset != null)
                    TryParse(asset.text, out current);
                return current;
            }
        }

        public static bool IsCanonicalVersion(string version)
        {
            return version != null && CanonicalVersion.IsMatch(version);
        }

        public static bool TryParse(
            string json,
            out ClientReleaseIdentity identity)
        {
            identity = null;
            // Inputs longer than 4096 characters are rejected before parsing.
            if (string.IsNullOrEmpty(json) || json.Length > 4096)
                return false;
            try
            {
                var serialized = JsonUtility
                    .FromJson<SerializedIdentity>(json);
                // A missing api_version field reads as 0 and fails this check, as does a version
                // outside the canonical form.
                if (serialized == null ||
                    !IsCanonicalVersion(serialized.version) ||
                    serialized.api_version < 1)
                {
                    return false;
                }
                identity = new ClientReleaseIdentity(
                    serialized.version,
                    serialized.api_version);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Clears the cache when the runtime starts, so a new play session without a domain reload
        /// reads the asset again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(
            RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() { current = null; }

        /// <summary>
        /// Field names match the JSON keys by name, which is how JsonUtility maps them.
        /// </summary>
        [Serializable]
        private sealed class SerializedIdentity
        {
            public string version;
            public int api_version;
        }
    }

    [Serializable]
    public sealed class ClientCompatibilityData
    {
        public string status;
        public string latest_version;
        public string minimum_client_version;
        public int api_version;
    }

    [Serializable]
    public sealed class ServiceVersionResponse : ApiEnvelope
    {
        public string service;
        public string version;
        public ClientCompatibilityData compatibility;
    }
}
