using System;
using Newtonsoft.Json;

namespace LormeDor.Front.Remarked.WebSocket
{
    class RpcRequestConstructor<T>
    {

        string _method { get; set; }
        T __params { get; set; }
        
        public string RaedyJson { get; set; }

        public RpcRequestConstructor(string _method, T __params)
        {
            JsonRpcStruct<T> _struct = new JsonRpcStruct<T>()
            {

                jsonrpc = "2.0",
                method = _method,
                _params = __params,
                id = Guid.NewGuid().ToString()
            };

            this.RaedyJson = JsonConvert.SerializeObject(_struct);
        }

    }

    class JsonRpcStruct<T>
    {
        [JsonProperty("jsonrpc")]
        internal string jsonrpc { get; set; }

        [JsonProperty("method")]
        internal string method { get; set; }

        [JsonProperty("params")]
        internal T _params { get; set; }

        [JsonProperty("id")]
        internal string id { get; set; }
    }
}
