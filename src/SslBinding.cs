/*
 * Holds one http.sys SSL binding, as listed, switched, re-created or rebuilt from a backup record
 * by Engine.
 */
using System;

namespace GarlaZa
{
    internal sealed class SslBinding
    {
        public const string IisAppId = "4dc3e181-e14b-4a21-b022-59fc669b0914";
        public bool Sni;
        public string Key;
        public string Host;
        public int Port;
        public byte[] SockAddr;
        public string Hash;
        public string StoreName;
        public Guid AppId;

        /// <summary>
        /// True when the binding's AppId equals the IIS constant, compared case-insensitively.
        /// </summary>
        public bool IsIis
        {
            get { return AppId.ToString().Equals(IisAppId, StringComparison.OrdinalIgnoreCase); }
        }
    }
}
