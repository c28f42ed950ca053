/*
 * Builds a JSON-RPC 2.0 request string once, at construction: the constructor fills a
 * JsonRpcStruct with the method, the parameters and a fresh GUID id, then serializes it with
 * Json.NET into ReadyJson.
 */
using System;
using Newtonsoft.Json;

namespace LormeDor.Front.Remarked.WebSocket
{
    class RpcRequestConstructor<T>
    {

        string _method { get; set; }
        T __params { get; set; }
        
        public string ReadyJson { get; set; }

        public RpcRequestConstructor(string method, T parameters)
        {
            JsonRpcStruct<T> _struct = new JsonRpcStruct<T>()
            {

                jsonrpc = "2.0",
                method = method,
                _params = parameters,
                id = Guid.NewGuid().ToString()
            };

            this.ReadyJson = JsonConvert.SerializeObject(_struct);
        }

    }

    class JsonRpcStruct<T>
    {
        [JsonProperty("jsonrpc")]
        internal string jsonrpc { get; set; }

        [JsonProperty("method")]
        internal string method { get; set; }

        /// <summary>
        /// The JsonProperty attributes let Json.NET serialize these internal members and set their
        /// wire names, so _params goes out as "params".
        /// </summary>
        [JsonProperty("params")]
        internal T _params { get; set; }

        [JsonProperty("id")]
        internal string id { get; set; }
    }
}
