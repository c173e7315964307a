/*
 * Holds the service settings for one request: a bidirectional connection with server and client
 * connection strings, a source filter, the user login and the agence id. The two data-set
 * properties turn the filter's SELECT text into a DataSet read through the server side of the
 * connection, then copy the captions of the filter fields onto matching columns.
 * GetAgenceIDByUserLogin looks up a user's agence number and returns "0" for missing input or any
 * failure, and UpdateAgenceID stores that result using the server connection string.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.ComponentModel; // directive needed by all classes in this project
namespace DorreNor
{
    /// <summary>
    /// DorreNorService settings class
    /// </summary>
    #region
    [DataContract]
    public class DorreNorSvcSettings
    {

        /// <summary>
        /// constructors part
        /// </summary>
        #region
        public DorreNorSvcSettings()
        {
        }
        /// <summary>
        /// Writes into the connection object created by the field initializer, which already exists
        /// when the constructor body runs.
        /// </summary>
        public DorreNorSvcSettings(string src_connet_string, string dest_connect_string)
        {
            m_db_connection.ServerConnectionString = src_connet_string;
            m_db_connection.ClientConnectionString = dest_connect_string;
        }
        #endregion

        protected BidirectionalDbConnetion m_db_connection = new BidirectionalDbConnetion();
        protected DordevioFilterTable m_source_filter = new DordevioFilterTable();
        protected string m_user_login = "";
        protected string m_agence_id = "0";
        /// <summary>
        /// properties part
        /// </summary>
        #region
        [DataMember]
        public string UserFullLoginName
        {
            get { return m_user_login; }
            set { m_user_login = value; }
        }
        [DataMember]
        public string AgenceID
        {
            get { return m_agence_id; }
            set
            {
                m_agence_id = value;
            }
        }
        [DataMember]
        public BidirectionalDbConnetion BirectionalConnection 
        {
            get { return m_db_connection; }
            set { m_db_connection = value; }
        }
        [DataMember]
        public DordevioFilterTable SourceFilter
        {
            get { return m_source_filter; }
            set { m_source_filter = value; }
        }
        /// <summary>
        /// Each read runs a new query; null means a missing connection or filter, or an empty
        /// SELECT text.
        /// </summary>
        public DataSet SourceDataSet
        {
            get
            {
                if (m_db_connection == null || m_source_filter == null)
                    return null; 
                string select_string = m_source_filter.SqlSelectString;
                if (String.IsNullOrEmpty(select_string))
                    return null;
                DataSet ds = m_db_connection.GetServerDataSet(select_string);
                AssignFieldCaptions(ds);
                return ds;
            }
        }
        public DataSet SourceViewDataSet
        { 
            get 
            {
                if (m_db_connection == null || m_source_filter == null)
                    return null;
                string select_view_string = m_source_filter.SqlSelectViewString;
                if (String.IsNullOrEmpty(select_view_string))
                    return null;
                DataSet ds = m_db_connection.GetServerDataSet(select_view_string);
                AssignFieldCaptions(ds);
                return ds;
            }
        }

        /// <summary>
        /// Only the first table gets captions. Each column takes the caption of the first filter
        /// field whose name matches it ignoring case, so a field named Ville labels a column ville;
        /// the RGE_FLAG_EXTRAIT field never supplies one.
        /// </summary>
        protected void AssignFieldCaptions(DataSet data_set)
        {
            if (data_set == null || 
                data_set.Tables == null || 
                data_set.Tables.Count <=0 || 
                data_set.Tables[0].Columns == null ||
                m_source_filter == null ||
                m_source_filter.FilterFields == null)
                return;

            foreach (DataColumn dc in data_set.Tables[0].Columns)
            {
                foreach(DordevioFilterField  field in m_source_filter.FilterFields)
                {
                    if (field.FieldName == CanevasImportExport.ImportRG_enum.FieldName(CanevasImportExport.Import_rg_field_names.RGE_FLAG_EXTRAIT))
                        continue;

                    if (String.Compare(field.FieldName, dc.ColumnName, true) == 0)
                    {
                        dc.Caption = field.Caption;
                        break;
                    }
                }
            }
        }
        #endregion
        
        /// <summary>
        /// methodes
        /// </summary>
        #region
        public string UpdateAgenceID()
        { 
             // The stored id is replaced even when the lookup yields "0".
             m_agence_id = GetAgenceIDByUserLogin(this.BirectionalConnection.ServerConnectionString,               m_user_login);
             return this.AgenceID;
        }

        /// <summary>
        /// static functions part
        /// </summary>
        #region
        
         
        /// <summary>
        /// static function GetAgenceIDByUserLogin
        /// </summary>
        /// <param name="connect_string"></param>
        /// <param name="user_full_login_name"></param>
        /// <returns>codeagence of  the user referenced by user_full_login_name parameter
        /// else "0"
        /// </returns>
        public static string GetAgenceIDByUserLogin(string connect_string, string user_full_login_name)
        {
            // Returns "0" when an input is missing, the connection cannot open, no row is found,
            // the value is NULL or the query fails; otherwise it returns the NUMUNITE text of one
            // matching row.
            if (String.IsNullOrEmpty(connect_string) ||
                String.IsNullOrEmpty(user_full_login_name))
                return "0";
            string ret_val="0";
            // TOP 1 has no ORDER BY, so when several rows match, which one is returned is not
            // fixed.
            string sqlSelect = "SELECT TOP 1  NUMUNITE  FROM V_UserLogin_info_qry" +
                 " WHERE( login_full_name=@login_full_name);";
            System.Data.SqlClient.SqlConnection db_connection = new System.Data.SqlClient.SqlConnection(connect_string);
            try
            {
                db_connection.Open();
            }
            catch (Exception )
            {
                return "0";
            }
            System.Data.SqlClient.SqlCommand command =
                        new System.Data.SqlClient.SqlCommand(sqlSelect, db_connection);
            command.Parameters.AddWithValue("@login_full_name", user_full_login_name);
            command.CommandTimeout = DorreNorService.SqlCommandTimeout;
            System.Data.SqlClient.SqlDataReader dataReader = null;
            try
            {
                dataReader = command.ExecuteReader(System.Data.CommandBehavior.CloseConnection);

                if (dataReader.Read())
                {
                    // GetString needs a string column; if the read throws, the catch returns the
                    // "0" still held in ret_val.
                    if (!dataReader.IsDBNull(0))
                         ret_val = dataReader.GetString(0);
                }
            }
            catch (Exception )
            {
                return ret_val;
            }
            finally
            {
                if (dataReader != null)
                    dataReader.Close();
                command.Dispose();
                db_connection.Dispose();
                System.Data.SqlClient.SqlConnection.ClearPool(db_connection);
            }
        
            return ret_val;
        }
        #endregion

        #endregion
    
    }
    #endregion
}
