/*
 * Provides the shared data contracts of the service: code and label pairs read from reference
 * tables, a status object that carries the outcome of database calls, and a user type that checks
 * a login against the users table. DordevioSelectionList holds a connection string, a table name
 * and two column names, builds a SELECT from them and fills a NameValueList with one item per row
 * whose label and code are both non-empty. Database failures are not thrown to the caller:
 * DordevioSelectionList and DordevioUser catch them and record them in their ServiceStatus, so
 * callers read Status after each load or login. Each load or login opens its own connection and
 * closes it in a finally block once the query has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization; // directive needed by all classes in this project

namespace DorreNor
{
    /// <summary>
    /// data contracts part
    /// </summary>
    #region
    /// <summary>
    /// retour items list for a gived field ReF table
    /// item value is the code name in a Ref table
    /// item name is the corresponding libelle la the value
    /// format  (code,libelle)
    /// </summary>
    [DataContract]
    public class NameValueItem
    {
        /// <summary>
        /// constructors part
        /// </summary>
        #region
        public NameValueItem()
        {
        }
        /// <summary>
        /// constructor parametree
        /// </summary>
        /// <param name="item_name"></param>customer display (libelle)
        /// <param name="item_value"></param>code name unique key
        public NameValueItem(string item_name, string item_value)
        {
            // Stores the label and code as given; a null passed here replaces the empty-string
            // defaults of the fields.
            m_name = item_name;
            m_value = item_value;
        }
        #endregion // constructors end
        /// <summary>
        /// members part
        /// </summary>
        #region
        protected string m_name = "";
        protected string m_value = "";
        #endregion // members end
        //Properties
        #region
        /// <summary>
        /// item name
        /// </summary>
        [DataMember]
        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }
        /// <summary>
        /// item value
        /// </summary>
        [DataMember]
        public string Value
        {
            get { return m_value; }
            set { m_value = value; }
        }
        #endregion // Properties

    }
    /// <summary>
    /// List of  NameValueItem ,with a this[string value] accessur proparety
    /// to retrieve a NameValueItem object which value =value
    /// </summary>
    public class NameValueList : List<NameValueItem>
    {
        public NameValueList() { }
        /// <summary>
        /// NameValueItem list value accessor
        /// </summary>
        public NameValueItem this[string item_value]
        {
            get
            {
                // An empty list gives null, the same result as a code that is not found.
                if (this.Count <= 0)
                    return null;
                foreach (NameValueItem item in this)
                {
                    // The comparison ignores case, so "ab" finds an item with code "AB"; when
                    // several items share a code, the first one in list order is returned.
                    if (String.Compare(item.Value, item_value, true) == 0)
                        return item;
                }
                return null;
            }
        }
        /// <summary>
        /// add a items to the List 
        /// </summary>
        /// <param name="item_name">name(libelle)</param>
        /// 
        /// <param name="item_value">value(code name referce of a database table)</param>
        public void Add(string item_name, string item_value)
        {
            // Rows without a label are dropped; an empty or null code is still added.
            if (String.IsNullOrEmpty(item_name))
                return;
            this.Add(new NameValueItem(item_name, item_value));
        }
    }
    /// <summary>
    /// Returns a list of name-value pairs read from a reference table
    /// </summary>
    public class DordevioSelectionList
    {
        /// <summary>
        /// Constructors part
        /// </summary>
        #region
        /// <summary>
        /// default constructor
        /// </summary>
        public DordevioSelectionList()
        {
        }
        /// <summary>
        /// constructor with paramaters
        /// </summary>
        /// <param name="table_name"> the name of the table to read the list from</param>
        public DordevioSelectionList(String connect_string,string table_name,string name_field_name,string value_field_name)
        {
            m_connect_string = connect_string;
            m_table_name = table_name;
            m_name_field_name = name_field_name;
            m_value_field_name = value_field_name;
        }
        #endregion
        /// <summary>
        /// members part
        /// </summary>
        #region
        protected string m_connect_string = "";
        protected string m_table_name="";
        protected string m_name_field_name = "";
        protected string m_value_field_name = "";
        /// <summary>
        /// LoadDbItems fills this list in place, clearing and reusing the same object on each load,
        /// so a reference taken earlier through Items sees the new rows.
        /// </summary>
        protected NameValueList m_items = new NameValueList();
        /// <summary>
        /// Shared by DbConnection and LoadDbItems: DbConnection records open failures here, and
        /// LoadDbItems resets it at the start of each load.
        /// </summary>
        protected ServiceStatus m_status = new ServiceStatus();
        #endregion
        /// <summary>
        /// Properties part
        /// </summary>
        #region
        [DataMember]
        public String ConnectionString
        {
            get { return m_connect_string; }
            set { m_connect_string = value; }
        }
        [DataMember]
        public String TableName
        {
            get { return m_table_name; }
            set { m_table_name = value; }
        }
        [DataMember]
        public String NameFieldName
        {
            get { return m_name_field_name; }
            set { m_name_field_name = value; }
        }
        [DataMember]
        public String ValueFieldName
        {
            get { return m_value_field_name; }
            set { m_value_field_name = value; }
        }
        [DataMember]
        public NameValueList Items
        {
            get { return m_items; }
            set { m_items = value; }
        }
        [DataMember]
        public ServiceStatus Status
        {
            get { return m_status; }
            set
            {
                // Null is ignored, so m_status can never become null and the methods can always
                // write into it.
                if (value == null)
                    return;
                m_status = value;
            }
        }
        public bool IsReadyToLoad
        {
            get
            {
                // All four settings must be non-empty before a load is tried; SqlSelectString
                // alone does not need the connection string.
                if (String.IsNullOrEmpty(m_connect_string) ||
                    String.IsNullOrEmpty(m_table_name) ||
                    String.IsNullOrEmpty(m_name_field_name) ||
                    String.IsNullOrEmpty(m_value_field_name))
                    return false;
                return true;
            }
        }
        /// <summary>
        /// connection instance object 
        /// </summary>
        internal System.Data.SqlClient.SqlConnection DbConnection
        {
            get
            {
                // Without a connection string no connection is tried, and Status is left
                // unchanged.
                if (String.IsNullOrEmpty(m_connect_string))
                    return null;
                // Each read of this property creates and opens a new connection that the caller
                // owns and must close; on failure the exception goes into Status, SQL errors kept
                // apart from others, and null is returned.
                System.Data.SqlClient.SqlConnection db_connection = new System.Data.SqlClient.SqlConnection(m_connect_string);
                try
                {
                    db_connection.Open();
                }
                catch (System.Data.SqlClient.SqlException sqlEx)
                {
                    m_status.DbSqlException = sqlEx;
                    return null;
                }
                catch (System.Exception ex)
                {
                    m_status.ApplicationException = ex;
                    return null;
                }
                return db_connection;
            }
        }
        /// <summary>
        /// SqlSelectString part
        /// </summary>
        public String SqlSelectString
        {
            get
            {
                string select_string = string.Empty;
                if (String.IsNullOrEmpty(m_table_name) ||
                    String.IsNullOrEmpty(m_name_field_name) ||
                    String.IsNullOrEmpty(m_value_field_name))
                    return "";
                // The column and table names are inserted into the text unchanged, so they may
                // hold SQL expressions or a table followed by a WHERE clause. REF_MISSION_MSS rows
                // are sorted by the code column and all others by the label column; for example,
                // MSS_LIBELLE and MSS_ORDRE give SELECT MSS_LIBELLE, MSS_ORDRE FROM
                // REF_MISSION_MSS ORDER BY MSS_ORDRE.
                if (m_table_name == "REF_MISSION_MSS")
                    select_string = "SELECT " + m_name_field_name + ", " + m_value_field_name +
                                  "  FROM " + m_table_name +
                                  "  ORDER BY " + m_value_field_name;
                else
                    select_string = "SELECT " + m_name_field_name + ", " + m_value_field_name +
                                     "  FROM " + m_table_name +
                                     "  ORDER BY " + m_name_field_name;
                return select_string;
            }
        }
        #endregion

        /// <summary>
        /// Dynamic methodes part
        /// </summary>
        #region

        /// <summary>
        ///  Data beeing excuted at the server sive ( services methode )
        /// </summary>
        /// <returns>the name value items list if => success
        /// retuirn null else</returns>
        public NameValueList LoadDbItems()
        {
            // Status is cleared first, so afterwards it describes only this load; the list is
            // emptied before any check, so every early return yields an empty list.
            m_status.Initialize();
            if ( m_items == null )
                m_items = new NameValueList();
            else
                m_items.Clear();
            // Missing settings are reported through Status.ApplicationMessage instead of an
            // exception.
            if (!IsReadyToLoad)
            {
                m_status.ApplicationMessage = "Paramètres non complets.";
                return m_items;
            }

            // The connection is opened before the text is built; if opening failed, DbConnection
            // has already filled Status and the empty list is returned.
            System.Data.SqlClient.SqlConnection db_connection = DbConnection;
            string sqlSelect = SqlSelectString;
            // check if the connection was succeded abnder then return the className list
            if (db_connection == null)
                return m_items;
            if (String.IsNullOrEmpty(sqlSelect))
            {
                // The connection opened above is closed and its pool cleared before returning,
                // because no command will take ownership of it.
                db_connection.Close();
                System.Data.SqlClient.SqlConnection.ClearPool(db_connection);
                m_status.ApplicationMessage = "Noms de la table et/ou des champs non rensiegnés.";
                return     m_items;
            }
            System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(sqlSelect, db_connection);
            // The timeout comes from DorreNorService.SqlCommandTimeout, the same value the login
            // and agence queries use.
            command.CommandTimeout = DorreNorService.SqlCommandTimeout;
            System.Data.SqlClient.SqlDataReader dataReader = null;
            string item_name = "";
            string item_value = "";
            try
            {
                // CloseConnection ties the connection to the reader, so closing the reader also
                // closes the connection.
                dataReader = command.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
                while (dataReader.Read())
                {
                    // Column 0 is the label and column 1 the code, in the order SqlSelectString
                    // lists them; both values are reset for each row so a NULL never carries over
                    // the previous row's text.
                    item_name = item_value = "";
                    if (!dataReader.IsDBNull(0))
                        item_name = dataReader.GetValue(0).ToString();
                    if (!dataReader.IsDBNull(1))
                        item_value = dataReader.GetValue(1).ToString();
                    // Rows with an empty label or code are skipped, so Items can hold fewer
                    // entries than the query returned.
                    if (!String.IsNullOrEmpty(item_name) && !String.IsNullOrEmpty(item_value))
                        m_items.Add(item_name, item_value);
                }
            }
            catch (System.Data.SqlClient.SqlException sqlEx)
            {
                // On a failure the rows read so far stay in the list and the exception is stored;
                // callers can tell an error from an empty table only through Status.
                m_status.DbSqlException = sqlEx;
                return m_items;
            }
            catch (System.Exception ex)
            {
                m_status.ApplicationException = ex;
                return m_items;
            }
            finally
            {
                // Runs on success and on both failure paths: the reader and connection are closed,
                // the command is disposed and the pool for this connection string is cleared.
                if (dataReader != null)
                    dataReader.Close();
                db_connection.Close();
                command.Dispose();
                System.Data.SqlClient.SqlConnection.ClearPool(db_connection);
            }
            // The returned list is never null and is the same object that Items returns.
            return m_items;
        }

        #endregion
    }
    /// <summary>
    /// Carries the outcome of one database operation as an SQL exception, any other exception and a
    /// message text; all three are empty after Initialize.
    /// </summary>
    [DataContract]
    public class ServiceStatus
    {
        /// <summary>
        /// constructors part
        /// </summary>
        #region
        public ServiceStatus()
        {
        }
        public ServiceStatus(System.Data.SqlClient.SqlException sql_exception,
                             System.Exception ex, string app_message)
        {
            m_sqldb_exception = sql_exception;
            m_exception = ex;
            m_app_message = app_message;
        }
        #endregion
        /// <summary>
        /// members part
        /// </summary>
        #region
        protected System.Data.SqlClient.SqlException m_sqldb_exception = null;
        protected System.Exception m_exception = null;
        protected string m_app_message = "";
        #endregion
        /// <summary>
        /// methodes
        /// </summary>
        #region
        /// <summary>
        /// methode Initialize
        /// </summary>
        public void Initialize()
        {
            m_app_message = "";
            m_exception = null;
            m_sqldb_exception = null;
        }
        #endregion
        /// <summary>
        /// properties part
        /// </summary>
        #region
        [DataMember]
        public string ApplicationMessage
        {
            get { return m_app_message; }
            set { m_app_message = value; }
        }
        [DataMember]
        public System.Data.SqlClient.SqlException DbSqlException
        {
            get { return m_sqldb_exception; }
            set { m_sqldb_exception = value; }
        }
        [DataMember]
        public System.Exception ApplicationException
        {
            get { return m_exception; }
            set { m_exception = value; }
        }
        #endregion
    }
    /// <summary>
    /// Holds login credentials and, after a successful Login, the user's id and name read from the
    /// users table.
    /// </summary>
    [DataContract]
    public class DordevioUser
    {
        public DordevioUser()
        {
        }
        public DordevioUser(string  login_name , string  password)
        {
        }
        /// <summary>
        /// members part
        /// </summary>
        #region
        internal const String user_db_table_name = "users";
        internal const String user_login_field_name = "login";
        internal const String user_password_field_name = "password";
        internal const String user_name_field_name = "name";
        internal const String user_id_field_name = "id";
        /// <summary>
        /// Written only by Login: false until a call succeeds, and reset to false at the start of
        /// every call.
        /// </summary>
        protected bool m_is_valid_login = false;
        protected string m_id = "";
        protected string m_name = "";
        protected string m_login = "";
        protected string m_password = "";
        protected ServiceStatus m_status = new ServiceStatus();
        #endregion
        /// <summary>
        /// Properties part
        /// </summary>
        #region
        /// <summary>
        /// session part
        /// </summary>
        public bool IsValidLogin
        {
            get { return m_is_valid_login; }
            private set { m_is_valid_login = value; }
        }
        [DataMember]
        public string LoginName
        {
            get { return m_login; }
            set 
            {
                // Null becomes an empty string and other values are trimmed, so " abc " is stored
                // as "abc".
                if (value == null)
                {
                    m_login = "";
                    return;
                }
                m_login = value.Trim();
            }
        }
        [DataMember]
        public string Password
        {
            get { return m_password; }
            set { m_password = value; }
        }
        [DataMember]
        public string Id
        {
            get { return m_id; }
            set {  }
        }
        [DataMember]
        public string UserName
        {
            get { return m_name; }
            set { m_name = value; }
        }
        [DataMember]
        public ServiceStatus Status
        {
            get { return m_status; }
            set
            {
                if (value == null)
                    return;
                m_status = value; 
            }
        }
        public bool IsReadyToConnect
        {
            get
            {
                // Both login and password must be non-empty; Login checks this before it opens a
                // connection.
                if (String.IsNullOrEmpty(m_login) || String.IsNullOrEmpty(m_password))
                    return false;
                return true;
            }
        }
        #endregion // Properties

        /// <summary>
        /// dynamic methodes part
        /// </summary>
        #region
        public bool Login(string str_connet_string)
        {
            // Cleared first so that any failed attempt leaves the user marked as not logged in,
            // even after an earlier success.
            m_is_valid_login = false;
            if (String.IsNullOrEmpty(str_connet_string) || !this.IsReadyToConnect)
                return false;
            System.Data.SqlClient.SqlConnection db_connection = new System.Data.SqlClient.SqlConnection(str_connet_string);
            try
            {
                // An open failure is recorded in Status and ends the call with false.
                db_connection.Open();
            }
            catch (System.Data.SqlClient.SqlException sqlEx)
            {
                m_status.DbSqlException = sqlEx;
                return false;
            }
            catch (System.Exception ex)
            {
                m_status.ApplicationException = ex;
                return false;
            }

            // Login and password are sent as parameters, and only the first matching row is read.
            System.Data.SqlClient.SqlCommand command =
                new System.Data.SqlClient.SqlCommand(
                                "SELECT name,id,password FROM users WHERE(login=@login)  AND(password=@password) ",
                                db_connection);
            command.Parameters.AddWithValue("@login", m_login);
            command.Parameters.AddWithValue("@password", m_password);
            command.CommandTimeout = DorreNorService.SqlCommandTimeout;
            System.Data.SqlClient.SqlDataReader dataReader = null;
            string db_password = "";

            try
            {
                dataReader = command.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
                // No row means no user has this login with this password.
                if (!dataReader.Read())
                {
                    m_status.ApplicationMessage = "Login introuvable.";
                    return false;
                }
                if (!dataReader.IsDBNull(2))
                    db_password = dataReader.GetValue(2).ToString();
                // The stored password is compared again in code, case-sensitively, so a row
                // returned under a case-insensitive collation is still rejected when the case
                // differs.
                if (String.Compare(db_password, m_password) != 0)
                {
                    m_status.ApplicationMessage = "Mot de passe incorrect.";
                    return false;
                }
                // A NULL id makes the login fail; a NULL name is allowed and leaves UserName as it
                // was.
                if (dataReader.IsDBNull(1))
                {
                    m_status.ApplicationMessage = "Id utilisateur introuvable.";
                    return false;
                }
                // The id is kept as text, whatever the column type.
                m_id = dataReader.GetValue(1).ToString();
                if (!dataReader.IsDBNull(0))
                    m_name = dataReader.GetString(0);
            }
            catch (System.Data.SqlClient.SqlException sqlEx)
            {
                m_status.DbSqlException = sqlEx;
                return false;
            }
            catch (System.Exception ex)
            {
                m_status.ApplicationException = ex;
                return false;
            }
            finally
            {
                // Runs on every path once the connection is open, including the early false
                // returns inside the try block.
                if (dataReader != null)
                    dataReader.Close();
                command.Dispose();
                db_connection.Dispose();
                System.Data.SqlClient.SqlConnection.ClearPool(db_connection);
            }
            // Reached only after every check has passed.
            m_is_valid_login = true;
            return true;
        }
        #endregion
    }
    #endregion
}
