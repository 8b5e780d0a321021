/*
 * Sends requests to a GraphQL endpoint with a bearer token in the Authorization header. Queries
 * and mutations go through the GraphQL HTTP client with Newtonsoft serialization, while file
 * uploads go through RestSharp as a multipart POST. FieldsOfType runs an introspection query
 * through SendGraphQLQuery and turns the answer into a newline-separated list of field names.
 * Nothing is kept between calls, since each method builds its own client per call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GraphQL;
using GraphQL.Client.Abstractions;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.Newtonsoft;
using System.Threading.Tasks;
using System.Net.Http;
using RestSharp;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using MiriLia.NsUtility;

namespace MiriLia.NsUtility
{
    public static class GraphQL
    {
        public static async Task<GraphQLResponse<T>> SendGraphQLQuery<T>(string query, string endPoint, string token)
        {
            string varString = null;
            // The variables argument is null, so the request carries only the query text.
            GraphQLHttpRequest req = new GraphQLHttpRequest(query, varString);

            using var handler = new HttpClientHandler();

            // A new HttpClient is created for each call and disposed when the call ends.
            using var httpClient = new HttpClient(handler);

            GraphQLHttpClientOptions opts = new GraphQLHttpClientOptions();
            // new Uri throws if endPoint is not a valid absolute URI, before any request is sent.
            opts.EndPoint = new Uri(endPoint);

            using var graphQLClient = new GraphQLHttpClient(opts, new NewtonsoftJsonSerializer(), httpClient);
            graphQLClient.HttpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
            return await graphQLClient.SendQueryAsync<T>(req);
        }

        public static string UploadFile(string path, string mutation, string endPoint, string token)
        {
            var client = new RestClient(endPoint);
            client.Timeout = -1;

            string ret = string.Empty;

            var request = new RestRequest(Method.POST);
            request.AddHeader("Accept-Encoding", "gzip, deflate, br");
            request.AddHeader("Accept", "application/json");
            request.AddHeader("Connection", "keep-alive");
            request.AddHeader("DNT", "1");
            request.AddHeader("Origin", endPoint);
            request.AddHeader("Authorization", "Bearer " + token);
            // The mutation is inserted without escaping and only a closing brace follows it, so
            // the mutation string itself must close the query value and make the operations field
            // valid JSON.
            request.AddParameter("operations", "{\"query\":\"" + mutation + "}");
            // Maps the multipart part named 0, added below, to the uploadfile variable of the
            // operations.
            request.AddParameter("map", "{ \"0\": [\"variables.uploadfile\"] }");

            // A null path becomes an empty file path instead of leaving out the file part.
            request.AddFile("0", path ?? "");
            IRestResponse response = client.Execute(request);
            Console.WriteLine(response.Content);
            // The content is written to the console whatever the outcome, but it is returned only
            // on success; any failure yields an empty string.
            if (response.IsSuccessful)
            {
                ret = response.Content;
            }
            return ret;
        }


        public static async Task<GraphQLResponse<T>> SendGraphQLMutation<T>(string mutation, Dictionary<string, object> args, string endPoint, string token)
        {
            GraphQLHttpRequest req = new GraphQLHttpRequest(mutation);

            if (args?.Count > 0)
            {
                // Builds the variables as JSON text key by key: args {id: 5, name: "x"} gives
                // {"id":5,"name":"x"}; values go through JsonConvert but keys are written raw.
                req["variables"] = "{";
                bool first = true;
                foreach (var arg in args)
                {
                    req["variables"] = $"{req["variables"]?.ToString()}{(first ? "" : ",")}\"{arg.Key}\":{JsonConvert.SerializeObject(arg.Value)}";
                    first = false;
                }
                req["variables"] = $"{req["variables"]?.ToString()}}}";
            }
            // Unlike SendGraphQLQuery, this client is built from the endpoint string and supplies
            // its own HttpClient.
            using var graphQLClient = new GraphQLHttpClient(endPoint, new NewtonsoftJsonSerializer());
            graphQLClient.HttpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
            return await graphQLClient.SendMutationAsync<T>(req);
        }

        public static async Task<string> FieldsOfType(string typeName, string endPoint, string token)
        {
            string ret = string.Empty;
            var res = (await SendGraphQLQuery<object>("{__type(name:\"" + typeName + "\"){fields{name" + Environment.NewLine + "type{kind" + Environment.NewLine + "ofType{kind}}}}}", endPoint, token)).Data as JObject;
            // Data is cast to JObject, so an unknown type leaves __type null, and then no
            // fields are listed.
            if (res?["__type"] is JObject typeObj && typeObj["fields"] is JArray fields)
            {
                // Keeps only fields whose kind, and whose single wrapped ofType kind, are not
                // OBJECT, LIST or INTERFACE, so a NON_NULL of SCALAR is kept and a NON_NULL of
                // OBJECT is skipped.
                foreach (var prop in fields)
                {
                    if (prop["type"]["kind"].ToString().ToUpper() == "OBJECT") continue;
                    if (prop["type"]["kind"].ToString().ToUpper() == "LIST") continue;
                    if (prop["type"]["kind"].ToString().ToUpper() == "INTERFACE") continue; //funziona solo per la tipologia tilladdingpriceset, non credevo fossero necessari i controlli delle interfacce
                    // HasValues is false when ofType is JSON null, which skips these checks for
                    // unwrapped types.
                    if (prop["type"]["ofType"].HasValues && (prop["type"]["ofType"]["kind"].ToString().ToUpper() == "OBJECT")) continue; //fa la stessa cosa della struttura sopra
                    if (prop["type"]["ofType"].HasValues && (prop["type"]["ofType"]["kind"].ToString().ToUpper() == "INTERFACE")) continue; //fa la stessa cosa della struttura sopra
                    if (prop["type"]["ofType"].HasValues && (prop["type"]["ofType"]["kind"].ToString().ToUpper() == "LIST")) continue; //fa la stessa cosa della struttura sopra
                    ret += prop["name"].ToString() + Environment.NewLine;
                }

            }
            return ret;
        }
    }
}
