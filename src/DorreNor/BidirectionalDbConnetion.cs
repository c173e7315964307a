/*
 * Holds the source and destination SQL Server connection strings, plus a third one for lists, as a
 * serialisable data contract, and opens connections or fills DataSets with them. Every failure is
 * stored on a ServiceStatus before it is rethrown, so callers can catch the exception and still
 * read it from the status. GetDataset closes and disposes the connection once the fill ends, so
 * each query runs on a fresh connection. A connection returned by OpenServerDbConnetion or
 * OpenClientDbConnetion stays open, and the caller must close it.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.Serialization;

namespace DorreNor
{
    [DataContract]
    public class BidirectionalDbConnetion
    {
        /// <summary>
        /// Every instance method passes this status to the static helpers, so failures from any of
        /// them are recorded on this one object.
        /// </summary>
        protected ServiceStatus m_status = new ServiceStatus();

        /// <summary>
        /// An empty default makes OpenSqlConnection return null instead of creating a connection
        /// while no string has been set.
        /// </summary>
        protected string m_src_connect_string = "";

        protected string m_dest_connet_string = "";

        protected string m_lists_connect_string = "";

        public BidirectionalDbConnetion()
        {
        }

        [OnDeserializing]
        void OnDeserializing(StreamingContext context)
        {
            // Deserialisation skips the initialisers: a message without a status still gets one.
            m_status = new ServiceStatus();
        }

        /// <summary>
        /// The lists connection string stays empty with this constructor.
        /// </summary>
        public BidirectionalDbConnetion(string src_connect_string, string dest_connect_string)
        {
            ServerConnectionString = src_connect_string;
            ClientConnectionString = dest_connect_string;
        }

        [DataMember]
        public string ServerConnectionString
        {
            get { return m_src_connect_string; }
            set { m_src_connect_string = value; }
        }
        [DataMember]
        public string ClientConnectionString
        {
            get { return m_dest_connet_string; }
            set { m_dest_connet_string = value; }
        }
        [DataMember]
        public string DataListsConnectionString
        {
            get { return m_lists_connect_string; }
            set { m_lists_connect_string = value; }
        }
        [DataMember]
        public ServiceStatus Status
        {
            get { return m_status; }
            set
            {
                // A null is ignored so that m_status is never null and the instance methods can
                // write to it without checks.
                if (value == null)
                {
                    return;
                }
                m_status = value;
            }
        }

        public SqlConnection OpenServerDbConnetion()
        {
            LogManager.Debug("BidirectionalDbConnetion_OpenServerDbConnetion_Begin");
            SqlConnection conn = OpenSqlConnection(m_src_connect_string, m_status);
            // The connection can only be null here when the connection string is empty, because a
            // failure to open throws instead, so this message reports a missing configuration.
            if(conn == null)
            {
                m_status.ApplicationMessage = "Echec à l'ouverture de la connexion source.";
            }
            LogManager.Debug("BidirectionalDbConnetion_OpenServerDbConnetion_End");
            return conn;
        }

        public SqlConnection OpenClientDbConnetion()
        {
            LogManager.Debug("BidirectionalDbConnetion_OpenClientDbConnetion_Begin");
            SqlConnection conn = OpenSqlConnection(m_dest_connet_string, m_status);
            if (conn == null)
            {
                m_status.ApplicationMessage = "Echec à l'ouverture de la connexion destination.";
            }
            LogManager.Debug("BidirectionalDbConnetion_OpenClientDbConnetion_End");
            return conn;
        }

        public DataSet GetServerDataSet(string str_sql_command)
        {
            // Each call opens a new connection, and GetDataset closes it again. The result is null
            // when the command is empty.
            return GetDataset(ServerConnectionString, str_sql_command, m_status);
        }

        public DataSet GetClientDataSet(string str_sql_command)
        {
            return GetDataset(ClientConnectionString, str_sql_command, m_status);
        }

        public static SqlConnection OpenSqlConnection(string str_connect_string, ServiceStatus status)
        {
            LogManager.Debug("BidirectionalDbConnetion_OpenSqlConnection_Begin");
            // The status is not touched here, and callers get null for a missing string.
            if (string.IsNullOrEmpty(str_connect_string))
            {
                return null;
            }
            SqlConnection conn = new SqlConnection(str_connect_string);
            try
            {
                conn.Open();
            }
            catch (SqlException sqlEx)
            {
                // The status is optional, and the exception is rethrown either way.
                if (status != null)
                {
                    status.DbSqlException = sqlEx;
                }
                throw;
            }
            catch (Exception ex)
            {
                if (status != null)
                {
                    status.ApplicationException = ex;
                }
                throw;
            }
            LogManager.Debug("BidirectionalDbConnetion_OpenSqlConnection_End");
            return conn;
        }
        public static DataSet GetDataset(SqlConnection conn, string str_select_cmd, ServiceStatus status)
        {
            if (conn == null || string.IsNullOrEmpty(str_select_cmd))
            {
                return null;
            }
            SqlCommand select_cmd = new SqlCommand(str_select_cmd, conn);
            // Every query uses the shared timeout setting from DorreNorService.
            select_cmd.CommandTimeout = DorreNorService.SqlCommandTimeout;
            SqlDataAdapter adapter = new SqlDataAdapter(select_cmd);
            DataSet ds = new DataSet();
            try
            {
                adapter.Fill(ds);
            }
            catch (SqlException sqlEx)
            {
                if (status != null)
                {
                    status.DbSqlException = sqlEx;
                }
                throw;
            }
            catch (Exception ex)
            {
                if (status != null)
                {
                    status.ApplicationException = ex;
                }
                throw;
            }
            finally
            {
                // These run on success and on failure. Clearing the pool drops the pooled physical
                // connections for this connection string, and the conn passed in cannot be used
                // after this.
                conn.Close();
                adapter.Dispose();
                SqlConnection.ClearPool(conn);
                conn.Dispose();
            }
            return ds;
        }

        public static DataSet GetDataset(string str_connect_string, string str_select_cmd, ServiceStatus status)
        {
            // The command is checked before a connection is opened, because the other overload
            // returns null for an empty command without closing the connection it was given.
            if (string.IsNullOrEmpty(str_select_cmd))
            {
                return null;
            }
            // When the connection string is empty, OpenSqlConnection returns null and the inner
            // overload then returns null as well.
            return GetDataset(OpenSqlConnection(str_connect_string, status), str_select_cmd, status);
        }

    }
}
