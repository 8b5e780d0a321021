// Stand-in for the GraphQL.Client serializers (Newtonsoft.Json and System.Text.Json).
using System.Text.Json;
using GraphQL.Client.Abstractions;
using Newtonsoft.Json;

namespace GraphQL.Client.Serializer.Newtonsoft
{
    public class NewtonsoftJsonSerializer : IGraphQLJsonSerializer
    {
        /// <summary>
        /// Default Json.NET settings here keep the C# property casing of variables, whereas the
        /// real serializer camel-cases them by default.
        /// </summary>
        public string SerializeToString(GraphQLRequest request) => JsonConvert.SerializeObject(request);

        public async Task<GraphQLResponse<T>> DeserializeFromUtf8StreamAsync<T>(Stream stream, CancellationToken cancellationToken)
        {
            using var reader = new StreamReader(stream);
            return JsonConvert.DeserializeObject<GraphQLResponse<T>>(await reader.ReadToEndAsync(cancellationToken));
        }
    }
}

namespace GraphQL.Client.Serializer.SystemTextJson
{
    public class SystemTextJsonSerializer : IGraphQLJsonSerializer
    {
        private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

        public string SerializeToString(GraphQLRequest request) => System.Text.Json.JsonSerializer.Serialize(request, Options);

        public async Task<GraphQLResponse<T>> DeserializeFromUtf8StreamAsync<T>(Stream stream, CancellationToken cancellationToken)
            => await System.Text.Json.JsonSerializer.DeserializeAsync<GraphQLResponse<T>>(stream, Options, cancellationToken);
    }
}
