// In-process stand-in for the RavenDB 5 client: namespaces the library imports that need no members here.
namespace Raven { internal static class NamespaceMarker { } }
namespace Raven.Client { internal static class NamespaceMarker { } }
namespace Raven.Client.Documents.Attachments { internal static class NamespaceMarker { } }
namespace Raven.Client.Documents.BulkInsert { internal static class NamespaceMarker { } }
namespace Raven.Client.Documents.Commands.Batches { internal static class NamespaceMarker { } }
namespace Raven.Client.Documents.Commands { internal static class NamespaceMarker { } }
namespace Raven.Client.Documents.Indexes.Spatial { internal static class NamespaceMarker { } }
namespace Raven.Client.Documents.Indexes { internal static class NamespaceMarker { } }
namespace Raven.Client.Documents.Linq { internal static class NamespaceMarker { } }
namespace Raven.Client.Documents.Operations.ConnectionStrings { internal static class NamespaceMarker { } }
namespace Raven.Client.Documents.Queries.Timings { internal static class NamespaceMarker { } }
namespace Raven.Client.Documents.Smuggler { internal static class NamespaceMarker { } }
namespace Raven.Client.Documents.Subscriptions { internal static class NamespaceMarker { } }
namespace Raven.Client.Exceptions.Documents.Compilation { internal static class NamespaceMarker { } }
namespace Raven.Client.Exceptions.Documents { internal static class NamespaceMarker { } }
namespace Raven.Client.Exceptions.TimeSeries { internal static class NamespaceMarker { } }
namespace Raven.Client.Extensions { internal static class NamespaceMarker { } }
namespace Raven.Client.Json { internal static class NamespaceMarker { } }
namespace Raven.Client.ServerWide { internal static class NamespaceMarker { } }
namespace Raven.Client.Util { internal static class NamespaceMarker { } }
namespace Sparrow.Json.Parsing { internal static class NamespaceMarker { } }
namespace Sparrow.Json { internal static class NamespaceMarker { } }
namespace Sparrow { internal static class NamespaceMarker { } }
namespace Raven.Client.Exceptions
{
    /// <summary>Raised when a stored document changed since this session loaded it.</summary>
    public class ConcurrencyException : Exception { public ConcurrencyException(string m) : base(m) { } }
}
