/*
 * Carries login settings as a data contract and provides a session that logs a user in and reports
 * the current web session id. When no HTTP session can be read, the session falls back to the last
 * id it saw or to one set through LocalSession_id.
 */
using System;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Web;

using CanevasImportExport;

namespace DorreNor
{
    /// <summary>
    /// Holds a login name, password and database connection string, each exposed as its own
    /// read/write contract property.
    /// </summary>
    [DataContract]
    public class DordevioLoginSettings
    {
        protected string m_user_login_name = "";
        protected string m_user_password = "";
        protected string m_db_connet_string = "";

        public DordevioLoginSettings() {}
        public DordevioLoginSettings(string login_name, string password, string connet_string) 
        {
        }

        [DataMember]
        public string LoginName { get { return m_user_login_name; } set { m_user_login_name = value; } }
        [DataMember]
        public string Password { get { return m_user_password; } set { m_user_password = value; } }
        [DataMember]
        public string DbConnetString { get { return m_db_connet_string; } set { m_db_connet_string = value; } }
    }

    [DataContract]
    public class DordevioSession
    {
        // internal members
        protected DordevioUser m_user = new DordevioUser();
        protected string m_local_session_id = "";
        protected ServiceStatus m_status = new ServiceStatus();

        // Static members
        internal const string SESSION_ID_VAR_NAME = "session_id";

        // Constructors
        public DordevioSession() {}
        /// <summary>
        /// Sets the user's login name and password before calling Login, which receives only the
        /// connection string.
        /// </summary>
        public DordevioSession(string login_name, string password, string str_connect_string)
        {
            m_user.LoginName = login_name;
            m_user.Password = password;
            m_user.Login(str_connect_string);
        }

        // Properties
        [DataMember]
        public DordevioUser User { get { if (m_user == null) m_user = new DordevioUser(); return m_user; } set { if (value == null) return; m_user = value; } }

        [DataMember]
        public string SessionId 
        { 
            // Reads the ASP.NET session id and caches it in m_local_session_id. If
            // HttpContext.Current or its Session is missing, the access throws and the cached
            // value is returned instead; that value is "" until a read succeeds or LocalSession_id
            // is set.
            get 
            { 
                string str_session_id = ""; 
                try
                {
                    str_session_id = HttpContext.Current.Session.SessionID;
                    m_local_session_id = str_session_id; 
                }
                catch (System.Exception)
                {
                    return m_local_session_id;
                }
                return str_session_id; 
            }
            // The setter discards its value, so a deserialized SessionId is not kept;
            // LocalSession_id is the settable counterpart.
            set { } // Not settable 
        }

        public string LocalSession_id { get { return m_local_session_id; } set { m_local_session_id = value; } }
    }
}
