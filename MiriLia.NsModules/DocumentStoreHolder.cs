/*
 * Provides the RavenDB document store. Store builds its instance lazily from the static Url,
 * DbName and DbCertificate on first access and then keeps that instance. Those three values must
 * therefore be assigned before Store is first read, and later changes do not reach it.
 * CreateStore(url, certificate) instead returns a new store on each call, without selecting a
 * database.
 */
using Raven.Client.Documents;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Raven.Client.Http;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json;
using Raven.Client.Documents.Conventions;

namespace MiriLia.NsModules
{
    public class DocumentStoreHolder
    {
        private static Lazy<IDocumentStore> store = new Lazy<IDocumentStore>(CreateStore);

        public static IDocumentStore Store => store.Value;

        public static string Url { get; set; }
        public static string DbName { get; set; }
        public static string DbCertificate { get; set; }

        public static IDocumentStore CreateStore(string url, string certificate = null)
        {
            // The handler is added to RequestExecutor's static callback and accepts a server
            // certificate only when validation reported no SSL policy errors.
            RequestExecutor.RemoteCertificateValidationCallback += (sender, c, chain, policyErrors) =>
            {
                return policyErrors == SslPolicyErrors.None;
            };

            // The certificate argument is a file path loaded into an X509Certificate2; a null or
            // empty value means no client certificate is used.
            var s = new DocumentStore
            {
                Urls = new[] { url },
                Conventions = { MaxNumberOfRequestsPerSession = 100, UseOptimisticConcurrency = true },
                Certificate = String.IsNullOrEmpty(certificate) ? null : new X509Certificate2(certificate)
            };

            return s.Initialize();
        }

        private static IDocumentStore CreateStore()
        {
            RequestExecutor.RemoteCertificateValidationCallback += (sender, certificate, chain, policyErrors) =>
            {
                return policyErrors == SslPolicyErrors.None;
            };
            var store = new DocumentStore
            {
                Urls = new[] { Url },
                Conventions = { MaxNumberOfRequestsPerSession = 100, UseOptimisticConcurrency = true },
                Database = DbName,
                Certificate = String.IsNullOrEmpty(DbCertificate) ? null : new X509Certificate2(DbCertificate)
            };

            return store.Initialize();
        }
    
    }
}
