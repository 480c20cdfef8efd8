/*
 * Holds the local endpoint addresses, WebSocket chunk sizes and JSON settings shared by the HTTP
 * and WebSocket channels.
 */
using CALTETIX.IxlaTro.Core.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace CALTETIX.IxlaTro.WebApi
{
    public static class WebApiConfig
    {
        public const string WebBaseUrl = "http://+:7213/laviewiz/";

        public const string WebApiUrl = "http://localhost:7213/laviewiz/";
        public const string WebSocketUrl = "ws://localhost:7213/laviewiz/";
        public const string WebSocketProxyUrl = "ws://localhost:7213/laviewiz/proxy";

        public const int ReceiveChunkSize = 4096;
        public const int SendChunkSize = 4096;

        public static KnownTypesBinder JsonTypes = new KnownTypesBinder()
        {
            KnownTypes = new List<Type> {
                typeof(UserSettings),
                typeof(UpdateInfoBlock),
                typeof(List<string>),
                typeof(string[]),
                typeof(ActivityInfo)
            }
        };
        /// <summary>
        /// TypeNameHandling.Auto writes a $type name only where the runtime type differs from the
        /// declared one, and JsonTypes, listing the known types, serves as the binder for those
        /// names.
        /// </summary>
        public static JsonSerializerSettings JsonSettings = new JsonSerializerSettings()
        {
            TypeNameHandling = TypeNameHandling.Auto,
            SerializationBinder = JsonTypes
        };
    }
}
