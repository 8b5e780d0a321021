// Stand-in for GraphQL.Client: a request is a dictionary ("query", "variables") posted as JSON
// over HttpClient; the response body is read with the serializer the caller chose.
using System.Net.Http.Headers;
using System.Text;
using GraphQL.Client.Abstractions;

namespace GraphQL
{
    /// <summary>Request body: its entries are the JSON members sent.</summary>
    public class GraphQLRequest : Dictionary<string, object>
    {
        public GraphQLRequest(string query, object variables = null)
        {
            this["query"] = query;
            if (variables != null) this["variables"] = variables;
        }
    }

    /// <summary>Response body: the "data" member read into T, and the "errors" member.</summary>
    public class GraphQLResponse<T>
    {
        public T Data { get; set; }
        public GraphQLError[] Errors { get; set; }
    }

    /// <summary>One entry of a response's "errors".</summary>
    public class GraphQLError
    {
        public string Message { get; set; }
    }
}

namespace GraphQL.Client.Abstractions
{
    /// <summary>Writes the request and reads the response body.</summary>
    public interface IGraphQLJsonSerializer
    {
        string SerializeToString(GraphQLRequest request);
        Task<GraphQLResponse<T>> DeserializeFromUtf8StreamAsync<T>(Stream stream, CancellationToken cancellationToken);
    }
}

namespace GraphQL.Client.Http
{
    public class GraphQLHttpRequest : GraphQLRequest
    {
        public GraphQLHttpRequest(string query, object variables = null) : base(query, variables) { }
    }

    public class GraphQLHttpClientOptions
    {
        public Uri EndPoint { get; set; }
    }

    public class GraphQLHttpClient : IDisposable
    {
        private readonly GraphQLHttpClientOptions options;
        private readonly IGraphQLJsonSerializer serializer;
        private readonly bool ownsHttpClient;

        public HttpClient HttpClient { get; }

        public GraphQLHttpClient(GraphQLHttpClientOptions options, IGraphQLJsonSerializer serializer, HttpClient httpClient)
        {
            this.options = options;
            this.serializer = serializer;
            HttpClient = httpClient;
        }

        public GraphQLHttpClient(string endPoint, IGraphQLJsonSerializer serializer)
            : this(new GraphQLHttpClientOptions { EndPoint = new Uri(endPoint) }, serializer, new HttpClient()) { ownsHttpClient = true; }

        /// <summary>Disposes the HttpClient only when this client created it.</summary>
        public void Dispose()
        {
            if (ownsHttpClient)
                HttpClient.Dispose();
        }

        public Task<GraphQLResponse<T>> SendQueryAsync<T>(GraphQLRequest request, CancellationToken cancellationToken = default)
            => SendAsync<T>(request, cancellationToken);

        public Task<GraphQLResponse<T>> SendMutationAsync<T>(GraphQLRequest request, CancellationToken cancellationToken = default)
            => SendAsync<T>(request, cancellationToken);

        /// <summary>POSTs the request as JSON; a non-success status throws, as the real client does.</summary>
        private async Task<GraphQLResponse<T>> SendAsync<T>(GraphQLRequest request, CancellationToken cancellationToken)
        {
            var content = new StringContent(serializer.SerializeToString(request), Encoding.UTF8);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            using var response = await HttpClient.PostAsync(options.EndPoint, content, cancellationToken);
            response.EnsureSuccessStatusCode();
            using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            return await serializer.DeserializeFromUtf8StreamAsync<T>(stream, cancellationToken);
        }
    }
}
