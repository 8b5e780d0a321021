/*
 * Stores notification entries in RavenDB and reads them back by date range, newest first. Each
 * call opens its own session on the shared store against the database named by SessionBase.DbName.
 * AddNotification lets exceptions reach the caller, while GetAll logs them and returns an empty
 * list.
 */
using MiriLia.NsUtility;
using Raven.Client.Documents.Session;
using Raven.Client.Exceptions.Documents;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiriLia.NsModules.Db
{
    public class Notifications : BaseLogged
    {
        private static Raven.Client.Documents.IDocumentStore Store => DocumentStoreHolder.Store;
        /// <summary>
        /// Builds a new options object on each access, using single-node transactions.
        /// </summary>
        private static Raven.Client.Documents.Session.SessionOptions Options => new Raven.Client.Documents.Session.SessionOptions
        {
            Database = SessionBase.DbName,
            TransactionMode = Raven.Client.Documents.Session.TransactionMode.SingleNode
        };

        public static void AddNotification(NotificationEntry notification)
        {
            using (var session = Store.OpenSession(Options))
            {
                // The id prefix is the Type value's name followed by "/", and the server completes
                // the id.
                var collection = $"{notification.Type}/";
                session.Store(notification, collection);

                session.SaveChanges();
            }
        }

        public static IEnumerable<NotificationEntry> GetAll(DateTime? start = null, DateTime? end = null)
        {
            var toRet = new List<NotificationEntry>();
            try
            {
                // Missing bounds default to "from the earliest date up to now", and both ends are
                // inclusive.
                end = end ?? DateTime.Now;
                start = start ?? DateTime.MinValue;

                using (var session = Store.OpenSession(Options))
                {
                    toRet = session
                            .Query<NotificationEntry>()
                                .Where(x => x.Date >= start && x.Date <= end)
                                .OrderByDescending(x => x.Date)
                            .ToList();
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return toRet;
        }
    }
    public class NotificationEntry : NsUtility.ViewModelBase
    {
        public NotificationEntry(string message, DateTime date, NotificationType type)
        {
            Message = message;
            Date = date;
            Type = type;
        }
        public string Message { get; set; }
        public DateTime Date { get; set; }
        public NotificationType Type { get; set; }
    }
}
