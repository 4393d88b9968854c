using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GaldaLor.Core.Crm
{
    /// <summary>
    /// Wire-string constants for the agent ↔ CRM WebSocket protocol
    /// (docs/websocket-protocol.md §2.2 message `type`s and §2.3 stages).
    /// </summary>
    public static class WsTypes
    {
        /// <summary>
        /// These strings are matched exactly against the message type on the wire, so renaming one
        /// breaks compatibility with the CRM.
        /// </summary>
        public const string Hello = "hello";
        public const string Status = "status";
        public const string Pair = "pair";
        public const string Paired = "paired";
        public const string Sign = "sign";
        public const string Progress = "progress";
        public const string Done = "done";
        public const string Error = "error";
        public const string ConfigUpdate = "configUpdate";
    }

    /// <summary>
    /// Job stages in the order the agent reports them, from queued through downloading and signing
    /// to uploading.
    /// </summary>
    public static class WsStages
    {
        /// <summary>
        /// Stage values travel as wire strings like the message types, so they must stay identical
        /// to what the CRM expects.
        /// </summary>
        public const string Queued = "queued";
        public const string Downloading = "downloading";
        public const string Signing = "signing";
        public const string Uploading = "uploading";
    }

    /// <summary>Closed v1 error vocabulary (docs/websocket-protocol.md §10).</summary>
    public static class WsErrorCodes
    {
        /// <summary>
        /// The vocabulary is closed, so adding or renaming a code changes the protocol rather than
        /// just this file.
        /// </summary>
        public const string BadRequest = "bad_request";
        public const string UnsupportedVersion = "unsupported_version";
        public const string NotPaired = "not_paired";
        public const string Unauthorized = "unauthorized";
        public const string PairRejected = "pair_rejected";
        public const string PairTimeout = "pair_timeout";
        public const string PairFailed = "pair_failed";
        public const string Busy = "busy";
        /// <summary>
        /// The card and PIN codes let the CRM tell hardware token problems apart from a general
        /// signing failure.
        /// </summary>
        public const string CardNotFound = "card_not_found";
        public const string PinRequired = "pin_required";
        public const string PinIncorrect = "pin_incorrect";
        public const string PinLocked = "pin_locked";
        public const string DownloadFailed = "download_failed";
        public const string SignFailed = "sign_failed";
        public const string UploadFailed = "upload_failed";
        public const string DeviceRevoked = "device_revoked";
    }

    /// <summary>
    /// Payload of the <c>configUpdate</c> message (docs/websocket-protocol.md §2.2):
    /// carries one or more changed <c>crm</c> settings of <c>galdalor.json</c> to the agent. Only
    /// the provided members are changed — WS v1 allows changing exactly these two
    /// keys and nothing else.
    /// </summary>
    public sealed record ConfigUpdateData(string? ApiBase = null, string? WsUrl = null);
}
