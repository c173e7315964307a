/*
 * Loads general-information records into SQL Server in bulk and keeps a CANEVAS_REF value for each
 * CANEVAS_ID. The RG main-data methods first validate their input and collect quoted ids. They
 * then resolve each row's reference through SetRowItemCanevasRef, which reads an existing
 * reference or asks a stored procedure for a new one, run a per-id delete procedure, and hand the
 * table to BulkCopyDataTable. The overloads without a transaction work on the first table of the
 * held DataSet and report failures by returning false, with details in the shared ServiceStatus.
 * The transaction overloads take a DataTable plus optional timeout and chunk-size strings, and
 * rethrow write failures as ApplicationException. Configuration keys and the shared Synchronizer
 * instance decide whether deletes and bulk writes are serialized across threads.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.Serialization;

namespace DorreNor
{
    /// <summary>
    /// Serializable holder for a DataSet and its ServiceStatus; the copy methods read the first
    /// table of the DataSet or a passed DataTable and write their outcomes into the status object.
    /// </summary>
    [DataContract]
    public class DorreNorset
    {
        /// <summary>
        /// Source data for the overloads that take no DataTable; only Tables[0] is ever read.
        /// </summary>
        protected DataSet m_dataset;

        /// <summary>
        /// Column names used by the reference lookup and id extraction; a table missing either
        /// column makes the column lookup return null and the later row indexing fail.
        /// </summary>
        private const string id_field_name = "CANEVAS_ID";
        private const string ref_field_name = "CANEVAS_REF";
        private const string table_name = "T_RENSEIGNEMENTS_GENERAUX_RGE";

        /// <summary>
        /// Shared sink for failures: the false-returning paths write ApplicationMessage,
        /// DbSqlException or ApplicationException here before returning.
        /// </summary>
        protected ServiceStatus m_status = new ServiceStatus();

        public DorreNorset()
        {
        }

        /// <summary>
        /// Keeps a reference to the given DataSet, so reference updates made later are written into
        /// the caller's rows.
        /// </summary>
        public DorreNorset(DataSet dataset)
        {
            this.m_dataset = dataset;
        }

        // Property
        [DataMember]
        public DataSet Dataset
        {
            get { return this.m_dataset; }
            set { this.m_dataset = value; }
        }
        // Property
        [DataMember]
        public ServiceStatus Status
        {
            get { return this.m_status; }
            // Null assignments are ignored, so m_status is never null for the methods that write
            // into it.
            set
            {
                if (value == null) return;
                this.m_status = value;
            }
        }

        /// <summary>
        /// Bulk-copies the first table of the held DataSet into the named table. The SqlBulkCopy is
        /// built from the connection string, so it opens its own connection and is not part of any
        /// transaction on conn. Source identity values and nulls are kept as given. Every failure,
        /// including empty data or a null connection, returns false with the reason in m_status
        /// rather than throwing.
        /// </summary>
        internal bool BulkCopyDataTable(SqlConnection conn, string table_name)
        {
            LogManager.Debug("DorreNorset_BulkCopyDataTable_Begin:IP= table_name=" + table_name);
            if (string.IsNullOrEmpty(table_name) || this.m_dataset == null 
				|| this.m_dataset.Tables == null || this.m_dataset.Tables.Count < 1
				|| this.m_dataset.Tables[0].Rows == null
                || this.m_dataset.Tables[0].Rows.Count <= 0)
            {
                // The same message covers a blank table name, a missing DataSet and an empty first
                // table.
                m_status.ApplicationMessage = "Aucune données spécifiée.";
                return false;
            } 
			else if (conn == null)
			{
				m_status.ApplicationMessage = "Connexion aux données non spécifiée.";
				return false;
			}

			SqlBulkCopy sql_bulk = new SqlBulkCopy(conn.ConnectionString,SqlBulkCopyOptions.KeepIdentity|SqlBulkCopyOptions.KeepNulls);
            sql_bulk.DestinationTableName = table_name;
            // Timeout in seconds comes from the service-wide default; this overload takes no
            // override.
            sql_bulk.BulkCopyTimeout = DorreNorService.SqlCommandTimeout;

            try
            {
                // Only Tables[0] is written; any other tables in the DataSet are ignored.
                sql_bulk.WriteToServer(m_dataset.Tables[0]);
            }
            catch (SqlException sqlex)
            {
                this.m_status.DbSqlException = sqlex;
                LogManager.Debug("DorreNorset_BulkCopyDataTable_Catch:IP= table_name=" + table_name+" error="+sqlex.Message);
                return false;
            }
            catch (System.Exception ex)
            {
				m_status.ApplicationException = ex;
                LogManager.Debug("DorreNorset_BulkCopyDataTable_Catch:IP= table_name=" + table_name + " error=" + ex.Message);
                return false;
            }
            finally
            {
                // Close runs whether or not WriteToServer succeeded, releasing the connection the
                // bulk copy opened.
                sql_bulk.Close();
            }
            LogManager.Debug("DorreNorset_BulkCopyDataTable_End:IP= table_name=" + table_name);
            return true;
        }

        /// <summary>
        /// Empty strings select the default timeout and chunk size in the full overload.
        /// </summary>
        internal bool BulkCopyDataTable(SqlConnection conn, SqlTransaction trans, DataTable dataTable)
        {
            return this.BulkCopyDataTable(conn, trans, dataTable, string.Empty, string.Empty);
        }

        /// <summary>
        /// Bulk-copies dataTable into the table of the same name, optionally inside trans. Empty
        /// sqlCommandTimeout and bulkCopyRange strings select the DorreNorService defaults; other
        /// values go through Convert.ToInt32, so a non-numeric string throws FormatException.
        /// Validation failures return false, but write failures are recorded in m_status and
        /// rethrown as ApplicationException, so callers must handle both outcomes.
        /// </summary>
        internal bool BulkCopyDataTable(SqlConnection conn, SqlTransaction trans, DataTable dataTable, string sqlCommandTimeout, string bulkCopyRange)
        {
            LogManager.Debug("DorreNorset_BulkCopyDataTable_Begin:IP= table_name=" + table_name);
            if (dataTable == null)
            {
                m_status.ApplicationMessage = "Aucune données spécifiée.";
                return false;
            }
            else if (conn == null)
            {
                m_status.ApplicationMessage = "Connexion aux données non spécifiée.";
                return false;
            }

            SqlBulkCopy sql_bulk = null;
            // With a transaction the copy shares conn and trans, so it commits or rolls back with
            // the caller's work; without one it opens a separate connection from the connection
            // string.
            if (trans != null)
            {
                sql_bulk = new SqlBulkCopy(conn, SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.KeepNulls, trans);
            }
            else
            {
                sql_bulk = new SqlBulkCopy(conn.ConnectionString, SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.KeepNulls);
            }

            // The destination is taken from dataTable.TableName, so the DataTable must carry the
            // target table's name.
            sql_bulk.DestinationTableName = dataTable.TableName;
            // This conversion runs before the try below, so a bad timeout string escapes
            // unwrapped; a null string converts to 0, which SqlBulkCopy treats as no time limit.
            sql_bulk.BulkCopyTimeout = sqlCommandTimeout != string.Empty ? Convert.ToInt32(sqlCommandTimeout) : DorreNorService.SqlCommandTimeout;
            // Mapping each column by name means source column order need not match the
            // destination, but every source column name must exist in the destination table.
            sql_bulk.ColumnMappings.Clear();
            foreach (DataColumn column in dataTable.Columns)
            {
                sql_bulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(column.ColumnName, column.ColumnName));
            }
            try
            {
                // Both settings are read inside the try, so a missing or malformed LockBulkCopy
                // value is rethrown as ApplicationException. When the value is true, every
                // WriteToServer below holds the Synchronizer monitor, which serializes bulk writes
                // from all threads in the process.
                bool lock_bulk_copy = bool.Parse(ConfigurationManager.AppSettings["LockBulkCopy"]);
                int bulk_copy_range = bulkCopyRange != string.Empty ? Convert.ToInt32(bulkCopyRange) : DorreNorService.BulkCopyRange;
                // Tables with more rows than the range are written in chunks of exactly
                // bulk_copy_range rows; a table with that many rows or fewer goes in one call.
                // Example with range 3 and 7 rows: rows 1 and 2 are buffered, row 3 fills the
                // chunk and triggers a write of 3, rows 4 to 6 do the same, and row 7 is buffered
                // with row_num 1 and written alone because it is the last row.
                if (dataTable.Rows.Count > bulk_copy_range)
                {
                    // Staging table with the same column names and types, reused for every chunk;
                    // no keys or constraints are copied from the source.
                    DataTable dataTableTemp = new DataTable(dataTable.TableName);
                    for (int index = 0; index < dataTable.Columns.Count; index++)
                    {
                        dataTableTemp.Columns.Add(dataTable.Columns[index].ColumnName, dataTable.Columns[index].DataType);
                    }
                    // inc counts rows across the whole table to detect the final row; row_num
                    // counts rows in the current chunk and resets to 0 after each write.
                    int rowCount = dataTable.Rows.Count;
                    int inc = 0;
                    int row_num = 0;
                    // Ensures BeginLoadData is called once at the start of each chunk and paired
                    // with the EndLoadData before that chunk is written.
                    bool have_corresponding_open_temp_table = false;
                    foreach (DataRow row in dataTable.Rows)
                    {
                        inc++;
                        row_num ++;
                        if (have_corresponding_open_temp_table == false)
                        {
                            dataTableTemp.BeginLoadData();
                            have_corresponding_open_temp_table = true;
                        }
                        // Rows before the chunk boundary are only buffered; the final row of the
                        // table flushes the partial chunk here, otherwise those trailing rows
                        // would never be written.
                        if (row_num < bulk_copy_range) 
                        {
                            // LoadDataRow with true accepts each row, so the staging rows are
                            // added in the Unchanged state.
                            dataTableTemp.LoadDataRow(row.ItemArray, true);
                            if (inc == rowCount)
                            {
                                dataTableTemp.EndLoadData();
                                try
                                {
                                    // The monitor is held only around the write, so buffering the
                                    // next chunk is not serialized; the finally releases it even
                                    // when the write throws.
                                    if (lock_bulk_copy) Monitor.Enter(Synchronizer.Instance);
                                    LogManager.Debug("DorreNorset_BulkCopyDataTable_sql_bulk.WriteToServer_begin:IP= dataTableTemp=" + dataTableTemp.TableName); 
                                    sql_bulk.WriteToServer(dataTableTemp);
                                    LogManager.Debug("DorreNorset_BulkCopyDataTable_sql_bulk.WriteToServer_end:IP= dataTableTemp=" + dataTableTemp.TableName); 
                                }
                                finally
                                {
                                    if (lock_bulk_copy) Monitor.Exit(Synchronizer.Instance);
                                }
                            }
                        } 
                        else
                        {
                            // The row that reaches the boundary is loaded before the write, so
                            // each full chunk holds bulk_copy_range rows; if it is also the last
                            // row, the loop ends with nothing left buffered.
                            dataTableTemp.LoadDataRow(row.ItemArray, true);
                            dataTableTemp.EndLoadData();
                            try
                            {
                                if (lock_bulk_copy) Monitor.Enter(Synchronizer.Instance);
                                LogManager.Debug("DorreNorset_BulkCopyDataTable_sql_bulk.WriteToServer_begin:IP= dataTableTemp=" + dataTableTemp.TableName); 
                                sql_bulk.WriteToServer(dataTableTemp);
                                LogManager.Debug("DorreNorset_BulkCopyDataTable_sql_bulk.WriteToServer_end:IP= dataTableTemp=" + dataTableTemp.TableName); 
                            }
                            finally
                            {
                                if (lock_bulk_copy) Monitor.Exit(Synchronizer.Instance);
                            }
                            // Clearing the rows and resetting the counters starts a fresh chunk,
                            // and the next row reopens load mode.
                            dataTableTemp.Rows.Clear();
                            have_corresponding_open_temp_table = false;
                            row_num = 0;
                        }
                    }
                }
                else
                {
                    try
                    {
                        if (lock_bulk_copy) Monitor.Enter(Synchronizer.Instance);
                        LogManager.Debug("DorreNorset_BulkCopyDataTable_sql_bulk.WriteToServer_begin:IP= dataTable=" + dataTable.TableName); 
                        // Single write of the caller's table when its row count fits within one
                        // range.
                        sql_bulk.WriteToServer(dataTable);
                        LogManager.Debug("DorreNorset_BulkCopyDataTable_sql_bulk.WriteToServer_end:IP= dataTable=" + dataTable.TableName); 
                    }
                    finally
                    {
                        if (lock_bulk_copy) Monitor.Exit(Synchronizer.Instance);
                    }
                }
            }
            catch (SqlException sqlex)
            {
                // Write and configuration failures are recorded here, then rethrown as
                // ApplicationException with the original as InnerException; the finally closes the
                // bulk copy before the exception leaves.
                this.m_status.DbSqlException = sqlex;
                LogManager.Debug("DorreNorset_BulkCopyDataTable_Catch:IP= table_name=" + table_name + " sqlex.Message=" + sqlex.Message);
                throw new ApplicationException(sqlex.Message, sqlex);
            }
            catch (System.Exception ex)
            {
                m_status.ApplicationException = ex;
                LogManager.Debug("DorreNorset_BulkCopyDataTable_Catch:IP= table_name=" + table_name + " ex.Message=" + ex.Message);
                throw new ApplicationException(ex.Message, ex);
            }
            finally
            {
                sql_bulk.Close();
            }
            LogManager.Debug("DorreNorset_BulkCopyDataTable_End:IP= table_name=" + table_name);
            return true;
        }

        /// <summary>
        /// Replaces RG main rows from the held DataSet. It resolves each row's reference, runs the
        /// delete procedure for every id, bulk-copies Tables[0] into T_RENSEIGNEMENTS_GENERAUX_RGE,
        /// then clears the extraction and lock flags for those ids. Failures up to and during the
        /// copy return false with details in m_status; a failure of the final flag update is only
        /// recorded, and the method still returns true.
        /// </summary>
        internal bool BulkCopyRGMainData(SqlConnection conn)
		{
            LogManager.Debug("DorreNorset_BulkCopyRGMainData_Begin:IP=");
			// Ids are treated as strings, so each becomes an N'...' literal for the procedure call
			// and the IN filter.
			bool is_string = true;
            if (this.m_dataset == null || this.m_dataset.Tables == null 
				|| this.m_dataset.Tables.Count < 1 || this.m_dataset.Tables[0].Rows == null
				|| this.m_dataset.Tables[0].Rows.Count<=0)
            {
                m_status.ApplicationMessage = "Aucune données spécifiée.";
                return false;
            }
			else if(conn == null)
			{
				m_status.ApplicationMessage = "Connexion aux données non spécifiée.";
				return false;
			}
			// Rows whose id is null or empty are skipped; if none remain, the method stops before
			// touching the database.
			List<string> ids = GetDatasetIDs(this.m_dataset,id_field_name,is_string);
			if (ids.Count<=0)
			{
				m_status.ApplicationMessage = "Aucun filtre de données spécifiée.";
				return false;
			}
            LogManager.Debug("DorreNorset_BulkCopyRGMainData-UpdateDatasetCanevasRef");
			// References are resolved before the delete procedure runs, so the lookup in
			// SetRowItemCanevasRef can still read CANEVAS_REF from rows the procedure may remove.
			if (!UpdateDatasetCanevasRef(conn))
				return false;
			//Delete and Lock other copies if exist
			foreach (string id in ids)
			{
                LogManager.Debug("DorreNorset_BulkCopyRGMainData-P_rapsosp_delete_canevas:IP= id=" + id);
                // The id is already a quoted literal from GetDatasetIDs, so id 42 gives exec
                // dbo.P_rapsosp_delete_canevas N'42'. These commands run without a transaction, so
                // earlier deletes are not undone if a later id fails.
                SqlCommand command = new SqlCommand("exec dbo.P_rapsosp_delete_canevas "+id,conn);
                command.CommandTimeout = DorreNorService.SqlCommandTimeout;
				try
				{
					command.ExecuteNonQuery();
				}
				catch (SqlException sqlex)
				{
					// The message is appended to any earlier text after a line break, so previous
					// context is kept.
					this.m_status.ApplicationMessage = m_status.ApplicationMessage + "\r\n" + sqlex.Message;
					this.m_status.DbSqlException = sqlex;
					return false;
				}
				catch (System.Exception ex)
				{
					this.m_status.ApplicationMessage = m_status.ApplicationMessage + "\r\n" + ex.Message;
					this.m_status.ApplicationException = ex;
					return false;
				}
				finally
				{
					command.Dispose();
				}
			}
            LogManager.Debug("DorreNorset_BulkCopyRGMainData-BulkCopyDataTable:IP= table_name=" + table_name);
			// The bulk copy opens its own connection from conn's connection string.
			if (!BulkCopyDataTable(conn,table_name))
			{
				return false;
			}

			//update unlock other copies if locked (lock based on CANEVAS Patch ID !!!)
			string ids_filter = GetDatasetIDsFilter(this.m_dataset,id_field_name,is_string);
            // Resets RGE_FLAG_EXTRAIT, RGE_EXTRAIT_NOM and RGE_FLAG_VERROU_CONFIRME for every
            // copied id, including the rows just inserted.
            SqlCommand unlock_command = new SqlCommand("UPDATE T_RENSEIGNEMENTS_GENERAUX_RGE SET RGE_FLAG_EXTRAIT= 0, "
                                                    + " RGE_EXTRAIT_NOM = NULL, "
                                                    + " RGE_FLAG_VERROU_CONFIRME= 0 "
                                                    + " WHERE(CANEVAS_ID IN(" + ids_filter + "))", conn);
            unlock_command.CommandTimeout = DorreNorService.SqlCommandTimeout;
			try
			{
                LogManager.Debug("DorreNorset_BulkCopyRGMainData-deverouillerRGcopies:IP=");
                unlock_command.ExecuteNonQuery();
			}
			catch (SqlException sqlex)
			{
				this.m_status.DbSqlException = sqlex;
			}
			catch (System.Exception ex)
			{
				this.m_status.ApplicationException = ex;
			}
			finally
			{
                unlock_command.Dispose();
                conn.Dispose();
			}

            LogManager.Debug("DorreNorset_BulkCopyRGMainData_End:IP=");
            return true;
		}



        /// <summary>
        /// Empty strings select the default timeout and chunk size.
        /// </summary>
        internal bool BulkCopyRGMainData(SqlConnection conn, SqlTransaction trans, DataTable dataTable)
        {
            return this.BulkCopyRGMainData(conn, trans, dataTable, String.Empty, String.Empty);
        }

        /// <summary>
        /// Transactional form of the RG main-data load for a passed DataTable. It validates the
        /// input, resolves references within trans, and runs the delete procedure for each id with
        /// optional retry and locking. It then bulk-copies through the same connection and
        /// transaction. Empty data, a null connection, no ids or an unresolved reference return
        /// false; delete and write failures are recorded in m_status and thrown as
        /// ApplicationException.
        /// </summary>
        internal bool BulkCopyRGMainData(SqlConnection conn, SqlTransaction trans, DataTable dataTable, string sqlCommandTimeout, string bulkCopyRange)
        {
            LogManager.Debug("DorreNorset_BulkCopyRGMainData_Begin: dataTable=" + (dataTable == null ? "null" : dataTable.TableName));
			bool is_string = true;
            if (dataTable == null || dataTable.Rows == null
                || dataTable.Rows.Count == 0)
            {
                m_status.ApplicationMessage = "Aucune données spécifiée.";
                return false;
            }
            else if (conn == null)
            {
                m_status.ApplicationMessage = "Connexion aux données non spécifiée.";
                return false;
            }
            List<string> ids = GetDatasetIDs(dataTable, id_field_name, is_string);
            if (ids.Count <= 0)
            {
                m_status.ApplicationMessage = "Aucun filtre de données spécifiée.";
                return false;
            }
            LogManager.Debug("DorreNorset_BulkCopyRGMainData-UpdateDatasetCanevasRef: dataTable=" + dataTable.TableName);
            if (!UpdateDatasetCanevasRef(conn, trans, dataTable, sqlCommandTimeout)) return false;

			//Delete and Lock other copies if exist
            bool lock_delete_canevas = bool.Parse(ConfigurationManager.AppSettings["LockDeleteCanevas"]);
            int max_tries_nb_delete_canevas = int.Parse(ConfigurationManager.AppSettings["TriesMaxNumberToDeleteCanevas"]);
            int sleep_between_tries = int.Parse(ConfigurationManager.AppSettings["SleepBetweenTries"]);
            int try_number = 0;
			foreach (string id in ids)
			{
                // Each id starts with a fresh attempt count.
                try_number = 0;
                SqlCommand delete_command = new SqlCommand("exec dbo.P_rapsosp_delete_canevas " + id, conn);
                delete_command.CommandTimeout = sqlCommandTimeout != string.Empty ? Convert.ToInt32(sqlCommandTimeout) : DorreNorService.SqlCommandTimeout;
                // The delete joins trans when one is given, so it commits or rolls back together
                // with the bulk copy that follows.
                delete_command.Transaction = trans;
				try
				{
                    // Retries the delete until it succeeds or try_number reaches
                    // TriesMaxNumberToDeleteCanevas. Example with 3 tries and a 500 sleep:
                    // attempts 1 and 2 fail and each sleeps 500 ms, then attempt 3 fails and the
                    // exception reaches the outer catch. A setting of 0 or 1 rethrows on the first
                    // failure.
                    while (true)
                    {
                        try_number ++ ;

                        try
                        {
                            if (lock_delete_canevas) Monitor.Enter(Synchronizer.Instance);

                            LogManager.Debug("DorreNorset_BulkCopyRGMainData-SupprimerRGIdentiques_begin: dataTable=" + dataTable.TableName
                                    + " lockDeleteCanevas=" + lock_delete_canevas.ToString() + " tryNumber=" + try_number.ToString()
                                    + " trans=" + (trans==null?"null":"non null") + " id=" + id);
                            delete_command.ExecuteNonQuery();

                            LogManager.Debug("DorreNorset_BulkCopyRGMainData-SupprimerRGIdentiques_end: dataTable=" + dataTable.TableName + " id=" + id);

                            if (lock_delete_canevas) Monitor.Exit(Synchronizer.Instance);

                            break;
                        }
                        catch
                        {
                            // The monitor is released before sleeping, so other threads are not
                            // blocked during the wait.
                            if (lock_delete_canevas) Monitor.Exit(Synchronizer.Instance);

                            // A bare throw keeps the original exception type, so the outer catches
                            // can still tell SqlException from other failures.
                            if (try_number >= max_tries_nb_delete_canevas) throw;
                            Thread.Sleep(sleep_between_tries);
                        }
                    }
				}
				catch (SqlException sqlex)
				{
					this.m_status.ApplicationMessage = m_status.ApplicationMessage + "\r\n" + sqlex.Message;
					this.m_status.DbSqlException = sqlex;
                    // The wrapped exception leaves the method, so the remaining ids are not
                    // processed and the bulk copy does not run.
                    throw new ApplicationException(sqlex.Message, sqlex);
				}
				catch (System.Exception ex)
				{
					this.m_status.ApplicationMessage = m_status.ApplicationMessage + "\r\n" + ex.Message;
					this.m_status.ApplicationException = ex;
                    throw new ApplicationException(ex.Message, ex);
				}
				finally
				{
                    delete_command.Dispose();
				}
			}
            LogManager.Debug("DorreNorset_BulkCopyRGMainData-BulkCopyDataTable: dataTable=" + dataTable.TableName);
            // Forwards the same timeout and range strings; write failures throw from inside, while
            // validation failures come back as false.
            if (!BulkCopyDataTable(conn, trans, dataTable, sqlCommandTimeout, bulkCopyRange))
			{
				return false;
			}
            LogManager.Debug("DorreNorset_BulkCopyRGMainData_End: dataTable=" + dataTable.TableName);
            return true;
		}

        /// <summary>
        /// Resolves CANEVAS_REF for every row of Tables[0] on conn without a transaction and stops
        /// at the first row that cannot be resolved; rows handled before that keep their new
        /// values.
        /// </summary>
        private bool UpdateDatasetCanevasRef(SqlConnection conn)
        {
            LogManager.Debug("DorreNorset_UpdateDatasetCanevasRef_Begin");
            if (m_dataset == null || m_dataset.Tables == null
                    || m_dataset.Tables[0].Rows == null || m_dataset.Tables[0].Rows.Count <= 0)
            {
                m_status.ApplicationMessage = "Aucune données spécifiée.";
                return false;
            }
            else if (conn == null)
            {
                m_status.ApplicationMessage = "Connexion aux données non spécifiée.";
                return false;
            }
            foreach (DataRow row in m_dataset.Tables[0].Rows)
            {
                if (!SetRowItemCanevasRef(row, conn)) return false;
            }
            LogManager.Debug("DorreNorset_UpdateDatasetCanevasRef_End");
            return true;
        }

        private bool UpdateDatasetCanevasRef(SqlConnection conn, SqlTransaction trans, DataTable dataTable)
        {
            return this.UpdateDatasetCanevasRef(conn, trans, dataTable, String.Empty);
        }

        /// <summary>
        /// Transactional version over a passed DataTable; the timeout string is forwarded to each
        /// row lookup and to any new-reference request.
        /// </summary>
        private bool UpdateDatasetCanevasRef(SqlConnection conn, SqlTransaction trans, DataTable dataTable, string sqlCommandTimeout)
        {
            LogManager.Debug("DorreNorset_UpdateDatasetCanevasRef_Begin dataTable=" + dataTable.TableName);
            if (dataTable == null || dataTable.Rows == null
                    || dataTable.Rows.Count == 0)
            {
                m_status.ApplicationMessage = "Aucune données spécifiée.";
                return false;
            }
            else if (conn == null)
            {
                m_status.ApplicationMessage = "Connexion aux données non spécifiée.";
                return false;
            }
            foreach (DataRow row in dataTable.Rows)
            {
                if (!SetRowItemCanevasRef(row, conn, trans, dataTable, sqlCommandTimeout)) return false;
            }
            LogManager.Debug("DorreNorset_UpdateDatasetCanevasRef_End dataTable=" + dataTable.TableName);
            return true;
        }

        public string GetNewCanevasRef(SqlConnection conn, SqlTransaction trans)
        {
            return GetNewCanevasRef(conn, trans, String.Empty);
        }

        /// <summary>
        /// Runs the P_rapsosp_get_new_canevas_ref_v2 procedure, inside trans when one is given, and
        /// returns the first column of its first result row as text. Returns an empty string when
        /// conn is null, when no row comes back or when that value is NULL; database errors reach
        /// the caller unchanged.
        /// </summary>
        public string GetNewCanevasRef(SqlConnection conn, SqlTransaction trans, string sqlCommandTimeout)
        {
            LogManager.Debug("DorreNorset_GetNewCanevasRef_Begin");
            if (conn == null) return string.Empty;
            string result = "";
            SqlCommand command = new SqlCommand("dbo.P_rapsosp_get_new_canevas_ref_v2", conn);
            command.CommandTimeout = sqlCommandTimeout != string.Empty ? Convert.ToInt32(sqlCommandTimeout) : DorreNorService.SqlCommandTimeout;
            command.CommandType = CommandType.StoredProcedure;
            SqlParameter param_out = new SqlParameter("@new_ref", result);
            param_out.Direction = ParameterDirection.Output;
            command.Parameters.Add(param_out);
            if (trans != null)
            {
                command.Transaction = trans;
            }
            SqlDataReader reader = null;
            try
            {
                reader = command.ExecuteReader();
                if (reader.Read() && !reader.IsDBNull(0))
                {
                    result = reader.GetValue(0).ToString();
                }
            }
            catch (System.Exception)
            {
                throw;
            }
            finally
            {
                // The reader is closed before the command is disposed, and both steps run even
                // when execution throws.
                if (reader != null) reader.Close();
                command.Dispose();
            }
            LogManager.Debug("DorreNorset_GetNewCanevasRef_End");
            return result;
        }

        /// <summary>
        /// Sets one row's CANEVAS_REF using the columns of the held DataSet's Tables[0]. An
        /// existing database value for this CANEVAS_ID wins. Otherwise the row's own reference is
        /// kept unless it is empty or contains NEW, in which case a fresh one is requested; for
        /// example, NEW-3 gets a new reference while ABC is kept. Returns false and leaves the row
        /// unchanged for a missing id, a lookup error or an empty final reference.
        /// </summary>
        private bool SetRowItemCanevasRef(DataRow row, SqlConnection conn)
        {
            LogManager.Debug("DorreNorset_SetRowItemCanevasRef_Begin");
            if (row == null || conn == null || m_dataset
                    == null || m_dataset.Tables == null || m_dataset.Tables.Count <= 0)
            {
                return false;
            }
            DataColumn id_column = m_dataset.Tables[0].Columns[id_field_name];
            DataColumn ref_column = m_dataset.Tables[0].Columns[ref_field_name];
            // A DBNull id converts to an empty string and fails the check below.
            string id = row[id_column].ToString();
            string result = "";
            #region data tests
            if (string.IsNullOrEmpty(id))
            {
                return false;
            }
            #endregion
            SqlCommand command = new SqlCommand("select CANEVAS_REF FROM dbo.T_RENSEIGNEMENTS_GENERAUX_RGE WHERE(CANEVAS_ID=@canevas_id)", conn);
            command.Parameters.AddWithValue("@canevas_id", id);
            command.CommandTimeout = DorreNorService.SqlCommandTimeout;
            SqlDataReader reader = null;
            try
            {
                reader = command.ExecuteReader();
                if (reader.Read() && !reader.IsDBNull(0))
                {
                    result = reader.GetValue(0).ToString();
                }
            }
            catch (System.Exception ex)
            {
                // Lookup errors replace the status message instead of appending to it, and return
                // false instead of throwing.
                m_status.ApplicationMessage = ex.Message;
                LogManager.Debug("DorreNorset_SetRowItemCanevasRef_Catch");
                return false;
            }
            finally
            {
                if (reader != null) reader.Close();
                command.Dispose();
            }
            if (string.IsNullOrEmpty(result))
            {
                // The as cast yields null for DBNull or a non-string value, and that null is then
                // turned into an empty string.
                result = row[ref_column] as string;
                if (string.IsNullOrEmpty(result)) result = string.Empty;
                if (result.Contains("NEW") || string.IsNullOrEmpty(result))
                {
                    // The new reference is requested without a transaction.
                    result = GetNewCanevasRef(conn, null);
                }
            }
            LogManager.Debug("DorreNorset_SetRowItemCanevasRef_End");
            #region data test
            if (string.IsNullOrEmpty(result))
            {
                return false;
            }
            #endregion
            row[ref_column] = result;
            return true;
        }

        private bool SetRowItemCanevasRef(DataRow row, SqlConnection conn, SqlTransaction trans, DataTable dataTable)
        {
            return this.SetRowItemCanevasRef(row, conn, trans, dataTable, String.Empty);
        }

        /// <summary>
        /// Transactional counterpart that reads the columns from dataTable and runs the lookup and
        /// any new-reference request inside trans with the given timeout. It follows the same
        /// priority as the non-transactional form, but lookup errors propagate instead of returning
        /// false.
        /// </summary>
        private bool SetRowItemCanevasRef(DataRow row, SqlConnection conn, SqlTransaction trans, DataTable dataTable, string sqlCommandTimeout)
        {
            LogManager.Debug("DorreNorset_SetRowItemCanevasRef_Begin dataTable=" + dataTable.TableName);
            if (row == null || conn == null)
            {
                return false;
            }
            DataColumn id_column = dataTable.Columns[id_field_name];
            DataColumn ref_column = dataTable.Columns[ref_field_name];
            string id = row[id_column].ToString();
            string result = "";
            #region data tests
            if (string.IsNullOrEmpty(id))
            {
                return false;
            }
            #endregion
            SqlCommand command = new SqlCommand("select CANEVAS_REF FROM dbo.T_RENSEIGNEMENTS_GENERAUX_RGE WHERE(CANEVAS_ID=@canevas_id)", conn);
            command.Parameters.AddWithValue("@canevas_id", id);
            command.CommandTimeout = sqlCommandTimeout != string.Empty ? Convert.ToInt32(sqlCommandTimeout) : DorreNorService.SqlCommandTimeout;
            // SqlCommand requires this property when conn has a pending local transaction; a null
            // trans leaves the command standalone.
            command.Transaction = trans;
            SqlDataReader reader = null;
            try
            {
                reader = command.ExecuteReader();
                if (reader.Read() && !reader.IsDBNull(0))
                {
                    result = reader.GetValue(0).ToString();
                }
            }
            catch (System.Exception)
            {
                throw;
            }
            finally
            {
                if (reader != null) reader.Close();
                command.Dispose();
            }
            if (string.IsNullOrEmpty(result))
            {
                result = row[ref_column] as string;
                if (string.IsNullOrEmpty(result)) result = string.Empty;
                if (result.Contains("NEW") || string.IsNullOrEmpty(result)) 
                {
                    result = GetNewCanevasRef(conn, trans, sqlCommandTimeout);
                }
            }
            
            LogManager.Debug("DorreNorset_SetRowItemCanevasRef_End dataTable=" + dataTable.TableName);
            #region data test
            if (string.IsNullOrEmpty(result))
            {
                return false;
            }
            #endregion
            row[ref_column] = result;
            return true;
        
        }

        /// <summary>
        /// Returns the non-empty ids from column id_field_name of Tables[0] in row order,
        /// duplicates included. With is_string each id is wrapped as an N-prefixed SQL literal with
        /// quotes doubled, so O'B becomes N'O''B'; otherwise the raw text is returned. Returns an
        /// empty list for an empty column name, a null DataSet or no rows.
        /// </summary>
        public static List<string> GetDatasetIDs(DataSet ds, string id_field_name,bool is_string)
        {
            LogManager.Debug("DorreNorset_GetDatasetIDs_Begin");
            List<string> ids = new List<string>();
            if (string.IsNullOrEmpty(id_field_name) || ds == null || ds.Tables == null 
                    || ds.Tables[0].Rows == null || ds.Tables[0].Rows.Count <= 0)
            {
                return ids;
            }
            object idobj;
            string id;
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                // A DBNull value is not null here but converts to an empty string, so the
                // emptiness test below skips it.
                idobj = row[id_field_name];
                if (idobj != null)
                {
                    id = idobj.ToString();
                    if (!string.IsNullOrEmpty(id))
                    {
                        if (is_string)
                        {
                            ids.Add("N'"+id.Replace("'","''")+"'");
                        }
                        else
                        {
                            ids.Add(id);
                        }
                    }
                }
            }
            LogManager.Debug("DorreNorset_GetDatasetIDs_End");
            return ids;
        }

        /// <summary>
        /// Same extraction and quoting over a passed DataTable.
        /// </summary>
        public static List<string> GetDatasetIDs(DataTable dataTable, string id_field_name, bool is_string)
        {
            LogManager.Debug("DorreNorset_GetDatasetIDs_Begin");
            List<string> ids = new List<string>();
            if (string.IsNullOrEmpty(id_field_name) || dataTable == null
                    || dataTable.Rows == null || dataTable.Rows.Count == 0)
            {
                return ids;
            }
            object idobj;
            string id;
            foreach (DataRow row in dataTable.Rows)
            {
                idobj = row[id_field_name];
                if (idobj != null)
                {
                    id = idobj.ToString();
                    if (!string.IsNullOrEmpty(id))
                    {
                        if (is_string)
                        {
                            ids.Add("N'" + id.Replace("'", "''") + "'");
                        }
                        else
                        {
                            ids.Add(id);
                        }
                    }
                }
            }
            LogManager.Debug("DorreNorset_GetDatasetIDs_End");
            return ids;
        }

        /// <summary>
        /// Joins the ids from GetDatasetIDs with a comma and a space, for example N'1', N'2', for
        /// use in an SQL IN list; returns an empty string when there are no rows or no usable ids.
        /// </summary>
        public static string GetDatasetIDsFilter(DataSet ds, string id_field_name, bool is_string)
        {
            LogManager.Debug("DorreNorset_GetDatasetIDsFilter_Begin");
            string result = "";
            if (string.IsNullOrEmpty(id_field_name) || ds == null
					|| ds.Tables == null || ds.Tables[0].Rows == null 
                    || ds.Tables[0].Rows.Count <= 0)
			{
				return result;
			}
			foreach (string id in GetDatasetIDs(ds,id_field_name,is_string))
			{
				if (result.Length>0) result = result + ", ";
				result = result + id;
			}
            LogManager.Debug("DorreNorset_GetDatasetIDsFilter_End");
            return result;
        }

        /// <summary>
        /// DataTable form of the same join.
        /// </summary>
        public static string GetDatasetIDsFilter(DataTable dataTable, string id_field_name, bool is_string)
        {
            LogManager.Debug("DorreNorset_GetDatasetIDsFilter_Begin dataTable=" + dataTable.TableName);

            string result = "";
            if (string.IsNullOrEmpty(id_field_name) || dataTable == null
                    || dataTable.Rows == null || dataTable.Rows.Count == 0)
            {
                return result;
            }
            foreach (string id in GetDatasetIDs(dataTable, id_field_name, is_string))
            {
                if (result.Length > 0) result = result + ", ";
                result = result + id;
            }
            LogManager.Debug("DorreNorset_GetDatasetIDsFilter_End dataTable=" + dataTable.TableName);
            return result;
        }
    }
}
