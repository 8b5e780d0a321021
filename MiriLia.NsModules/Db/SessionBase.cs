/*
 * Gives every session class shared static access to one document store. The URL, database name and
 * certificate are read from and written to DocumentStoreHolder.
 */
using MiriLia.NsModules.Model;
using MiriLia.NsUtility;
using Raven.Client.Documents;
using Raven.Client.Documents.Session;
using System.Collections.Generic;

namespace MiriLia.NsModules.Db
{
    public class SessionBase : BaseLogged
    {
        /// <summary>
        /// This field is static, so a single dictionary is shared by every subclass and every
        /// instance.
        /// </summary>
        protected static Dictionary<string, int> _countParameters = new();

        protected static IDocumentStore Store
        {
            get { return DocumentStoreHolder.Store; }
        }

        /// <summary>
        /// A new options object is built on each read. It uses the current DbName and single-node
        /// transactions.
        /// </summary>
        protected static SessionOptions Options
        {
            get { return new SessionOptions { Database = DbName, TransactionMode = TransactionMode.SingleNode }; }
        }

        public static string DbUrl
        { 
            get { return DocumentStoreHolder.Url; } 
            set { DocumentStoreHolder.Url = value; }
        }

        public static string DbName
        {
            get { return DocumentStoreHolder.DbName; }
            set { DocumentStoreHolder.DbName = value; }
        }

        public static string DbCertificate
        {
            get { return DocumentStoreHolder.DbCertificate; }
            set { DocumentStoreHolder.DbCertificate = value; }
        }


    }
}
