using System;
using System.Configuration;
using System.Data;
using System.Web;
using System.Web.SessionState;

using Zalneza.Common.Utils;

namespace Zalneza.Common.WebAppFramework
{
    /// <summary>
    /// Do NOT instantiate this class unless you really know what you're doing. 
    /// The lifetime of this class is bound to the lifetime of the http request in
    /// which it's first used. MAKE SURE YOU HAVE AN ESTABLISHED HTTPCONTEXT BEFORE 
    /// INSTANTIATING THIS CLASS! The constructor takes a valid connection already 
    /// established by the caller. There are no provisions in this constructor to 
    /// validate the connection so if it's invalid you will certainly cause serious errors.
    /// </summary>
    public class DatabaseRecentJournal : IRecentJournal
    {
        /// <summary>
        /// Zero means no signed-in user was found in the session; both public methods do nothing
        /// while it is zero.
        /// </summary>
        private ulong UserId;
        private IDbConnection ADataView;
        private HttpRequest Request;
        private HttpSessionState Session;

        public DatabaseRecentJournal(IDbConnection AnIDbConnection)
        {
            ADataView = AnIDbConnection;

            Initialize();
        }

        private void Initialize()
        {
            try
            {
                // HttpContext.Current is null outside a request, which gives a
                // NullReferenceException rather than the HttpException caught below.
                this.Request = HttpContext.Current.ApplicationInstance.Request;
                this.Session = HttpContext.Current.ApplicationInstance.Session;
            }
            catch (HttpException)
            {
                throw new HttpException("Problem initializing the DatabaseRecentJournal class. Unable to access the http request and/or session object from the current http context.");
            }

            // The session key is read from the "session.userid.store" app setting, so it must
            // match whatever key the sign-in code uses.
            object StoredUserId = Session[ConfigurationManager.AppSettings["session.userid.store"]];
            // The session value may be stored as any type, so it is turned to text and parsed; a
            // non-numeric or negative value makes ulong.Parse throw here, out of the constructor.
            UserId = StoredUserId != null ? ulong.Parse(StoredUserId.ToString()) : 0;
        }

        /// <summary>
        /// Posts a recent.
        /// </summary>
        /// <param name="Namespace">Must provide a namespace. Typically this is the name of 
        /// the application, but any namespace that makes sense for as long as the 
        /// application is expected to post recents there will do.</param>
        /// <param name="Narrative">The narrative to be associated with this post. Typically,
        /// this would be self explanatory.</param>
        /// <param name="DataType">A name that identifies the class of data you are attempting
        /// to recent. COntacts, Leads, Stages, Products, etc.</param>
        /// <param name="Page">The page name of the resource that holds the instance of data
        /// being recently.</param>
        /// <param name="Identities">Any integer identity for the data being recenting that 
        /// should be used to track the data.</param>
        /// <returns>True, if succcessful/. Otherwise false.</returns>
        public bool PostRecent(string Namespace, string Narrative, string DataType, string Page,
            params object [] Identities)
        {
            bool Result = false;

            // Any missing argument, no signed-in user (UserId of zero), or no identities makes
            // this return false without touching the database.
            if (ADataView != null && UserId > 0 && !string.IsNullOrEmpty(Namespace) 
                && !string.IsNullOrEmpty(Narrative) && !string.IsNullOrEmpty(DataType) 
                && !string.IsNullOrEmpty(Page) && Identities.Length > 0)
            {
                IDbCommand Command = ADataView.CreateCommand();
                Command.CommandType = CommandType.StoredProcedure;
                Command.CommandText = "SP_Post_Recent";

                Command.AttachParam("UserId", UserId, DbType.UInt64);
                Command.AttachParam("Namespace", Namespace, DbType.String);
                Command.AttachParam("Narrative", Narrative, DbType.String);
                Command.AttachParam("DataType", DataType, DbType.String);
                Command.AttachParam("Page", Page, DbType.String);
                
                // Only the first four identities are sent; any beyond the fourth are ignored. With
                // three values, Identity, SecondIdentity and ThirdIdentity are attached and
                // FourthIdentity is left out, so the procedure must accept the later ones as
                // optional.
                if (Identities.Length > 0)
                {
                    // Identities are sent as strings whatever their runtime type, so the procedure
                    // receives, for example, 42 as "42".
                    Command.AttachParam("Identity", Identities[0], DbType.String);
                }
                
                if (Identities.Length > 1)
                {
                    Command.AttachParam("SecondIdentity", Identities[1], DbType.String);
                }
                
                if (Identities.Length > 2)
                {
                    Command.AttachParam("ThirdIdentity", Identities[2], DbType.String);
                }

                if (Identities.Length > 3)
                {
                    Command.AttachParam("FourthIdentity", Identities[3], DbType.String);
                }

                // Database errors are swallowed and reported only through the false return value,
                // so callers cannot tell a failed write from skipped input.
                try
                {
                    Command.ExecuteNonQuery();
                    Result = true;
                }
                catch (Exception)
                {
                    Result = false;
                }
                finally
                {
                    // The command is disposed here, but the connection is not; it belongs to the
                    // caller.
                    Command?.Dispose();
                }
            }

            return Result;
        }

        /// <summary>
        /// Removes a recently visited entry from the database. Useful for when the underlying
        /// data has been deleted or is no longer needed by the user.
        /// </summary>
        /// <param name="Namespace">Must provide a namespace. Typically this is the name of 
        /// the application, but any namespace that makes sense for as long as the 
        /// application is expected to post recents there will do.</param>
        /// <param name="DataType">A name that identifies the class of data you are attempting
        /// to recent. COntacts, Leads, Stages, Products, etc.</param>
        /// <param name="Identities">Any integer identity for the data being recenting that 
        /// should be used to track the data.</param>
        public void DiscardRecent(string Namespace, string DataType, 
            params object [] Identities)
        {
            // Unlike posting, discarding needs no narrative or page.
            if (ADataView != null && UserId > 0 && !string.IsNullOrEmpty(Namespace) 
                && !string.IsNullOrEmpty(DataType) && Identities.Length > 0)
            {
                IDbCommand Command = ADataView.CreateCommand();
                Command.CommandType = CommandType.StoredProcedure;
                Command.CommandText = "SP_Discard_Recent";

                // Only the signed-in user's own entries are matched, by namespace, data type and
                // identities.
                Command.AttachParam("UserId", UserId, DbType.UInt64);
                Command.AttachParam("Namespace", Namespace, DbType.String);
                Command.AttachParam("DataType", DataType, DbType.String);
                if (Identities.Length > 0)
                {
                    Command.AttachParam("Identity", Identities[0], DbType.String);
                }
                if (Identities.Length > 1)
                {
                    Command.AttachParam("SecondIdentity", Identities[1], DbType.String);
                }
                if (Identities.Length > 2)
                {
                    Command.AttachParam("ThirdIdentity", Identities[2], DbType.String);
                }
                if (Identities.Length > 3)
                {
                    Command.AttachParam("FourthIdentity", Identities[3], DbType.String);
                }

                // Failures are swallowed and the method returns nothing, so a caller has no way to
                // learn whether the entry was removed.
                try
                {
                    Command.ExecuteNonQuery();
                }
                catch (Exception)
                {
                }
                finally
                {
                    Command?.Dispose();
                }
            }
        }
    }
}
