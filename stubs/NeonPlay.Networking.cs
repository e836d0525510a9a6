// Stand-in for the NeonPlay framework's REST manager: hands on to RestSharp for real HTTP, with bodies and responses
// written and read by the JSON serialiser given. There is no frame loop here, so it calls back before Send returns.
// The setting NEONPLAY_REST_REDIRECT ("FROM=TO") points a client whose url starts with FROM at TO.
using System;
using RestSharp;

namespace NeonPlay.Networking
{
    /// <summary>Creates REST clients.</summary>
    public sealed class RestManager : Manager
    {
        /// <summary>The environment variable that redirects base urls.</summary>
        public const string RedirectSetting = "NEONPLAY_REST_REDIRECT";

        /// <summary>The library that sends the requests.</summary>
        public enum SubSystem
        {
            RestSharp
        }

        /// <summary>The HTTP method.</summary>
        public enum RequestMethod
        {
            Get,
            Post
        }

        /// <summary>How a request ended.</summary>
        public enum ResponseStatus
        {
            Success,
            Error,
            Exception,
            TimedOut
        }

        /// <summary>A client of one base url.</summary>
        public interface IClient
        {
            /// <summary>Sets the serialiser of the client's requests.</summary>
            void AddResponseSerialiser(JsonSerialiserCommon serialiser);

            /// <summary>Creates a request of a resource below the base url.</summary>
            IRequest CreateRequest(string resource, RequestMethod method);
        }

        /// <summary>A request to send.</summary>
        public interface IRequest
        {
            /// <summary>The serialiser that writes the body and reads the response.</summary>
            JsonSerialiserCommon JsonSerialiser { get; set; }

            /// <summary>Adds a query parameter.</summary>
            void AddQueryParameter(string name, string value);

            /// <summary>Adds a header.</summary>
            void AddHeader(string name, string value);

            /// <summary>Sets the body, written as JSON when sent.</summary>
            void AddBody(object body);

            /// <summary>Sends the request; onResponse gets the response, then onDone is called.</summary>
            void Send(Action<IResponse> onResponse, Action onDone);

            /// <summary>Sends the request; onResponse gets the response and its data (raw for byte[]), then onDone is called.</summary>
            void Send<TData>(Action<IResponse<TData>> onResponse, Action onDone);
        }

        /// <summary>A response.</summary>
        public interface IResponse
        {
            /// <summary>How the request ended.</summary>
            ResponseStatus Status { get; }
        }

        /// <summary>A response with data.</summary>
        public interface IResponse<TData> : IResponse
        {
            /// <summary>The data read from the response.</summary>
            TData Data { get; }
        }

        /// <summary>Writes and reads JSON.</summary>
        public abstract class JsonSerialiserCommon
        {
            /// <summary>Writes the object as JSON.</summary>
            public abstract string Serialise(object jsonObject);

            /// <summary>Reads the object from JSON.</summary>
            public abstract TData Deserialise<TData>(string json);
        }

        /// <summary>Creates a client of the base url, redirected by the setting.</summary>
        public IClient CreateClient(string baseUrl, SubSystem subSystem, bool asynchronous)
        {
            string[] urls = (Environment.GetEnvironmentVariable(RedirectSetting) ?? string.Empty).Split('=', 2);
            if (urls.Length == 2 && baseUrl.StartsWith(urls[0], StringComparison.Ordinal))
            {
                baseUrl = urls[1] + baseUrl.Substring(urls[0].Length);
            }

            return new Client(new RestClient(baseUrl));
        }

        private sealed class Client : IClient
        {
            private readonly RestClient restClient;
            private JsonSerialiserCommon responseSerialiser;

            public Client(RestClient restClient)
            {
                this.restClient = restClient;
            }

            public void AddResponseSerialiser(JsonSerialiserCommon serialiser)
            {
                responseSerialiser = serialiser;
            }

            public IRequest CreateRequest(string resource, RequestMethod method)
            {
                return new Request(restClient, new RestRequest(resource, method == RequestMethod.Post ? Method.Post : Method.Get), responseSerialiser);
            }
        }

        private sealed class Request : IRequest
        {
            private readonly RestClient restClient;
            private readonly RestRequest restRequest;
            private object requestBody;

            public Request(RestClient restClient, RestRequest restRequest, JsonSerialiserCommon serialiser)
            {
                this.restClient = restClient;
                this.restRequest = restRequest;
                JsonSerialiser = serialiser;
            }

            public JsonSerialiserCommon JsonSerialiser { get; set; }

            public void AddQueryParameter(string name, string value)
            {
                restRequest.AddQueryParameter(name, value);
            }

            public void AddHeader(string name, string value)
            {
                restRequest.AddHeader(name, value);
            }

            public void AddBody(object body)
            {
                requestBody = body;
            }

            public void Send(Action<IResponse> onResponse, Action onDone)
            {
                Send<byte[]>(onResponse, onDone);
            }

            public void Send<TData>(Action<IResponse<TData>> onResponse, Action onDone)
            {
                if (requestBody != null)
                {
                    restRequest.AddStringBody(JsonSerialiser.Serialise(requestBody), DataFormat.Json);
                }

                RestResponse restResponse = restClient.Execute(restRequest);
                Response<TData> response = new Response<TData>();
                if (restResponse.IsSuccessful)
                {
                    try
                    {
                        response.Data = typeof(TData) == typeof(byte[]) ? (TData)(object)restResponse.RawBytes : JsonSerialiser.Deserialise<TData>(restResponse.Content);
                    }
                    catch (Exception)
                    {
                        response.Status = ResponseStatus.Exception;
                    }
                }
                else if (restResponse.ResponseStatus == RestSharp.ResponseStatus.TimedOut)
                {
                    response.Status = ResponseStatus.TimedOut;
                }
                else
                {
                    response.Status = restResponse.StatusCode == 0 ? ResponseStatus.Exception : ResponseStatus.Error;
                }

                onResponse(response);
                if (onDone != null)
                {
                    onDone();
                }
            }
        }

        private sealed class Response<TData> : IResponse<TData>
        {
            public ResponseStatus Status { get; set; }

            public TData Data { get; set; }
        }
    }
}
