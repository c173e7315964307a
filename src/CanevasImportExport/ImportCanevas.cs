/*
 * Imports canevas records as a tree of table copies and deletes canevas from the destination
 * database. Building the single instance asks ImportRG_enum for the child tables of the
 * general-information table. It then adds one ImportDataItem per child table, recursing into each
 * child's own children. Assigning SqlFilterCondition on the root pushes the same condition to
 * every node, so the whole tree selects one canevas set. BulkCopy copies the root first, then each
 * level of children, handing down the canevas id and user name and raising a progress event per
 * node. The delete methods read the root selection and call a stored procedure once per canevas
 * id.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using DorreNor;

namespace CanevasImportExport
{
    public class ImportCanevas : ImportDataItem
    {
        public event EventHandler onRefreshProgressBar;
        /// <summary>
        /// Raised with a null sender after the root is copied and again after each child subtree
        /// finishes copying.
        /// </summary>
        public event EventHandler onRefreshProgressBarByCanevas;
        /// <summary>
        /// Stored procedure run by DeleteDestinationCanevas with the canevas id as its only
        /// parameter.
        /// </summary>
        public const string DeleteRGStoredProcedureName = "dbo.P_rapsosp_delete_canevas";
       
        /// <summary>
        /// Singleton for import canevas
        /// </summary>
        private static ImportCanevas m_instance;
        /// <summary>
        /// Created on first read with the parameterless constructor, so the child tree is built
        /// once and later filters only replace the condition on existing nodes.
        /// </summary>
        public static ImportCanevas Instance
        {
            get
            {
                if (m_instance == null)
                    m_instance = new ImportCanevas();
                return m_instance;
            }
        }


        /// <summary>
        /// Writes the name on the root, then the private overload walks every descendant
        /// depth-first.
        /// </summary>
        public void SetDordevioName(string dordevioName)
        {
            this.dordevioName = dordevioName;
            SetDordevioName(dordevioName, this.Children);
        }
        private void SetDordevioName(string dordevioName, ImportDataItemList importDataItemList)
        {
            // A null or empty child list ends the recursion for that branch.
            if (importDataItemList != null && importDataItemList.Count > 0)
            {
                foreach (ImportDataItem item in importDataItemList)
                {
                    item.dordevioName = dordevioName;
                    SetDordevioName(dordevioName, item.Children);
                }
            }
        }
        private ImportCanevas()
        {
            init_instance();
        }

        /// <summary>
        /// The filter is set before init_instance, so UpdateFilter finds no children yet, and
        /// AddChildItems reads this value and passes it to each child it creates.
        /// </summary>
        private ImportCanevas(string str_sql_filter)
        {
            SqlFilterCondition = str_sql_filter;
            init_instance();
        }

        /// <summary>
        /// The root table name and the alias rg set here are what SqlSelectString and each child's
        /// INNER JOIN refer to, so they must be set before AddChildItems runs.
        /// </summary>
        private void init_instance()
        {
            m_destination_table_name = "T_RENSEIGNEMENTS_GENERAUX_RGE";
            m_src_table_expression = "T_RENSEIGNEMENTS_GENERAUX_RGE As rg ";

            FieldNames = "*";
            AddChildItems(this);
        }

        public override string SqlSelectString
        {
            get
            {
                // The select list comes from SqlFieldNames with the rg alias, so for the root
                // table OLD_ID columns are kept.
                string str_field_names = SqlFieldNames(m_destination_table_name, "rg");

                // SET DATEFORMAT ymd makes date strings in the filter parse as year-month-day, and
                // the filter is wrapped as WHERE(...) so an OR inside it cannot escape.
                return "SET DATEFORMAT ymd; SELECT "
                    + str_field_names
                    + " FROM " + m_src_table_expression
                    + " WHERE(" + m_filter_condition + ")";
            }
        }

        /// <summary>
        /// Each descendant receives the root's condition, not its parent's, so the whole tree
        /// shares one filter.
        /// </summary>
        private void UpdateFilter(ImportDataItem root_item)
        {
            if (root_item == null ||
                root_item.Children == null ||
                root_item.Children.Count <= 0)
                return;

            foreach (ImportDataItem child in root_item.Children)
            {
                child.SqlFilterCondition = this.SqlFilterCondition;
                UpdateFilter(child);
            }
        }

        public override string SqlFilterCondition
        {
            get
            {
                return base.SqlFilterCondition;
            }
            set
            {
                // Assigning the condition here immediately rewrites it on every node already in
                // the child tree.
                base.SqlFilterCondition = value;
                UpdateFilter(this);
            }
        }

        /// <summary>
        /// Construit la liste des noms des colonnes
        /// </summary>
        /// <param name="table_alias"></param>
        /// <returns></returns>
        private string SqlFieldNames(string table_name, string table_alias)
        {
            // Columns containing OLD_ID are dropped for any table except the root. For a child
            // table with columns A, OLD_ID_X, B and alias item, the result is "item.A, item.B": no
            // comma is added before OLD_ID_X, which is then skipped, and B gets the comma.
            List<string> columnNames = ImportRG_enum.TableColumnNames(table_name);

            string sql = "";
            string prefix = string.IsNullOrEmpty(table_alias) ? "" : table_alias + ".";
            foreach (string colName in columnNames)
            {
                if (sql.Length > 0)
                {
                    if (!colName.Contains("OLD_ID") || table_name == Import_canevas_table_names.T_RENSEIGNEMENTS_GENERAUX_RGE.ToString())
                    {
                        sql += ", ";
                    }
                }
                if (colName.Contains("OLD_ID") &&
                    table_name != Import_canevas_table_names.T_RENSEIGNEMENTS_GENERAUX_RGE.ToString())
                {
                    continue;
                }

                sql += prefix + colName;
            }

            return sql;

        }

        /// <summary>
        /// Explore récursivement l'arborescence des tables.
        /// </summary>
        /// <param name="parent"></param>
        private void AddChildItems(ImportDataItem parent)
        {
            if (parent == null) return;
            // The recursion stops at tables for which ImportRG_enum reports no children.
            List<string> childTableNames = ImportRG_enum.ChildTableNames(parent.DestinationTableName);
            // The root's current condition is read once per call and given to every child built in
            // this pass.
            string filter = SqlFilterCondition;
            if (childTableNames == null || childTableNames.Count <= 0)
                return;
            foreach (string table_name in childTableNames)
            {
                // Each child reads its table as alias item, joined to the root table as rg on
                // CANEVAS_ID, so a filter written against rg also limits the child rows.
                ImportDataItem item = new ImportDataItem(
                    parent,
                    table_name,
                    table_name + " AS item INNER JOIN " +
                        ImportRG_enum.TableName(Import_canevas_table_names.T_RENSEIGNEMENTS_GENERAUX_RGE)
                        + " AS rg on rg.CANEVAS_ID = item.CANEVAS_ID ",
                    SqlFieldNames(table_name, "item"),
                    filter);
                parent.Children.Add(item);
                AddChildItems(item);
            }
        }

        /// <summary>
        /// Copies all children of one node as a single list and then recurses into each child. It
        /// returns false at the first failure, and a node with no children counts as success.
        /// </summary>
        private bool BulkCopyChildTree(ImportDataItem item)
        {
            if (item == null || item.Children == null || item.Children.Count <= 0)
                return true;

            foreach (ImportDataItem child in item.Children)
            {
                // The canevas id and user name must be copied down before the list copy, because
                // each level gets them only from its parent.
                child.m_canevasId = item.m_canevasId;
                child.m_userName = item.m_userName;
            }

            if (!item.Children.BulkCopy())
                return false;

            foreach (ImportDataItem child in item.Children)
            {
                if (!BulkCopyChildTree(child))
                    return false;

                // Fires once per child, after that child's whole subtree has been copied.
                if (onRefreshProgressBarByCanevas != null)
                    onRefreshProgressBarByCanevas(null, new EventArgs());
            }

            return true;
        }

        /// <summary>
        /// Copies the root table through the base class, then copies its direct children as one
        /// list, then each child's subtree through BulkCopyChildTree.
        /// </summary>
        public override bool BulkCopy()
        {
            if (!base.BulkCopy())
                return false;

            /// clear the value of action manuelle after copy the canevas in case the telechargeur try to import the data.
            ActionManuelle = null;

            // This event counts the root itself; each direct child raises another one below.
            if (onRefreshProgressBarByCanevas != null)
                onRefreshProgressBarByCanevas(null, new EventArgs());

            if (m_children == null || m_children.Count <= 0)
                return true;

            foreach (ImportDataItem child in m_children)
            {
                child.m_canevasId = this.m_canevasId;
                child.m_userName = this.m_userName;
            }

            if (!m_children.BulkCopy())
                return false;

            foreach (ImportDataItem child in m_children)
            {
                if (!BulkCopyChildTree(child))
                    return false;

                if (onRefreshProgressBarByCanevas != null)
                    onRefreshProgressBarByCanevas(null, new EventArgs());
            }

            return true;
        }

        #region Checks wether the data in the data grid are ready to import
        /// <summary>
        /// Ready only when table name, source expression and filter are all non-empty, so an empty
        /// filter blocks the import.
        /// </summary>
        public bool IsReadyToImport
        {
            get
            {
                if (string.IsNullOrEmpty(m_destination_table_name) ||
                    string.IsNullOrEmpty(m_src_table_expression) ||
                    string.IsNullOrEmpty(m_filter_condition))
                    return false;

                return true;
            }
        }
        #endregion
        /// <summary>
        /// Delete selected destination canevas .
        /// </summary>
        /// <param name="status">Connection status returned</param>
        /// <returns>true upon successful deletion, otherwise, false</returns>
        internal bool DeleteAllSelectedDestinationCanevas(ServiceStatus status)
        {
            // Opens one connection for the root selection, then calls DeleteDestinationCanevas for
            // each non-null, non-empty CANEVAS_ID, which opens its own connection. It stops at the
            // first failed deletion.
            LogManager.Debug("ImportCanevas_DeleteAllSelectedDestinationCanevas_Begin");
            DorreNorSvcSettings svcSettings = new DorreNorSvcSettings();
            SqlConnection dbCon = svcSettings.BirectionalConnection.OpenServerDbConnetion();

            // A failed open sets only the message and returns before status is initialized.
            if (dbCon == null)
            {
                if (status != null)
                    status.ApplicationMessage = "Erreur lors de l'ouvertur de connexion à la base de données.";

                return false;
            }

            if (status != null)
                status.Initialize();

            SqlCommand dbCommand = new SqlCommand(SqlSelectString, dbCon);
            dbCommand.CommandTimeout = DorreNorService.SqlCommandTimeout;
            SqlDataReader dbReader = null;
            string strCanevasId;
            string canevas_field_name = ImportRG_enum.FieldName(Import_rg_field_names.CANEVAS_ID);

            try
            {
                // CloseConnection ties the connection's lifetime to the reader, and the finally
                // block disposes the connection in every case.
                dbReader = dbCommand.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
                // If the select has no CANEVAS_ID column, GetOrdinal throws and the general catch
                // records it in status.
                int iCanevasColumnOrdinal = dbReader.GetOrdinal(canevas_field_name);

                while (dbReader.Read())
                {
                    if (!dbReader.IsDBNull(iCanevasColumnOrdinal))
                    {
                        strCanevasId = dbReader.GetValue(iCanevasColumnOrdinal).ToString();
                        // Values are converted to strings, so any id type works, and empty strings
                        // are skipped rather than failing the loop.
                        if (string.IsNullOrEmpty(strCanevasId) == false)
                            if (DeleteDestinationCanevas(strCanevasId, status) == false)
                                return false;
                    }
                }
            }
            catch (SqlException sqlEx)
            {
                // Both catch blocks return false without the end log, leaving the failure recorded
                // in status.
                if (status != null)
                    status.DbSqlException = sqlEx;
                return false;
            }
            catch (Exception exc)
            {
                if (status != null)
                    status.ApplicationException = exc;
                return false;
            }
            finally
            {
                dbCommand.Dispose();
                dbCon.Dispose();
                // Clearing the pool for this connection string means later opens do not reuse
                // pooled connections.
                SqlConnection.ClearPool(dbCon);
            }
            LogManager.Debug("ImportCanevas_DeleteAllSelectedDestinationCanevas_End");
            return true;
        }

        /// <summary>
        /// Delete destination canevas data
        /// </summary>
        /// <param name="canevas_id">canevas id</param>
        /// <param name="status">Connection status returned</param>
        /// <returns></returns>
        internal static bool DeleteDestinationCanevas(string canevas_id, ServiceStatus status)
        {
            LogManager.Debug("ImportCanevas_DeleteDestinationCanevas_Begin :canevas_id=" + canevas_id);
            // An empty id returns false without setting any status message.
            if (string.IsNullOrEmpty(canevas_id))
                return false;


            DorreNorSvcSettings svcSettings = new DorreNorSvcSettings();
            SqlConnection dbCon = svcSettings.BirectionalConnection.OpenServerDbConnetion();

            if (dbCon == null)
            {
                if (status != null)
                    status.ApplicationMessage = "Erreur lors de l'ouvertur de connexion à la base de données.";

                return false;
            }

            if (status != null)
                status.Initialize();

            // The id is sent as the @canevas_id parameter, not spliced into the command text.
            SqlCommand dbCommand = new SqlCommand("exec  " + DeleteRGStoredProcedureName
                + " @canevas_id", dbCon);
            dbCommand.Parameters.AddWithValue("@canevas_id", canevas_id);
            dbCommand.CommandTimeout = DorreNorService.SqlCommandTimeout;

            try
            {
                dbCommand.ExecuteNonQuery();
            }
            catch (SqlException sqlEx)
            {
                // Both the exception and a French message carrying its text are stored for the
                // caller.
                if (status != null)
                {
                    status.DbSqlException = sqlEx;
                    status.ApplicationMessage = "Erreur lors de la suppression d'un enregistrement de canevas : " +
                        sqlEx.Message;
                }
                return false;
            }
            catch (Exception exc)
            {
                if (status != null)
                {
                    status.ApplicationException = exc;
                    status.ApplicationMessage = "Erreur lors de la suppression d'un enregistrement de canevas : " +
                        exc.Message;
                }
                return false;
            }
            finally
            {
                // The pool is cleared and the connection closed on every path, including after an
                // exception.
                SqlConnection.ClearPool(dbCon);
                dbCon.Close();
                dbCommand.Dispose();
            }

            // The end log is written only when the procedure ran without an exception.
            LogManager.Debug("ImportCanevas_DeleteDestinationCanevas_End :canevas_id=" + canevas_id);
            return true;
        }
    }
}
