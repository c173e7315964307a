/*
 * Exposes the server side of a canevas exchange between clients and one or more SQL Server
 * databases. Each database is selected by formatting a configured connection string with the
 * dordevio name. An export is a fixed sequence: InitExport registers a treatment row and an empty
 * cached DataSet, StockDataTableToExport adds compressed chunks to it, CompleteExport bulk-copies
 * it and remaps identifiers, and TerminerTraitementExport removes the treatment row and unlocks
 * the canevas. Imports are paged: GetDorreNorsetToImport caches oversized results and hands out
 * slices through rowIndexStart. The remaining methods handle locking, filtered reads, choice lists
 * and configuration lookups.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web.SessionState;
using System.Configuration;
using System.Web.Configuration;
using System.Web;
using System.ServiceModel.Activation;
using DorreNor.classes;


namespace DorreNor
{
    /// <summary>
    /// Almost every method reads HttpContext.Current.Request for logging. HttpContext.Current is
    /// only populated when the WCF host runs in ASP.NET compatibility mode, so this attribute must
    /// stay at Required.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Required)]
    public class DorreNorService : IDorreNorService
    {
        // Config file application settings keys
        internal const string CFG_SRC_CONNECT_STRING = "SourceConnectString";
        /// <summary>
        /// Setting key for the connection string of the list database. GetChoiceList uses it when
        /// the client sends no connection string of its own.
        /// </summary>
        internal const string CFG_LIST_CONNECT_STRING = "DataListsConnectionString";
        /// <summary>
        /// Setting key for the security database connection string. It is exposed through
        /// DefaultSecurityConnectString.
        /// </summary>
        internal const string CFG_SECURITY_CONNECT_STRING = "SecurityConnectionString";
        /// <summary>
        /// Setting key for the maximum number of canevas a client may import.
        /// GetMaxAllowedImportCount reads it and falls back to the default on the next line.
        /// </summary>
        internal const string CFG_MAX_RG_IMPORT_COUNT = "MaxRGImportCount";
        /// <summary>
        /// Fallback returned by GetMaxAllowedImportCount when MaxRGImportCount is missing or is not
        /// an integer.
        /// </summary>
        const int default_max_RG_IMPORT_COUNT = 10;
        /// <summary>
        /// Setting key for the replication sync limit read by ReplGetMaxAllowedSyncCount.
        /// </summary>
        internal const string CFG_REPL_MAX_RG_SYNC_COUNT = "ReplMaxRGSyncCount";
        /// <summary>
        /// Fallback returned by ReplGetMaxAllowedSyncCount when ReplMaxRGSyncCount is missing or is
        /// not an integer.
        /// </summary>
        const int default_max_REPL_RG_SYNC_COUNT = 50;
        /// <summary>
        /// Setting key for the replication source connection string. The Repl* methods use it
        /// as-is, without formatting it with the dordevio name.
        /// </summary>
        internal const string CFG_REPL_SRC_CONNECT_STRING = "ReplSourceConnectString";

        internal static string m_default_source_connect_string = "";
        internal static string m_default_list_connect_string = "";
        internal static string m_default_security_connect_string = "";

        // Config file application settings keys
        internal const String CFG_SQL_COMMAND_TIMEOUT = "SqlCommandTimeout";
        /// <summary>
        /// Setting key for the page size of the import and export exchange. GetDorreNorsetToImport
        /// uses it as the number of rows per call, and InitExport returns it to the client.
        /// </summary>
        internal const String CFG_WS_EXCHANGE_RANGE = "WsExchangeRange";
        /// <summary>
        /// Setting key for the bulk copy batch value. CompleteExport passes it as a string to the
        /// editique copy.
        /// </summary>
        internal const String CFG_BULKCOPY_RANGE = "BulkcopyRange";
        /// <summary>
        /// Setting key for the editique database connection string. Like the source string, it is
        /// formatted with the dordevio name before use.
        /// </summary>
        internal const String CFG_EDITIQUE_CONNECT_STRING = "EditiqueConnectString";


        internal const string ERR_SESSION_EXPIRED = @"Webservice - Session de travail non ouverte ou expirée. Merci de se conneter.";
        /// <summary>
        /// Message put in the status and thrown when a required argument such as settings or a SQL
        /// text is null or empty.
        /// </summary>
        internal const string ERR_ENTRY_PARAM_ERROR = @"Webservice - Erreur paramètre attendu non fourni.";
        /// <summary>
        /// Message used when OpenServerDbConnetion returns null instead of an open connection.
        /// </summary>
        internal const string ERR_DB_CONNECTION = @"Webservice - Erreur de connection à la base de données.";

        /// <summary>
        /// Check si la version souhaitée est strictement supérieure à la version actuelle
        /// </summary>
        public bool CheckVersion(string dordevioName, string clientVersion, out string msiPath, out string message)
        {
            // Both out values are set before the try block, so they are defined on every return
            // path, including the catch.
            message = string.Empty;
            msiPath = string.Empty;
            LogManager.Debug("-> CheckVersion_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            try
            {
                string version = string.Empty;
                // The configured source string acts as a composite format string: a {0}
                // placeholder in it receives dordevioName. One setting can therefore address
                // several databases, one per dordevio name.
                string dordevioConnectString = string.Format(DefaultSourceConnectString, dordevioName);
                // The same formatted string is passed as both constructor arguments, so both sides
                // of the bidirectional connection point to the same database.
                DorreNorSvcSettings settings = new DorreNorSvcSettings(dordevioConnectString, dordevioConnectString);
                using (SqlConnection conn = settings.BirectionalConnection.OpenServerDbConnetion())
                {
                    using (SqlCommand command = new SqlCommand(@"select VERSION from [INFOS_SYSTEM]", conn))
                    {
                        command.CommandTimeout = SqlCommandTimeout;
                        // ExecuteScalar returns the first column of the first row. If the table
                        // has no rows, the cast gives null and new Version(null) throws. If the
                        // column is NULL, the cast from DBNull throws. Both errors end in the
                        // catch, which returns false with message set.
                        version = (string)command.ExecuteScalar();
                    }
                }

                //version DORDEVIO actuel
                Version currentVersion = new Version(version);

                // Versions are compared component by component, not as text. Example: client 2.9.0
                // against server 2.10.0 is lower, so the method returns false with msiPath set.
                // Client 2.10.0 against server 2.10.0 returns true. A malformed client string
                // throws and is reported through message.
                if (new Version(clientVersion) < currentVersion)
                {
                    // The installer path comes straight from ConfigurationManager, not from
                    // GetAppConfigValue, so a missing MsiPath key yields null here.
                    msiPath = System.Configuration.ConfigurationManager.AppSettings["MsiPath"];
                    return false;
                }
                else
                {
                    // True means the client version is equal to or newer than the VERSION stored
                    // in the database.
                    return true;
                }
            }
            catch (Exception e)
            {
                LogManager.Fatal(e);
                message = e.Message;
            }
            // This end log runs only after an exception, because both branches inside the try
            // return first.
            LogManager.Debug("-> CheckVersion_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            // A false result is ambiguous on its own. A non-empty message means an error. An empty
            // message with a non-empty msiPath means an update is required.
            return false;
        }

        /// <summary>
        /// Check si la version souhaitée est strictement supérieure à la version actuelle pour reprise RAPSOx
        /// </summary>
        public bool CheckVersionRepriseRAPSOx(string clientVersion, string dordevioName, out string msiPath, out string message)
        {
            // Unlike CheckVersion, this method reads no database. The expected version comes from
            // per-name application settings.
            LogManager.Debug("-> CheckVersionRepriseRAPSOx_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            message = string.Empty;
            msiPath = string.Empty;
            try
            {
                // The key is built from the upper-cased name. Example: dordevioName "abc" reads
                // "RepriseABC_Version". The values are compared as trimmed text for equality, so
                // any difference, older or newer, returns false. A missing key makes Trim throw;
                // the catch reports that through message.
                if (System.Configuration.ConfigurationManager.AppSettings["Reprise" + dordevioName.ToUpper() + "_Version"].Trim() != clientVersion.Trim())
                {
                    // Installer path key built the same way, for example "RepriseABC_MsiPath". It
                    // is null when the key is absent.
                    msiPath = System.Configuration.ConfigurationManager.AppSettings["Reprise" + dordevioName.ToUpper() + "_MsiPath"];
                    return false;
                }
                else
                {
                    // True only when the configured and client version strings are identical after
                    // trimming.
                    return true;
                }
            }
            catch (Exception e)
            {
                LogManager.Fatal(e);
                message = e.Message;
            }
            LogManager.Debug("-> CheckVersionRepriseRAPSOx_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            return false;
        }

        /// <summary>
        /// Prepares a canevas export for one user. It validates the server lock, creates, resets or
        /// updates the treatment row, and seeds the cache entry that later StockDataTableToExport
        /// calls fill. The requeteIDClient stored here must later be passed unchanged to
        /// CompleteExport and TerminerTraitementExport.
        /// </summary>
        public bool InitExport(string canevasId, String userName, string dordevioName, string requeteIDClient, out int wsExchangeRange, out string message, out int statutIdServeur)
        {
            LogManager.Debug("-> InitExport_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasId + " userName=" + userName + " httpName=" + (HttpContext.Current.User.Identity == null ? "" : HttpContext.Current.User.Identity.Name));
            message = string.Empty;
            // -1 is the default until a treatment row decision is made. Callers see -1 whenever
            // validation fails before that point.
            statutIdServeur = -1;
            // The client learns the exchange page size here, so it can split its export into
            // chunks of matching size.
            wsExchangeRange = WsExchangeRange;
            //Si pas de ligne de traitement sur le serveur, on cree la ligne avec le statut 2
            //Si pas de ligne de traitement sur le serveur et ligne sur le client avec le statut 3, on reinitialise la ligne sur le client
            //Si traitement sur le serveur avec le statut 3, on reinitialise la ligne du traitement sur le serveur
            //Sinon on met a jour la ligne de traitement sur le serveur et le client

            try
            {
                DataSet dataSetInCache;
                // The query left-joins the general information row with its treatment rows. Zero
                // rows therefore means the canevas does not exist on the server yet. If several
                // treatment rows exist, only the first row returned is used below.
                using (DataSet ds = RecuperationInformationsCanevas(dordevioName, canevasId))
                {
                    // An existing canevas goes through the ownership checks and the treatment
                    // decision. A new canevas only gets a fresh treatment row.
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        DataRow dr = ds.Tables[0].Rows[0];
                        string canevasRef = dr["CANEVAS_REF"] != DBNull.Value ? dr["CANEVAS_REF"].ToString() : string.Empty;
                        // The direct bool cast requires RGE_FLAG_EXTRAIT to be a bit column. A
                        // NULL value counts as not extracted.
                        bool flagExtrait = dr["RGE_FLAG_EXTRAIT"] != DBNull.Value ? (bool)dr["RGE_FLAG_EXTRAIT"] : false;
                        string extraitNom = dr["RGE_EXTRAIT_NOM"] != DBNull.Value ? dr["RGE_EXTRAIT_NOM"].ToString() : string.Empty;

                        // Because of the left join, a NULL TRT_ID means no treatment row exists.
                        // -1 then tells TraiterDemandeTraitement to create one.
                        int traitementID = dr["TRT_ID"] != DBNull.Value ? (int)dr["TRT_ID"] : -1;
                        string requeteID = dr["TRT_REQUETE_ID"] != DBNull.Value ? dr["TRT_REQUETE_ID"].ToString() : string.Empty;
                        int statutID = dr["STT_ID"] != DBNull.Value ? (int)dr["STT_ID"] : -1;
                        string usernameTraitement = dr["TRT_USERNAME"] != DBNull.Value ? dr["TRT_USERNAME"].ToString() : string.Empty;
                        string dateCreation = dr["TRT_DATE_CREATION"] != DBNull.Value ? dr["TRT_DATE_CREATION"].ToString() : string.Empty;
                        string dateMAJ = dr["TRT_DATE_MAJ"] != DBNull.Value ? dr["TRT_DATE_MAJ"].ToString() : string.Empty;

                        // An existing canevas can be exported only if it is locked on the server
                        // and locked by this same user. The name comparison ignores case because
                        // both sides are upper-cased.
                        if (flagExtrait == false)
                        {
                            throw new ApplicationException(@"Le canevas '" + canevasRef + @"' n'a pas été extrait." + Environment.NewLine + @"Impossible d'exporter le canevas.");
                        }
                        else if (extraitNom.ToUpper() != userName.ToUpper())
                        {
                            throw new ApplicationException(@"Le canevas '" + canevasRef + @"' n'a pas été extrait par l'utilisateur '" + userName + @"' mais par l'utilisateur '" + extraitNom + @"'" + Environment.NewLine + @"Impossible d'exporter le canevas.");
                        }

                        string traitementMessage;
                        int traitementIDServeur;
                        // TraiterDemandeTraitement returns false with an explanatory message when
                        // another user owns the treatment or a row cannot be written. That message
                        // becomes the exception text reported to the client.
                        if (!TraiterDemandeTraitement(dordevioName, traitementID, canevasId, requeteID, statutID, usernameTraitement, dateCreation, dateMAJ, requeteIDClient, userName, out traitementIDServeur, out traitementMessage, out statutIdServeur))
                        {
                            throw new ApplicationException(traitementMessage);
                        }
                    }
                    else
                    {
                        // A canevas unknown to the server starts directly in the in-progress
                        // status. No ownership check is possible because no general information
                        // row exists yet.
                        statutIdServeur = (int)DbCommon.SttStatut.StatutTraitementImportEnCours;
                        // CreerLigneTraitement returns -1 when the inserted identity is not
                        // usable. That value is turned into an exception here.
                        if (CreerLigneTraitement(dordevioName, canevasId, requeteIDClient, statutIdServeur, userName) == -1)
                        {
                            throw new ApplicationException(@"Canevas :" + canevasId + ". Une erreur est survenue au moment de créer la ligne de traitement sur le serveur !");
                        }
                    }
                }

                // The empty DataSet is the accumulator for this export. Its key combines canevasId
                // and userName, so two users exporting the same canevas get separate buffers.
                dataSetInCache = new DataSet();
                LogManager.Debug("-> InitExport_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasId);
                // The result of the whole call is whether the cache accepted the entry. Without
                // that entry, StockDataTableToExport and CompleteExport find nothing.
                return CacheManager.SetObjet("Export-" + canevasId + "-" + userName, dataSetInCache);
            }
            catch (Exception ex)
            {
                // Every failure lands here. The exception text is returned in message and the
                // method returns false.
                LogManager.Fatal(@"Init Export : CANEVAS " + canevasId + " ----- " + ex);
                message = ex.Message;
            }
            LogManager.Debug("-> InitExport_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasId);
            return false;
        }

        /// <summary>
        /// Also used by CompleteExport to find out whether a canevas already existed on the server
        /// before the bulk copy.
        /// </summary>
        public DataSet RecuperationInformationsCanevas(string dordevioName, string canevasId)
        {
            DataSet dataSet = new DataSet();
            string dordevioConnectString = string.Format(DefaultSourceConnectString, dordevioName);
            DorreNorSvcSettings settings = new DorreNorSvcSettings(dordevioConnectString, dordevioConnectString);
            using (SqlConnection conn = settings.BirectionalConnection.OpenServerDbConnetion())
            {
                // The RGE table name is resolved through CanevasImportExport rather than written
                // literally. The LEFT JOIN still returns the canevas row when it has no treatment
                // row; in that case the TRT columns come back NULL.
                using (SqlCommand cmd = new SqlCommand(@"SELECT CANEVAS_REF, RGE_FLAG_EXTRAIT, RGE_EXTRAIT_NOM, " +
                    " TRT_ID, TRT_REQUETE_ID, STT_ID, TRT_USERNAME, TRT_DATE_CREATION, TRT_DATE_MAJ " +
                    " FROM " + CanevasImportExport.ImportRG_enum.TableName(CanevasImportExport.Import_canevas_table_names.T_RENSEIGNEMENTS_GENERAUX_RGE) + @" RGE " +
                    " LEFT JOIN T_TRAITEMENT_TRT TRT " +
                    " ON RGE.CANEVAS_ID = TRT.CANEVAS_ID " +
                    " WHERE RGE.CANEVAS_ID = @CANEVAS_ID", conn))
                {
                    cmd.CommandTimeout = SqlCommandTimeout;
                    // A null canevasId is sent as DBNull. An equality test against NULL matches no
                    // row, so the result is an empty table rather than an error.
                    cmd.Parameters.AddWithValue("@CANEVAS_ID", (object)canevasId ?? DBNull.Value);
                    using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
                    {
                        // Fill creates Tables[0] with the query's columns even when no row
                        // matches. Callers can therefore read Tables[0] without checking the table
                        // count.
                        adapter.Fill(dataSet);
                    }
                }

            }
            return dataSet;
        }

        /// <summary>
        /// Receives one compressed chunk of one table and appends it to the export buffer created
        /// by InitExport. It may be called many times, once per chunk and per table. A failure
        /// discards the whole buffer, so the client must restart at InitExport.
        /// </summary>
        public bool StockDataTableToExport(string canevasId, String userName, string dordevioName, byte[] dataTableInBytes, int rowsCount, int totalRowsCount, out string message)
        {
            LogManager.Debug("-> StockDataTableToExport_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasId);

            message = string.Empty;
            try
            {
                // Reverses CompressDataTableInBytes on the client's payload. The binder inside
                // rejects payloads holding types outside its allow list.
                DataTable dataTable = DecompressBytesInDataTable(dataTableInBytes);
                // The client states how many rows it sent. A mismatch signals a truncated or
                // inconsistent chunk and aborts the export.
                if (dataTable.Rows.Count != rowsCount)
                    throw new ApplicationException(dataTable.TableName + @" => Rows.Count (" + dataTable.Rows.Count + @" != rowsCount (" + rowsCount + ")");

                //Cas specifique du rapport qui ne devait pas passer dans l'editique mais dans le dordevio
                if (dataTable.TableName == "T_RAPPORT_RPT" && dataTable.Rows.Count > 0)
                {
                    // The test matches only when the column holds a 16-bit integer equal to 1; any
                    // other type or value leaves the row alone. The -10 marker is what
                    // GetFlagEditique later looks for, and the last statement of
                    // ModifieIdentifiants turns it back into 1 on the server. Only the first
                    // report row of each chunk is checked.
                    if ((dataTable.Rows[0]["RPT_EDITIQUE"] as short?) == 1)
                        dataTable.Rows[0]["RPT_EDITIQUE"] = -10;
                }

                // The buffer must exist. When InitExport was not called or the entry is gone,
                // execution skips to the end and returns false with an empty message.
                DataSet dataSetOnCache = (DataSet)CacheManager.GetObject("Export-" + canevasId + "-" + userName);
                if (dataSetOnCache != null)
                {
                    // The first chunk of a table is added as the table itself. Tables keep their
                    // arrival order, and CompleteExport treats Tables[0] as the main RGE table, so
                    // the client must send that table first.
                    if (!dataSetOnCache.Tables.Contains(dataTable.TableName))
                    {
                        dataSetOnCache.Tables.Add(dataTable);
                    }
                    else
                    {
                        // Later chunks of the same table name are merged into the table already
                        // cached.
                        DataTable dataTableOnCache = dataSetOnCache.Tables[dataTable.TableName];
                        // BeginLoadData suspends notifications, index maintenance and constraints
                        // while the rows are loaded. EndLoadData restores them afterwards.
                        dataTableOnCache.BeginLoadData();
                        foreach (DataRow dr in dataTable.Rows)
                        {
                            // LoadDataRow updates a row whose primary key matches and appends
                            // otherwise. Example: two chunks of 500 rows with distinct keys, or
                            // with no key, give 1000 rows.
                            dataTableOnCache.LoadDataRow(dr.ItemArray, true);
                        }
                        dataTableOnCache.EndLoadData();
                        // Accepting changes leaves every merged row in the Unchanged state, the
                        // same as rows that arrived in the first chunk.
                        dataTableOnCache.AcceptChanges();
                    }

                    LogManager.Debug("-> StockDataTableToExport_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasId);
                    // The DataSet is stored again under the same key after each chunk.
                    return CacheManager.SetObjet("Export-" + canevasId + "-" + userName, dataSetOnCache);
                }
            }
            catch (Exception ex)
            {
                // Any error removes the buffer, so chunks already received are not mixed with a
                // later retry.
                CacheManager.Remove("Export-" + canevasId + "-" + userName);
                LogManager.Fatal(@" StockDataTableToExport : CANEVAS " + canevasId + " ----- " + ex);
                message = ex.Message;
            }
            LogManager.Debug("-> StockDataTableToExport_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasId);
            // Also reached when the cache entry was missing, with message still empty.
            return false;
        }

        /// <summary>
        /// Serializes a DataTable with BinaryFormatter and compresses the bytes with Deflate. The
        /// result is what the Get* import methods return, and DecompressBytesInDataTable is its
        /// inverse.
        /// </summary>
        private byte[] CompressDataTableInBytes(DataTable dataTable)
        {
            LogManager.Debug("CompressDataTableInBytes_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());

            byte[] compressedData = null;

            // Binary remoting format makes the DataTable write its contents in binary form inside
            // the formatter stream instead of XML, which shrinks the payload. The owning DataSet
            // gets the same format when there is one.
            if (dataTable.DataSet != null)
                dataTable.DataSet.RemotingFormat = SerializationFormat.Binary;
            dataTable.RemotingFormat = SerializationFormat.Binary;

            byte[] dataTableBytesNonCompressed = null;
            using (System.IO.MemoryStream inStream = new System.IO.MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();
                // The whole table is serialized in memory before compression, so memory use grows
                // with the table size.
                formatter.Serialize(inStream, dataTable);
                dataTableBytesNonCompressed = inStream.ToArray();
                LogManager.Debug("CompressDataTableInBytes:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " datable.TableName=" + dataTable.TableName + " dataTable_non_compressee.LongLength=" + dataTableBytesNonCompressed.LongLength.ToString());
            }

            using (System.IO.MemoryStream outStream = new System.IO.MemoryStream())
            {
                // DeflateStream writes raw deflate data without a zip or gzip header. Any reader
                // must use DeflateStream as well.
                using (System.IO.Compression.DeflateStream compressionStream = new System.IO.Compression.DeflateStream(outStream, System.IO.Compression.CompressionMode.Compress))
                {
                    compressionStream.Write(dataTableBytesNonCompressed, 0, dataTableBytesNonCompressed.Length);

                    compressionStream.Flush();
                    // Closing the deflate stream writes its final block into outStream. ToArray
                    // must come after Close, or the last bytes would be missing.
                    // MemoryStream.ToArray still works on a closed stream.
                    compressionStream.Close();
                    compressedData = outStream.ToArray();
                    LogManager.Debug("CompressDataTableInBytes:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " datable.TableName=" + dataTable.TableName + " dataTable_compressee.LongLength=" + compressedData.LongLength.ToString());
                }
            }
            LogManager.Debug("CompressDataTableInBytes_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            return compressedData;
        }

        /// <summary>
        /// Inverse of CompressDataTableInBytes: it inflates the bytes, then deserializes them as a
        /// single DataTable.
        /// </summary>
        private DataTable DecompressBytesInDataTable(byte[] dataTableInBytes)
        {
            LogManager.Debug("DecompressBytesInDataTable_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());

            DataTable dataTable = new DataTable();
            byte[] dataTableBytesNonCompressed = null;

            // The Seek is redundant for a freshly built MemoryStream, which already starts at
            // position 0.
            using (System.IO.MemoryStream compressedStream = new System.IO.MemoryStream(dataTableInBytes))
            {
                compressedStream.Seek(0, System.IO.SeekOrigin.Begin);
                // With leaveOpen false, closing the deflate stream also closes compressedStream.
                using (System.IO.Compression.DeflateStream zipStream = new System.IO.Compression.DeflateStream(compressedStream, System.IO.Compression.CompressionMode.Decompress, false))
                {
                    // The inflated length is not known in advance, so the data is read until the
                    // stream ends.
                    dataTableBytesNonCompressed = ReadFullStream(zipStream);
                    LogManager.Debug("DecompressBytesInDataTable:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " dataTable_non_compressee.LongLength=" + dataTableBytesNonCompressed.LongLength.ToString());

                    zipStream.Flush();
                    zipStream.Close();
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream(dataTableBytesNonCompressed))
                    {
                        ms.Seek(0, System.IO.SeekOrigin.Begin);
                        dataTable.RemotingFormat = SerializationFormat.Binary;
                        BinaryFormatter formatter = new BinaryFormatter();
                        // The binder limits deserialization to the types listed in IsAllowedType.
                        // Any other type raises SerializationException, which callers report as a
                        // failed chunk.
                        formatter.Binder = new DataTableSerializationBinder();
                        // The cast throws if the payload's root object is not a DataTable.
                        dataTable = (DataTable)formatter.Deserialize(ms);

                    }
                }
            }
            LogManager.Debug("DecompressBytesInDataTable_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " dataTable=" + dataTable.TableName);
            return dataTable;
        }

        /// <summary>
        /// Limite les types lus lors de la désérialisation d'une DataTable
        /// aux types de System.Data (hors DataSet) et aux types de valeurs simples.
        /// </summary>
        private sealed class DataTableSerializationBinder : SerializationBinder
        {
            /// <summary>
            /// Called by BinaryFormatter for each type named in the stream, before any instance of
            /// it is created.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                // The type is resolved from its assembly-qualified name. Passing false makes
                // GetType return null instead of throwing when the type cannot be found.
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                // An unknown type and a type outside the allow list are rejected the same way.
                if (type == null || !IsAllowedType(type))
                    throw new SerializationException("Type non autorisé : " + typeName);
                return type;
            }

            /// <summary>
            /// Decides whether a resolved type may be read from an incoming DataTable stream.
            /// </summary>
            private static bool IsAllowedType(Type type)
            {
                // Arrays are judged by their innermost element type. Example: byte[] and
                // object[][] pass because byte and object are allowed.
                while (type.IsArray)
                    type = type.GetElementType();

                // Types from the assembly that defines DataTable are accepted, except DataSet and
                // anything derived from it. DataTable, DataColumn and similar types therefore
                // pass.
                if (type.Assembly == typeof(DataTable).Assembly)
                    return !typeof(DataSet).IsAssignableFrom(type);

                // Outside System.Data, only types from the core library assembly are considered.
                if (type.Assembly != typeof(object).Assembly)
                    return false;

                // Core library types must be primitives, enums, or one of the listed value and
                // collection types. UnitySerializationHolder is matched by its full name because
                // it is not public and cannot be named with typeof.
                return type.IsPrimitive || type.IsEnum
                    || type == typeof(object) || type == typeof(string) || type == typeof(decimal)
                    || type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(DateTimeOffset)
                    || type == typeof(Guid) || type == typeof(DBNull) || type == typeof(Version)
                    || type == typeof(System.Collections.BitArray) || type == typeof(System.Collections.Hashtable)
                    || type == typeof(System.Collections.ArrayList)
                    || type.FullName == "System.UnitySerializationHolder";
            }
        }

        /// <summary>
        /// Reads data from a stream until the end is reached. The
        /// data is returned as a byte array. An IOException is
        /// thrown if any of the underlying IO calls fail.
        /// </summary>
        /// <param name="stream">The stream to read data from</param>.
        private byte[] ReadFullStream(Stream stream)
        {
            LogManager.Debug("ReadFullStream_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            // 4096 is only the size of each read. The total length is not limited by it.
            byte[] buffer = new byte[4096];
            using (MemoryStream ms = new MemoryStream())
            {
                while (true)
                {
                    int read = stream.Read(buffer, 0, buffer.Length);
                    // Read returns 0 only at the end of the stream.
                    if (read <= 0)
                    {
                        LogManager.Debug("ReadFullStream_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
                        return ms.ToArray();
                    }
                    ms.Write(buffer, 0, read);
                }
            }
        }

        /// <summary>
        /// Measures a table by serializing it with BinaryFormatter and taking the stream length.
        /// The number reflects the table's current RemotingFormat and is not compressed.
        /// </summary>
        private long GetDataTableSize(DataTable dataTable)
        {
            LogManager.Debug("GetDataTableSize_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());

            long size = 0;
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(ms, dataTable);
                size = ms.Length;
                ms.Close();
            }
            LogManager.Debug("GetDataTableSize:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " dataTable.TableName=" + dataTable.TableName + " size=" + size.ToString());

            LogManager.Debug("GetDataTableSize_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            return size;
        }

        /// <summary>
        /// Writes the buffered export to the server database and remaps its identifiers. When
        /// editique reports are present and that option is enabled, it also copies the data to the
        /// editique database. It moves the treatment to the finished status before copying and to
        /// the sent status at the end. A canevas that did not exist before the call is deleted
        /// again if a later step fails.
        /// </summary>
        public bool CompleteExport(string canevasId, string requeteId, String userName, string dordevioName, out string message)
        {
            // The client address is captured once because it is handed to ThreadCopieBaseEditique
            // through its parameter array.
            String userHost = HttpContext.Current.Request.UserHostAddress.ToString();
            LogManager.Debug("-> CompleteExport_Begin:IP=" + userHost + " canevasId=" + canevasId);
            message = string.Empty;

            // Success is overwritten at each step. Its final value decides the cache cleanup, the
            // rollback and the last status update.
            bool success = false;
            // True only when GetFlagEditique finds marked reports and the editique option is on.
            // The cache entry is then kept for ThreadCopieBaseEditique, which removes it itself.
            bool copieBaseEditiqueEnTache = false;
            int canevasID = -1;

            // Only a canevas created by this export is deleted on failure. A canevas that existed
            // before keeps whatever was written to it.
            bool nouveauCanevas = false;
            try
            {
                // This reads the buffer filled by StockDataTableToExport. If it is missing, the
                // try body is skipped and the method returns false with an empty message.
                DataSet dataSetInCache = (DataSet)CacheManager.GetObject("Export-" + canevasId + "-" + userName);
                if (dataSetInCache != null)
                {
                    // The first cached table must be the RGE table, and its first row must hold an
                    // int CANEVAS_ID. The cast fails for any other type.
                    canevasID = (int)dataSetInCache.Tables[0].Rows[0]["CANEVAS_ID"];
                    // Existence is checked before any row is written. After the bulk copy the
                    // canevas would always be found.
                    using (DataSet ds = RecuperationInformationsCanevas(dordevioName, canevasID.ToString()))
                    {
                        if (ds.Tables[0].Rows.Count == 0)
                            nouveauCanevas = true;
                    }

                    string dordevioConnectString = string.Format(DefaultSourceConnectString, dordevioName);
                    DorreNorset objectRD = new DorreNorset();
                    // Settings are created outside the inner try because the finally block reopens
                    // a connection with them to delete a new canevas.
                    DorreNorSvcSettings settings = new DorreNorSvcSettings(dordevioConnectString, dordevioConnectString);
                    try
                    {
                        // This connection serves the bulk copies, the identifier remapping and the
                        // rollback delete. The treatment status methods open their own
                        // connections.
                        using (SqlConnection conn = settings.BirectionalConnection.OpenServerDbConnetion())
                        {
                            // The finished status is stored first. If no treatment row matches
                            // canevas, user and request id, nothing is copied and the call fails.
                            success = ModifierStatutTraitement(dordevioName, canevasId, requeteId, (int)DbCommon.SttStatut.StatutTraitementImportTermine, userName);
                            if (!success)
                                throw new Exception("CompleteExport : impossible de mettre à jour le statut (3) sur le serveur ! ");
                            try
                            {
                                // The server copy of the main row is written as extracted by this
                                // user, so the canevas stays locked to them until
                                // TerminerTraitementExport unlocks it.
                                dataSetInCache.Tables[0].Rows[0]["RGE_FLAG_EXTRAIT"] = 1;
                                dataSetInCache.Tables[0].Rows[0]["RGE_EXTRAIT_NOM"] = userName;
                                // The editique flag is read from the cached data before the bulk
                                // copy. The cached rows still carry the -10 marker at this point.
                                copieBaseEditiqueEnTache = GetFlagEditique(dataSetInCache);
                                // The main RGE table goes first, then the other tables in cache
                                // order. The copy stops at the first table that fails.
                                success = objectRD.BulkCopyRGMainData(conn, null, dataSetInCache.Tables[0]);
                                if (success)
                                {
                                    // The loop starts at 1 because Tables[0] was already copied by
                                    // BulkCopyRGMainData.
                                    for (int i = 1; i < dataSetInCache.Tables.Count; i++)
                                    {
                                        success = objectRD.BulkCopyDataTable(conn, null, dataSetInCache.Tables[i]);
                                        if (!success)
                                            break;
                                    }
                                }

                                // Identifiers are remapped only when every table was copied. A
                                // failed copy of a new canevas is deleted instead.
                                if (success)
                                {
                                    // The remapping has to run after all tables are written,
                                    // because its joins link rows across tables.
                                    ModifieIdentifiants(canevasID, conn);
                                }
                                else if (nouveauCanevas)
                                {
                                    // The rollback delete runs inside an empty catch so that a
                                    // delete failure does not replace the copy failure.
                                    try
                                    {
                                        DeleteCanevas(canevasID, conn);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            catch (Exception exception)
                            {
                                // An exception during copy or remapping gets the same rollback as
                                // a false result, then is rethrown. The finally block and the
                                // outer catch both still run.
                                success = false;
                                if (nouveauCanevas)
                                {
                                    try
                                    {
                                        DeleteCanevas(canevasID, conn);
                                    }
                                    catch
                                    {
                                    }
                                }
                                LogManager.Debug("-> CompleteExport_Catch:IP=" + userHost + " canevasId=" + canevasId + " ex.Message=" + exception.Message);
                                // Rethrowing sends the error to the outer catch, which fills
                                // message. The finally block first removes the cache entry because
                                // success is false.
                                throw;
                            }
                        }
                    }
                    finally
                    {
                        // The cache entry is removed here unless an editique copy is both needed
                        // and possible. In that case ThreadCopieBaseEditique consumes the entry
                        // and removes it itself.
                        if (!copieBaseEditiqueEnTache || !success)
                        {
                            CacheManager.Remove("Export-" + canevasId + "-" + userName);
                        }
                        else
                        {
                            // The editique connection string is formatted with the dordevio name,
                            // just like the source string.
                            string editiqueConnectString = string.Format(DefaultEditiqueConnectString, dordevioName);
                            // The order of this array must match the indexes read in
                            // ThreadCopieBaseEditique. Index 0 is canevasId, 1 userName, 2 the int
                            // id, 3 the host, 4 the connection string, 5 the timeout and 6 the
                            // bulk copy value.
                            object[] parametres = { canevasId, userName, canevasID, userHost, editiqueConnectString, SqlCommandTimeout.ToString(), BulkCopyRange.ToString() };
                            // Despite its name, the copy runs synchronously in this request. Its
                            // result replaces success, so a failed editique copy fails the whole
                            // call even though the main database was written.
                            success = ThreadCopieBaseEditique(parametres);
                            // When the editique copy fails for a new canevas, the canevas is also
                            // deleted from the main database, keeping both databases without it.
                            if (!success && nouveauCanevas)
                            {
                                using (SqlConnection conn = settings.BirectionalConnection.OpenServerDbConnetion())
                                {
                                    try
                                    {
                                        DeleteCanevas(canevasID, conn);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from any step end here. message receives the canevas id and the exception
                // text.
                success = false;
                LogManager.Debug("-> CompleteExport_Catch:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasId);
                LogManager.Fatal(@"CompleteExport : CANEVAS " + canevasId + " ----- " + ex);
                message += "CanevasId : " + canevasId + ". " + ex.Message;
            }
            LogManager.Debug("-> CompleteExport_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasId);

            // The sent status is written only after a full success. This call sits outside the try
            // block, so a failure here reaches the client as an exception rather than through
            // message.
            if (success)
            {
                success = ModifierStatutTraitement(dordevioName, canevasId, requeteId, (int)DbCommon.SttStatut.StatutTraitementImportEnvoye, userName);
                if (!success)
                    throw new Exception("CompleteExport : impossible de mettre à jour le statut (4) sur le serveur ! ");
            }

            return success;
        }

        /// <summary>
        /// When the setting useQualifControl is exactly "1", the qualification check is skipped:
        /// query is emptied and true is returned. Otherwise the result and query come from
        /// RegleQualif.GetRegleQualif.
        /// </summary>
        public bool V_Lien_ActeurQualification(string _user,string dordevioName, int mission, Dictionary<int, List<int>> rubrique_famille, out string query)
        {
            try
            {

                if(System.Configuration.ConfigurationManager.AppSettings["useQualifControl"]=="1")
                {
                    query="";
                    return true;
                }
                else
                {
                     return RegleQualif.GetRegleQualif(_user,dordevioName, mission, rubrique_famille, out  query);
                }
            }
            catch (Exception e)
            {
                // Only the original message is kept in the new exception. The original exception
                // is not attached as an inner exception.
                throw new Exception("-> Exception dans la fonction V_Lien_ActeurQualification. Message : " + e.Message);
            }
        }


        /// <summary>
        /// Copies the buffered export into the editique database, remaps its identifiers there, and
        /// removes the cache entry. Errors are logged and turned into a false result rather than
        /// thrown.
        /// </summary>
        private bool ThreadCopieBaseEditique(Object parameters)
        {
            // The caller packs the arguments into an object array. A different layout or order
            // would misread every value below.
            Object[] keysArray = parameters as Object[];
            String canevasId = Convert.ToString(keysArray[0]);
            String userName = Convert.ToString(keysArray[1]);
            int canevasID = Convert.ToInt32(keysArray[2]);
            // The address is prefixed with a space, so it is never empty. ModifieIdentifiants and
            // DeleteCanevas therefore log this value instead of reading HttpContext.
            String hostAddress = " " + Convert.ToString(keysArray[3]);
            string editiqueConnectString = Convert.ToString(keysArray[4]);
            string commandTimeOut = Convert.ToString(keysArray[5]);
            string bulkCopyRange = Convert.ToString(keysArray[6]);

            LogManager.Debug("-> ThreadCopieBaseEditique_Begin:IP=" + hostAddress + " canevasId=" + canevasId);
            bool success = false;
            try
            {
                // The same cache entry that CompleteExport copied to the main database. Its report
                // rows still carry the -10 marker.
                DataSet dataSetInCache = (DataSet)CacheManager.GetObject("Export-" + canevasId + "-" + userName);
                if (dataSetInCache != null)
                {
                    try
                    {
                        DorreNorset objectRD = new DorreNorset();
                        // The editique string is used for both sides of the connection settings.
                        DorreNorSvcSettings settingsEdit = new DorreNorSvcSettings(editiqueConnectString, editiqueConnectString);
                        using (SqlConnection connEditique = settingsEdit.BirectionalConnection.OpenServerDbConnetion())
                        {
                            try
                            {
                                // These overloads receive the configured timeout and bulk copy
                                // value as strings.
                                success = objectRD.BulkCopyRGMainData(connEditique, null, dataSetInCache.Tables[0], commandTimeOut, bulkCopyRange);
                                if (success)
                                {
                                    for (int i = 1; i < dataSetInCache.Tables.Count; i++)
                                    {
                                        success = objectRD.BulkCopyDataTable(connEditique, null, dataSetInCache.Tables[i], commandTimeOut, bulkCopyRange);
                                        if (!success)
                                            break;
                                    }
                                }

                                // success is lowered while the remapping runs, so an exception
                                // from it leaves false. It is set back to true only after
                                // ModifieIdentifiants returns.
                                if (success)
                                {
                                    success = false;
                                    ModifieIdentifiants(canevasID, connEditique, hostAddress, commandTimeOut);
                                    success = true;
                                }
                                else
                                {
                                    // On a failed copy, the canevas is deleted from the editique
                                    // database whether or not it was new there. The main database
                                    // only rolls back new ones.
                                    try
                                    {
                                        DeleteCanevas(canevasID, connEditique, hostAddress, commandTimeOut);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            catch (Exception exception)
                            {
                                // An exception also triggers the delete, then is rethrown to the
                                // outer catch, which records it and returns false.
                                success = false;
                                try
                                {
                                    DeleteCanevas(canevasID, connEditique, hostAddress, commandTimeOut);
                                }
                                catch
                                {
                                }
                                LogManager.Debug("-> ThreadCopieBaseEditique_Catch:IP=" + hostAddress + " canevasId=" + canevasId + " ex.Message=" + exception.Message);
                                throw;
                            }
                        }
                    }
                    finally
                    {
                        // Once the entry was found, it is removed whatever the outcome, ending the
                        // export buffer's life.
                        CacheManager.Remove("Export-" + canevasId + "-" + userName);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged here and not propagated. CompleteExport sees them only through
                // the false result.
                success = false;
                LogManager.Debug("-> ThreadCopieBaseEditique_Catch:IP=" + hostAddress + " canevasId=" + canevasId + " ex.Message=" + ex.Message);
                LogManager.Fatal(@"ThreadCopieBaseEditique : CANEVAS " + canevasId + " ----- " + ex);
            }
            LogManager.Debug("-> ThreadCopieBaseEditique_End:IP=" + hostAddress + " canevasId=" + canevasId);
            return success;
        }

        /// <summary>
        /// Returns true when the UseBaseDonneesEditique setting is true and at least one
        /// T_RAPPORT_RPT row carries the -10 marker set by StockDataTableToExport.
        /// </summary>
        private bool GetFlagEditique(DataSet dataSetInCache)
        {
            bool useBdEdit = false;
            // A missing setting counts as "false". bool.Parse accepts only true or false (case
            // ignored) and throws on any other text.
            if (bool.Parse((ConfigurationManager.AppSettings["UseBaseDonneesEditique"] == null) ? "false" : ConfigurationManager.AppSettings["UseBaseDonneesEditique"]))
            {
                foreach (DataTable dataTable in dataSetInCache.Tables)
                {
                    // The table name is compared upper-cased, and empty report tables are skipped.
                    if (dataTable.TableName.ToUpper() == "T_RAPPORT_RPT" && dataTable.Rows.Count > 0)
                    {
                        // A report table without an RPT_EDITIQUE column never sets the flag.
                        int indexEdit = dataTable.Columns.IndexOf("RPT_EDITIQUE");
                        if (indexEdit > -1)
                        {
                            foreach (DataRow drRow in dataTable.Rows)
                            {
                                // Comparing the value as text matches -10 whatever its numeric
                                // column type is.
                                if (drRow[indexEdit].ToString() == "-10")
                                {
                                    useBdEdit = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (useBdEdit)
                        break;
                }
            }
            return useBdEdit;
        }

        /// <summary>
        /// Last step of an export. It deletes the user's treatment row and unlocks the canevas if
        /// this user holds the lock. It must come after CompleteExport, which leaves the canevas
        /// locked to the exporting user.
        /// </summary>
        public bool TerminerTraitementExport(string canevasId, string requeteId, String userName, string dordevioName, out string message)
        {
            message = string.Empty;
            bool success = false;
            long canevasIdLong = -1;
            LogManager.Debug("-> TerminerTraitementExport_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasId);
            try
            {
                // canevasId must parse as a long. Example: "123" continues, while "abc" or ""
                // leads to the conversion message and false, without an exception.
                if (!long.TryParse(canevasId, out canevasIdLong))
                    canevasIdLong = -1;
                // Negative values such as "-5" parse but are handled like unparsable ones.
                if (canevasIdLong > -1)
                {
                    string dordevioConnectString = string.Format(DefaultSourceConnectString, dordevioName);
                    DorreNorSvcSettings settings = new DorreNorSvcSettings(dordevioConnectString, dordevioConnectString);
                    // This connection is used only for the unlock. SupprimerTraitement opens its
                    // own.
                    using (SqlConnection conn = settings.BirectionalConnection.OpenServerDbConnetion())
                    {
                        // SupprimerTraitement is true only when no row remains for this canevas
                        // and request. If it succeeds, the main row is then unlocked, but only if
                        // it is extracted under this user's name.
                        success = SupprimerTraitement(dordevioName, canevasId, requeteId, userName);
                        if (!success)
                            throw new Exception("TerminerTraitementExport : impossible de supprimer la ligne de traitement sur le serveur ! ");
                        else
                            UnlockCanevas(canevasIdLong, userName, conn);

                        success = true;
                    }

                }
                else
                {
                    // The conversion failure is reported through message only; nothing is logged.
                    message = "CanevasId : " + canevasId + ". TerminerTraitementExport : erreur de conversion 'long'. Impossible de terminer l'export de canevas, veuillez contacter l'assistance.";
                }
            }
            catch (Exception ex)
            {
                success = false;
                LogManager.Fatal(@"TerminerTraitementExport : CANEVAS " + canevasId + " ----- " + ex);
                message += "CanevasId : " + canevasId + ". " + ex.Message;
                LogManager.Debug("-> TerminerTraitementExport_Catch:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasId);
            }
            LogManager.Debug("-> TerminerTraitementExport_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasId);
            return success;
        }

        /// <summary>
        /// Sets RPT_EDITIQUE to 1 on unassigned reports of one canevas. A report qualifies when it
        /// has no NI1 link or its NI1 is locked, and when the canevas state is at least 2. Errors
        /// are swallowed and reported only as false.
        /// </summary>
        private bool ModifierStatutEditique(string canevasID, SqlConnection conn)
        {
            bool success = true;
            try
            {
                LogManager.Debug("ModifierStatutEditique_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasID.ToString());
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = SqlCommandTimeout;
                    // Reports whose RPT_EDITIQUE is already set are untouched, so repeating the
                    // call changes nothing more.
                    cmd.CommandText =
                                        @"UPDATE RPT SET RPT_EDITIQUE = 1
                                        FROM T_RAPPORT_RPT RPT inner join T_RENSEIGNEMENTS_GENERAUX_RGE RGE on RPT.CANEVAS_ID = RGE.CANEVAS_ID
                                        WHERE RPT_EDITIQUE IS NULL
                                            AND (RPT.NI1_ID IS NULL OR (RPT.NI1_ID IS NOT NULL AND EXISTS(SELECT * FROM T_NIVEAU1_NI1 NI1 WHERE NI1.NI1_ID = RPT.NI1_ID AND NI1.NI1_VERROU = 1)))
                                            AND RGE.RGE_ETAT>=2 AND RPT.CANEVAS_ID = @CANEVAS_ID";
                    cmd.Parameters.AddWithValue("@CANEVAS_ID", canevasID);
                    cmd.ExecuteNonQuery();
                }
                LogManager.Debug("ModifierStatutEditique_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasID.ToString());
            }
            catch
            {
                success = false;
                LogManager.Debug("-> ModifierStatutEditique_Catch:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasID);
            }
            return success;
        }

        /// <summary>
        /// Replaces the client's source filter with a server-built filter bound to the resolved
        /// connection, then returns the settings' SourceDataSet together with the connection
        /// status. Errors are returned through message, with an empty result object.
        /// </summary>
        public DorreNorset GetRgFilteredData(DorreNorSvcSettings settings, string dordevioName, out string message)
        {
            LogManager.Debug("-> GetRgFilteredData_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            message = string.Empty;
            DorreNorset objectRD = new DorreNorset();

            try
            {
                // A null settings argument is reported through both the status and message.
                if (settings == null)
                {
                    objectRD.Status.ApplicationMessage = ERR_ENTRY_PARAM_ERROR;
                    throw new ApplicationException(ERR_ENTRY_PARAM_ERROR);
                }

                // An empty server connection string falls back to the configured default before
                // formatting.
                if (settings.BirectionalConnection != null && string.IsNullOrEmpty(settings.BirectionalConnection.ServerConnectionString))
                {
                    settings.BirectionalConnection.ServerConnectionString = DefaultSourceConnectString;
                }

                // The name is formatted in here, so a client-supplied string may also carry a {0}
                // placeholder. A null BirectionalConnection throws at this line and is reported
                // through message.
                settings.BirectionalConnection.ServerConnectionString = string.Format(settings.BirectionalConnection.ServerConnectionString, dordevioName);
                // Only FilterFields survive from the client's filter. The rest of the filter
                // object is rebuilt on the server.
                DordevioCanevasFilter rcf = new DordevioCanevasFilter(settings.BirectionalConnection);
                rcf.FilterFields = settings.SourceFilter.FilterFields;
                settings.SourceFilter = rcf;
                // SourceDataSet is read after the filter has been replaced.
                objectRD.Dataset = settings.SourceDataSet;
                objectRD.Status = settings.BirectionalConnection.Status;
            }
            catch (Exception ex)
            {
                LogManager.Fatal(ex);
                LogManager.Debug("-> GetRgFilteredData_Catch:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
                message = ex.Message;
            }
            LogManager.Debug("-> GetRgFilteredData_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            return objectRD;
        }

        /// <summary>
        /// Same flow as GetRgFilteredData, but it also copies the client's OrderByFields and
        /// returns SourceViewDataSet instead of SourceDataSet.
        /// </summary>
        public DorreNorset GetRgFilteredDataView(DorreNorSvcSettings settings, string dordevioName, out string message)
        {
            LogManager.Debug("-> GetRgFilteredDataView_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            message = string.Empty;
            DorreNorset objectRD = new DorreNorset();

            try
            {
                if (settings == null)
                {
                    objectRD.Status.ApplicationMessage = ERR_ENTRY_PARAM_ERROR;
                    throw new ApplicationException(ERR_ENTRY_PARAM_ERROR);
                }

                if (settings.BirectionalConnection != null && string.IsNullOrEmpty(settings.BirectionalConnection.ServerConnectionString))
                {
                    settings.BirectionalConnection.ServerConnectionString = DefaultSourceConnectString;
                }

                settings.BirectionalConnection.ServerConnectionString = string.Format(settings.BirectionalConnection.ServerConnectionString, dordevioName);
                DordevioCanevasFilter rcf = new DordevioCanevasFilter(settings.BirectionalConnection);
                rcf.FilterFields = settings.SourceFilter.FilterFields;
                // Ordering is kept here, unlike GetRgFilteredData, which copies only the filter
                // fields.
                rcf.OrderByFields = settings.SourceFilter.OrderByFields;
                settings.SourceFilter = rcf;
                // RgFilteredDataCount relies on this method and counts the rows of the returned
                // Tables[0].
                objectRD.Dataset = settings.SourceViewDataSet;
                objectRD.Status = settings.BirectionalConnection.Status;
            }
            catch (Exception ex)
            {
                LogManager.Fatal(ex);
                LogManager.Debug("-> GetRgFilteredDataView_Catch:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
                message = ex.Message;
            }
            LogManager.Debug("-> GetRgFilteredDataView_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            return objectRD;
        }

        /// <summary>
        /// Writes a client DataSet's main RGE data into the named database through
        /// DorreNorset.BulkCopyRGMainData. It returns that object's status, with any error text in
        /// message.
        /// </summary>
        public ServiceStatus BulkCopyRGMainData(DataSet ds, string dordevioName, out string message)
        {
            LogManager.Debug("-> BulkCopyRGMainData_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            message = string.Empty;

            string dordevioConnectString = string.Format(DefaultSourceConnectString, dordevioName);
            DorreNorset objectRD = new DorreNorset();

            try
            {
                DorreNorSvcSettings settings = new DorreNorSvcSettings(dordevioConnectString, dordevioConnectString);

                // A null DataSet is rejected before any connection is opened.
                if (ds == null)
                {
                    objectRD.Status.ApplicationMessage = ERR_ENTRY_PARAM_ERROR;
                    throw new ApplicationException(ERR_ENTRY_PARAM_ERROR);
                }

                // The connection is opened outside a using block, so the finally block below
                // handles all cleanup.
                SqlConnection dbConnection = settings.BirectionalConnection.OpenServerDbConnetion();
                objectRD.Dataset = ds;
                try
                {
                    // The result of the bulk copy is not read here; the outcome travels in
                    // objectRD.Status.
                    objectRD.BulkCopyRGMainData(dbConnection);
                }
                finally
                {
                    // The connection is closed if open, its pool is cleared and it is disposed,
                    // even when the copy throws.
                    if (dbConnection != null)
                    {
                        if (dbConnection.State == ConnectionState.Open)
                            dbConnection.Close();
                        // ClearPool discards the pooled connections that share this connection
                        // string, so the next call opens a new physical connection.
                        SqlConnection.ClearPool(dbConnection);
                        dbConnection.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Fatal(ex);
                LogManager.Debug("-> BulkCopyRGMainData_Catch:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
                message = ex.Message;
            }
            LogManager.Debug("-> BulkCopyRGMainData_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            return objectRD.Status;
        }

        /// <summary>
        /// Same flow as BulkCopyRGMainData, but copies into dest_table_name. Errors are logged at
        /// debug level only.
        /// </summary>
        public ServiceStatus BulkCopyDataTable(DataSet ds, string dest_table_name, string dordevioName, out string message)
        {
            LogManager.Debug("-> BulkCopyDataTable_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " dest_table_name=" + dest_table_name);
            message = string.Empty;

            string dordevioConnectString = string.Format(DefaultSourceConnectString, dordevioName);
            DorreNorset objectRD = new DorreNorset();
            try
            {
                DorreNorSvcSettings settings = new DorreNorSvcSettings(dordevioConnectString, dordevioConnectString);

                if (ds == null)
                {
                    objectRD.Status.ApplicationMessage = ERR_ENTRY_PARAM_ERROR;
                    throw new ApplicationException(ERR_ENTRY_PARAM_ERROR);
                }

                SqlConnection dbConnection = settings.BirectionalConnection.OpenServerDbConnetion();
                objectRD.Dataset = ds;
                try
                {
                    // The target table name is passed through to DorreNorset unchanged.
                    objectRD.BulkCopyDataTable(dbConnection, dest_table_name);
                }
                finally
                {
                    if (dbConnection != null)
                    {
                        if (dbConnection.State == ConnectionState.Open)
                            dbConnection.Close();
                        SqlConnection.ClearPool(dbConnection);
                        dbConnection.Dispose();
                    }
                }

            }
            catch (Exception ex)
            {
                LogManager.Debug("-> BulkCopyDataTable_Catch:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " dest_table_name=" + dest_table_name);
                message = ex.Message;
            }
            LogManager.Debug("-> BulkCopyDataTable_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " dest_table_name=" + dest_table_name);
            return objectRD.Status;
        }

        /// <summary>
        /// Builds a base filter for the client from default unit and order ids and binds it to the
        /// resolved connection. It returns null, with message set, on error.
        /// </summary>
        public DordevioCanevasFilter GetRgBaseFilter(DorreNorSvcSettings settings, string dordevioName, string defaultUniteId, string defaultOrdreId, out string message)
        {
            LogManager.Debug("-> GetRgBaseFilter_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            message = string.Empty;
            try
            {
                // Empty connection strings fall back to the default, which is then formatted with
                // the dordevio name. Null settings throw here and end in the catch.
                if (settings.BirectionalConnection != null && string.IsNullOrEmpty(settings.BirectionalConnection.ServerConnectionString))
                {
                    settings.BirectionalConnection.ServerConnectionString = DefaultSourceConnectString;
                }

                settings.BirectionalConnection.ServerConnectionString = string.Format(settings.BirectionalConnection.ServerConnectionString, dordevioName);

                // The filter is built from the two default ids and the name. The connection is
                // attached only afterwards.
                DordevioCanevasFilter filter = new DordevioCanevasFilter(defaultUniteId, defaultOrdreId, dordevioName);
                if (settings != null)
                    filter.DbConnection = settings.BirectionalConnection;
                return filter;
            }
            catch (Exception ex)
            {
                LogManager.Fatal(ex);
                LogManager.Debug("-> GetRgBaseFilter_Catch:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
                message = ex.Message;
            }
            LogManager.Debug("-> GetRgBaseFilter_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            // Reached only after an exception, since the try block returns the filter.
            return null;
        }

        /// <summary>
        /// Loads the choice list for one filter field. Field metadata comes from a server-built
        /// filter, not from the client object. It returns an empty list when nothing applies and
        /// null after an error.
        /// </summary>
        public NameValueList GetChoiceList(DordevioFilterField dordevio_field, string str_connet_string, string dordevioName, out string message)
        {
            LogManager.Debug("-> GetChoiceList_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            message = string.Empty;
            DordevioSelectionList rsl = null;
            try
            {
                NameValueList nvl = new NameValueList();
                // A null field yields an empty list, not an error.
                if (dordevio_field == null)
                {
                    return nvl;
                }
                // An empty connection string falls back to the list database setting.
                if (string.IsNullOrEmpty(str_connet_string))
                {
                    str_connet_string = DefaultListsConnectString;
                }
                // The list's table and field names are the service's own, found by the field's name.
                DordevioFilterField base_field = new DordevioCanevasFilter("0", "0", dordevioName)[dordevio_field.FieldName];
                // The field is looked up by name in a new filter. An unknown name or a field
                // without a selection list yields an empty list.
                rsl = base_field == null ? null : base_field.SelectionList;
                if (rsl == null)
                {
                    return nvl;
                }
                // The selection list reads its items from the chosen connection.
                rsl.ConnectionString = str_connet_string;
                return rsl.LoadDbItems();
            }
            catch (Exception ex)
            {
                LogManager.Fatal(ex);
                LogManager.Debug("-> GetChoiceList_Catch:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
                message = ex.Message;
            }
            LogManager.Debug("-> GetChoiceList_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            // Null distinguishes an error from an empty list.
            return null;
        }

        /// <summary>
        /// Returns the configured import limit, or 10 when it is missing or not an integer.
        /// </summary>
        public int GetMaxAllowedImportCount(out string message)
        {
            LogManager.Debug("-> GetMaxAllowedImportCount_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            message = string.Empty;
            // The default is kept if TryParse is never reached because of an exception.
            int retValue = default_max_RG_IMPORT_COUNT;
            try
            {
                // GetAppConfigValue returns "" for a missing key, and TryParse then fails.
                // Example: "25" gives 25, while "" or "ten" gives 10.
                if (!int.TryParse(GetAppConfigValue(CFG_MAX_RG_IMPORT_COUNT), out retValue))
                {
                    return default_max_RG_IMPORT_COUNT;
                }
            }
            catch (Exception ex)
            {
                LogManager.Fatal(ex);
                LogManager.Debug("-> GetMaxAllowedImportCount_Catch:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
                message = ex.Message;
            }
            LogManager.Debug("-> GetMaxAllowedImportCount_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            return retValue;
        }

        /// <summary>
        /// Runs str_sql_select_cmd as given against the resolved database and returns its first
        /// result table compressed with CompressDataTableInBytes. rowsCount is set, and the result
        /// is null after any error.
        /// </summary>
        public byte[] GetDorreNorset(DorreNorSvcSettings settings, string str_sql_select_cmd, string dordevioName, out int rowsCount, out string message)
        {
            LogManager.Debug("-> GetDorreNorset_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            message = string.Empty;
            rowsCount = 0;
            DorreNorset rds = new DorreNorset();
            byte[] dataTableInBytes = null;

            try
            {
                // Both settings and a non-empty command are required.
                if (settings == null || string.IsNullOrEmpty(str_sql_select_cmd))
                {
                    rds.Status.ApplicationMessage = ERR_ENTRY_PARAM_ERROR;
                    throw new ApplicationException(ERR_ENTRY_PARAM_ERROR);
                }

                // The connection string fallback and formatting follow the same pattern as the
                // other settings-based methods.
                if (settings.BirectionalConnection != null && string.IsNullOrEmpty(settings.BirectionalConnection.ServerConnectionString))
                    settings.BirectionalConnection.ServerConnectionString = DefaultSourceConnectString;

                settings.BirectionalConnection.ServerConnectionString = string.Format(settings.BirectionalConnection.ServerConnectionString, dordevioName);

                // A null connection is turned into ERR_DB_CONNECTION.
                SqlConnection conn = settings.BirectionalConnection.OpenServerDbConnetion();
                if (conn == null)
                {
                    rds.Status.ApplicationMessage = ERR_DB_CONNECTION;
                    throw new ApplicationException(ERR_DB_CONNECTION);
                }

                // The command gets the configured timeout, in seconds.
                using (SqlDataAdapter da = new SqlDataAdapter(new SqlCommand(str_sql_select_cmd, conn) { CommandTimeout = SqlCommandTimeout }))
                {
                    DataSet ds = new DataSet();
                    try
                    {
                        da.Fill(ds);
                    }
                    catch (SqlException sqlEx)
                    {
                        rds.Status.DbSqlException = sqlEx;
                        throw;
                    }
                    catch (Exception ex)
                    {
                        rds.Status.ApplicationException = ex;
                        throw;
                    }
                    finally
                    {
                        // The connection is closed and its pool cleared before compression, so the
                        // compression works only on in-memory data.
                        conn.Close();
                        da.Dispose();
                        conn.Dispose();
                        SqlConnection.ClearPool(conn);
                    }

                    // Only Tables[0] is returned. Further result sets of a multi-statement command
                    // are dropped.
                    rowsCount = ds.Tables[0].Rows.Count;
                    // The whole result goes back in one payload. Paging exists only in
                    // GetDorreNorsetToImport.
                    dataTableInBytes = CompressDataTableInBytes(ds.Tables[0]);
                }
            }
            catch (Exception ex)
            {
                LogManager.Fatal(ex);
                LogManager.Debug("-> GetDorreNorset_Catch:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
                message = ex.Message;
            }
            LogManager.Debug("-> GetDorreNorset_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            return dataTableInBytes;
        }

        /// <summary>
        /// Paged import. On the first call it runs the query; when there are more rows than the
        /// page size, it caches them and returns the first page. Later calls return the next page
        /// from the cache. rowIndexStart carries the position between calls, and 0 on return means
        /// there are no more pages.
        /// </summary>
        public byte[] GetDorreNorsetToImport(string canevasId, String userName, DorreNorSvcSettings settings, string str_sql_select_cmd,
            string dordevioName, bool isFirstCall, ref int rowIndexStart, out int rowsCount, out int totalRowsCount, out string message)
        {
            LogManager.Debug("-> GetDorreNorsetToImport_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasId);
            message = string.Empty;
            rowsCount = 0;
            totalRowsCount = 0;
            DorreNorset rds = new DorreNorset();
            DataSet dataSet = new DataSet();
            // The page size is re-read from configuration on each call.
            int maxRG = WsExchangeRange;
            byte[] dataTableInBytes = null;
            try
            {
                // Only the first call runs SQL. Later calls rely entirely on the cache entry keyed
                // by canevasId and userName.
                if (isFirstCall)
                {
                    if (settings == null || string.IsNullOrEmpty(str_sql_select_cmd))
                    {
                        rds.Status.ApplicationMessage = ERR_ENTRY_PARAM_ERROR;
                        throw new ApplicationException(ERR_ENTRY_PARAM_ERROR);
                    }

                    if (settings.BirectionalConnection != null && string.IsNullOrEmpty(settings.BirectionalConnection.ServerConnectionString))
                        settings.BirectionalConnection.ServerConnectionString = DefaultSourceConnectString;

                    settings.BirectionalConnection.ServerConnectionString = string.Format(settings.BirectionalConnection.ServerConnectionString, dordevioName);

                    SqlConnection conn = settings.BirectionalConnection.OpenServerDbConnetion();
                    if (conn == null)
                    {
                        rds.Status.ApplicationMessage = ERR_DB_CONNECTION;
                        throw new ApplicationException(ERR_DB_CONNECTION);
                    }
                    else
                    {
                        using (SqlDataAdapter da = new SqlDataAdapter(new SqlCommand(str_sql_select_cmd, conn) { CommandTimeout = SqlCommandTimeout }))
                        {
                            try
                            {
                                da.Fill(dataSet);
                            }
                            catch (SqlException sqlEx)
                            {
                                rds.Status.DbSqlException = sqlEx;
                                throw;
                            }
                            catch (Exception ex)
                            {
                                rds.Status.ApplicationException = ex;
                                throw;
                            }
                            finally
                            {
                                conn.Close();
                                da.Dispose();
                                conn.Dispose();
                                SqlConnection.ClearPool(conn);
                            }

                            // A result of exactly the page size or fewer goes back in one call.
                            if (dataSet.Tables[0].Rows.Count > maxRG)
                            {
                                // The cached copy keeps only column names and types. Keys and
                                // constraints of the query result are not carried over.
                                DataTable dataTableInCache = new DataTable(dataSet.Tables[0].TableName);
                                for (int i = 0; i < dataSet.Tables[0].Columns.Count; i++)
                                {
                                    // The column order of the query result is preserved, so the
                                    // values of each row line up with the new columns.
                                    dataTableInCache.Columns.Add(dataSet.Tables[0].Columns[i].ColumnName, dataSet.Tables[0].Columns[i].DataType);
                                }
                                dataTableInCache.BeginLoadData();
                                foreach (DataRow dr in dataSet.Tables[0].Rows)
                                {
                                    dataTableInCache.LoadDataRow(dr.ItemArray, true);
                                }
                                dataTableInCache.EndLoadData();
                                dataTableInCache.AcceptChanges();

                                // Without the cache entry, later pages could not be served, so a
                                // refused store aborts the import.
                                if (!CacheManager.SetObjet("Import-" + canevasId + "-" + userName, dataTableInCache))
                                {
                                    throw new ApplicationException(@"Erreur CacheManager.SetObjet");
                                }
                                // The first page starts at the rowIndexStart the client sent,
                                // normally 0, and the updated position goes back through the ref
                                // parameter.
                                DataTable dataTable = GetDataTable(dataTableInCache, canevasId, userName, maxRG, ref rowIndexStart);
                                rowsCount = dataTable.Rows.Count;
                                totalRowsCount = dataTableInCache.Rows.Count;
                                // totalRowsCount lets the client know how many rows to expect over
                                // all pages.
                                dataTableInBytes = CompressDataTableInBytes(dataTable);
                            }
                            else
                            {
                                // With a single page the counts are equal and no cache entry is
                                // created.
                                rowsCount = dataSet.Tables[0].Rows.Count;
                                // 0 tells the client that no further call is needed.
                                rowIndexStart = 0;
                                totalRowsCount = rowsCount;
                                dataTableInBytes = CompressDataTableInBytes(dataSet.Tables[0]);
                                rds.Dataset = dataSet;
                            }
                        }
                    }
                }
                else
                {
                    // A missing entry, for example after the last page or without a first call,
                    // raises an error reported through message.
                    DataTable dataTableInCache = CacheManager.GetObject("Import-" + canevasId + "-" + userName) as DataTable;
                    if (dataTableInCache == null)
                    {
                        throw new ApplicationException("Erreur dataTableInCache is null");
                    }

                    // Example with a page size of 100 and 250 cached rows: calls starting at 0,
                    // 100 and 200 return 100, 100 and 50 rows, and the position comes back as 100,
                    // 200 and then 0.
                    DataTable dataTable = GetDataTable(dataTableInCache, canevasId, userName, maxRG, ref rowIndexStart);
                    rowsCount = dataTable.Rows.Count;
                    totalRowsCount = dataTableInCache.Rows.Count;
                    dataTableInBytes = CompressDataTableInBytes(dataTable);

                    // The entry is removed once the last page has been served.
                    if (rowIndexStart == 0)
                    {
                        CacheManager.Remove("Import-" + canevasId + "-" + userName);
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Fatal(ex);
                LogManager.Debug("-> GetDorreNorsetToImport_Catch:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasId);
                message = ex.Message;
            }
            LogManager.Debug("-> GetDorreNorsetToImport_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasId);
            return dataTableInBytes;
        }

        /// <summary>
        /// Gives a synchronization number to every report of the canevas that still has
        /// RPT_SYNCHRO_ID 0, taking numbers from the canevas counter in RGE. It returns true only
        /// when every report was processed.
        /// </summary>
        public bool InitialiserSynchroIDRapports(string canevasId, String userName, DorreNorSvcSettings settings, string dordevioName, out string message)
        {
            bool flagSuccess = false;
            message = string.Empty;
            LogManager.Debug("-> InitialiserSynchroIDRapports_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasId);

            DorreNorset rds = new DorreNorset();

            try
            {
                if (settings == null)
                {
                    rds.Status.ApplicationMessage = ERR_ENTRY_PARAM_ERROR;
                    throw new ApplicationException(ERR_ENTRY_PARAM_ERROR);
                }

                if (settings.BirectionalConnection != null && string.IsNullOrEmpty(settings.BirectionalConnection.ServerConnectionString))
                {
                    settings.BirectionalConnection.ServerConnectionString = DefaultSourceConnectString;
                }

                settings.BirectionalConnection.ServerConnectionString = string.Format(settings.BirectionalConnection.ServerConnectionString, dordevioName);

                // The list is read first, then each report is numbered through its own connection
                // and command.
                List<string> listRapportIDs = GetListRapportsSansSynchroID(canevasId, settings);
                foreach (string rapportID in listRapportIDs)
                {
                    // If one report fails, the reports before it keep their new numbers and the
                    // rest stay at 0.
                    InitialiserSynchroIDRapport(canevasId, rapportID, settings);
                }
                // An empty list also counts as success.
                flagSuccess = true;
            }
            catch (Exception ex)
            {
                LogManager.Fatal(ex);
                LogManager.Debug("-> InitialiserSynchroIDRapports_Catch:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasId);
                message = ex.Message;
            }
            LogManager.Debug("-> InitialiserSynchroIDRapports_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasId);
            return flagSuccess;
        }

        /// <summary>
        /// Returns the distinct ids, as strings, of the canevas reports whose RPT_SYNCHRO_ID is 0.
        /// </summary>
        private List<string> GetListRapportsSansSynchroID(string canevasID, DorreNorSvcSettings settings)
        {
            List<string> listRapportIDs = new List<string>();
            using (SqlConnection conn = settings.BirectionalConnection.OpenServerDbConnetion())
            {
                // DISTINCT makes sure each report is numbered once even if the query would return
                // it twice.
                using (SqlCommand cmd = new SqlCommand(@"SELECT DISTINCT RPT_ID FROM T_RAPPORT_RPT WHERE RPT_SYNCHRO_ID = 0 AND CANEVAS_ID = @CANEVAS_ID", conn))
                {
                    cmd.CommandTimeout = SqlCommandTimeout;
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("@CANEVAS_ID", (object)canevasID ?? DBNull.Value);
                    DataTable dataTable = new DataTable();
                    SqlDataAdapter da = new SqlDataAdapter();
                    da.SelectCommand = cmd;
                    da.Fill(dataTable);
                    foreach (DataRow dr in dataTable.Rows)
                    {
                        listRapportIDs.Add(dr["RPT_ID"].ToString());
                    }
                }
            }
            return listRapportIDs;
        }

        /// <summary>
        /// Takes the next number from RGE_DERNIER_SYNCHRO_ID, stores it back as the last number
        /// used and writes it on one report, all in a single batch.
        /// </summary>
        private void InitialiserSynchroIDRapport(string canevasID, string rapportID, DorreNorSvcSettings settings)
        {
            using (SqlConnection conn = settings.BirectionalConnection.OpenServerDbConnetion())
            {
                LogManager.Debug("InitialiserSynchroIDRapport_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " rapportID=" + rapportID.ToString());
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = SqlCommandTimeout;
                    // Example: with RGE_DERNIER_SYNCHRO_ID at 7, reports 12 and 15 get 8 and 9,
                    // and the counter ends at 9. Without an RGE row, @COMPTEUR stays 0 and the
                    // report receives 0.
                    cmd.CommandText =
                                        @"DECLARE @COMPTEUR INT; SET @COMPTEUR = 0; SELECT @COMPTEUR = (RGE_DERNIER_SYNCHRO_ID + 1) from T_RENSEIGNEMENTS_GENERAUX_RGE where CANEVAS_ID=@CANEVAS_ID; UPDATE T_RENSEIGNEMENTS_GENERAUX_RGE SET RGE_DERNIER_SYNCHRO_ID = @COMPTEUR where CANEVAS_ID=@CANEVAS_ID; UPDATE T_RAPPORT_RPT SET RPT_SYNCHRO_ID = @COMPTEUR WHERE RPT_ID = @RPT_ID and CANEVAS_ID=@CANEVAS_ID;";
                    cmd.Parameters.AddWithValue("@CANEVAS_ID", canevasID);
                    cmd.Parameters.AddWithValue("@RPT_ID", rapportID);
                    // The three statements run as one batch on the same connection.
                    cmd.ExecuteNonQuery();
                }
                LogManager.Debug("InitialiserSynchroIDRapport_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " rapportID=" + rapportID.ToString());
            }
        }

        /// <summary>
        /// Copies at most range rows from the cached table, starting at rowIndexStart. It then sets
        /// rowIndexStart to the next start, or to 0 when the slice reached the last row.
        /// </summary>
        private DataTable GetDataTable(DataTable dataTableInCache, string canevasId, string userName, int range, ref int rowIndexStart)
        {
            LogManager.Debug("GetDataTable_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasId + " dataTableInCache=" + dataTableInCache.TableName);
            DataTable dataTable = new DataTable(dataTableInCache.TableName);
            for (int i = 0; i < dataTableInCache.Columns.Count; i++)
            {
                dataTable.Columns.Add(dataTableInCache.Columns[i].ColumnName, dataTableInCache.Columns[i].DataType);
            }

            // currentIndex counts the rows visited, 1-based, and count counts the rows copied.
            int currentIndex = 0;
            int totalRG = dataTableInCache.Rows.Count;
            int count = 0;
            bool canBeginLoadData = false;

            foreach (DataRow dr in dataTableInCache.Rows)
            {
                currentIndex++;
                // Rows before the start position are skipped, but still counted in currentIndex.
                if ((currentIndex - 1) >= rowIndexStart)
                {
                    count++;
                    if (!canBeginLoadData)
                    {
                        dataTable.BeginLoadData();
                        canBeginLoadData = true;
                    }
                    // Below the limit, rows are copied and the load ends early at the table's last
                    // row. Example: 250 rows starting at 200 with range 100 stop at row 250 after
                    // 50 rows.
                    if (count < range)
                    {
                        dataTable.LoadDataRow(dr.ItemArray, true);
                        if (currentIndex == totalRG)
                        {
                            dataTable.EndLoadData();
                            dataTable.AcceptChanges();
                            break;
                        }
                    }
                    else
                    {
                        // The row that reaches the limit is still copied, so each full slice holds
                        // exactly range rows.
                        dataTable.LoadDataRow(dr.ItemArray, true);
                        dataTable.EndLoadData();
                        dataTable.AcceptChanges();
                        break;
                    }
                }
            }
            // Reaching the last row resets the position to 0, even when the final slice was full.
            // Example: 200 rows, range 100: the second call ends at 200 and returns 0. A start
            // beyond the table copies nothing and also returns 0.
            rowIndexStart = (currentIndex == totalRG) ? 0 : currentIndex;
            LogManager.Debug("GetDataTable_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasId + " dataTableInCache=" + dataTableInCache.TableName);
            return dataTable;
        }

        /// <summary>
        /// Runs the remapping with the request's address and the configured timeout. The empty
        /// strings select those defaults in the overload below.
        /// </summary>
        private void ModifieIdentifiants(long canevasID, SqlConnection conn)
        {
            ModifieIdentifiants(canevasID, conn, string.Empty, string.Empty);
        }

        /// <summary>
        /// For one canevas, replaces each reference that still holds a source-side id with the
        /// current id of the row whose *_OLD_ID matches, then clears the *_OLD_ID columns. A
        /// non-empty hostAddress and timeout replace the HttpContext address and the configured
        /// timeout, so the method can also run for the editique copy.
        /// </summary>
        private void ModifieIdentifiants(long canevasID, SqlConnection conn, string hostAddress, string sqlCommandTimeout)
        {
            LogManager.Debug("ModifieIdentifiants_Begin:IP=" + (hostAddress != string.Empty ? hostAddress : HttpContext.Current.Request.UserHostAddress.ToString()));
            using (SqlCommand cmd = conn.CreateCommand())
            {
                cmd.CommandType = CommandType.Text;
                // The timeout string comes from configuration through ThreadCopieBaseEditique, and
                // Convert.ToInt32 throws if it is not numeric.
                cmd.CommandTimeout = (sqlCommandTimeout != string.Empty ? Convert.ToInt32(sqlCommandTimeout) : SqlCommandTimeout);
                // Example: a T_RAPPORT_RPT row with NI1_ID 5, and a T_NIVEAU1_NI1 row of the same
                // canevas with NI1_OLD_ID 5 and NI1_ID 9012. The report's NI1_ID becomes 9012.
                // Each join also requires the same CANEVAS_ID, and an OLD_ID column is cleared
                // only after every statement that joins on it.
                cmd.CommandText =
                                    @"
        UPDATE child WITH (ROWLOCK) set child.LOC_PARENT_ID=parent.LOC_ID
        from T_LOCALISATION_LOC parent
        inner join T_LOCALISATION_LOC child
        on parent.LOC_OLD_ID=child.LOC_PARENT_ID
        where child.LOC_PARENT_ID is not null and child.CANEVAS_ID=" +
                                    canevasID.ToString() + " and parent.CANEVAS_ID=" +
                                    canevasID.ToString() +

                                    @"
                                        UPDATE T_PROPRIETE_LOCAL_PRL WITH (ROWLOCK) set NI1_ID=ni1.NI1_ID
                                        from T_NIVEAU1_NI1 ni1
                                        where T_PROPRIETE_LOCAL_PRL.NI1_ID is not null and T_PROPRIETE_LOCAL_PRL.NI1_ID=ni1.NI1_OLD_ID and T_PROPRIETE_LOCAL_PRL.CANEVAS_ID=" +
                                    canevasID.ToString() + " and ni1.CANEVAS_ID=" +
                                    canevasID.ToString() +

                                    @"
                                        
                                        UPDATE T_PROPRIETE_LOCAL_PRL WITH (ROWLOCK) set NI3_ID=ni3.NI3_ID
                                        from T_NIVEAU3_NI3 ni3
                                        where T_PROPRIETE_LOCAL_PRL.NI3_ID is not null and T_PROPRIETE_LOCAL_PRL.NI3_ID=ni3.NI3_OLD_ID and T_PROPRIETE_LOCAL_PRL.CANEVAS_ID=" +
                                    canevasID.ToString() + " and ni3.CANEVAS_ID=" +
                                    canevasID.ToString() +

                                    @"
                                        UPDATE T_R_FAMILLE_LOCAL_RUBRIQUE1_FLR1 WITH (ROWLOCK) set NI1_ID=ni1.NI1_ID
                                        from T_NIVEAU1_NI1 ni1
                                        where T_R_FAMILLE_LOCAL_RUBRIQUE1_FLR1.NI1_ID=ni1.NI1_OLD_ID and T_R_FAMILLE_LOCAL_RUBRIQUE1_FLR1.CANEVAS_ID=" +
                                    canevasID.ToString() + " and ni1.CANEVAS_ID=" +
                                    canevasID.ToString() +

                                    @"
                                        UPDATE T_NIVEAU1_NI1 WITH (ROWLOCK) set LOC_ID=loc.LOC_ID
                                        from T_LOCALISATION_LOC loc
                                        where T_NIVEAU1_NI1.LOC_ID=loc.LOC_OLD_ID and T_NIVEAU1_NI1.CANEVAS_ID=" +
                                    canevasID.ToString() + " and loc.CANEVAS_ID=" +
                                    canevasID.ToString() +

                                    @"
                                        UPDATE T_RAPPORT_RPT WITH (ROWLOCK) set NI1_ID=ni1.NI1_ID
                                        from T_NIVEAU1_NI1 ni1
                                        where T_RAPPORT_RPT.NI1_ID=ni1.NI1_OLD_ID and T_RAPPORT_RPT.CANEVAS_ID=" +
                                    canevasID.ToString() + " and ni1.CANEVAS_ID=" +
                                    canevasID.ToString() +

                                    @"
                                        UPDATE T_R_FAMILLE_LOCAL_RUBRIQUE2D_FLR2D WITH (ROWLOCK) set NI2D_ID=ni2d.NI2D_ID
                                        from T_NIVEAU2D_NI2D ni2d
                                        where T_R_FAMILLE_LOCAL_RUBRIQUE2D_FLR2D.NI2D_ID=ni2d.NI2D_OLD_ID and T_R_FAMILLE_LOCAL_RUBRIQUE2D_FLR2D.CANEVAS_ID=" +
                                    canevasID.ToString() + " and ni2d.CANEVAS_ID=" +
                                    canevasID.ToString() +

                                    @"
                                        UPDATE T_NIVEAU2D_NI2D WITH (ROWLOCK) set NI1_ID=ni1.NI1_ID
                                        from T_NIVEAU1_NI1 ni1
                                        where T_NIVEAU2D_NI2D.NI1_ID is not null and T_NIVEAU2D_NI2D.NI1_ID=ni1.NI1_OLD_ID and T_NIVEAU2D_NI2D.CANEVAS_ID=" +
                                    canevasID.ToString() + " and ni1.CANEVAS_ID=" +
                                    canevasID.ToString() +

                                    @"
                                        UPDATE T_R_FAMILLE_LOCAL_RUBRIQUE2V_FLR2V WITH (ROWLOCK) set NI2V_ID=ni2v.NI2V_ID
                                        from T_NIVEAU2V_NI2V ni2v
                                        where T_R_FAMILLE_LOCAL_RUBRIQUE2V_FLR2V.NI2V_ID=ni2v.NI2V_OLD_ID and T_R_FAMILLE_LOCAL_RUBRIQUE2V_FLR2V.CANEVAS_ID=" +
                                    canevasID.ToString() + " and ni2v.CANEVAS_ID=" +
                                    canevasID.ToString() +

                                    @"
                                        UPDATE T_NIVEAU2V_NI2V WITH (ROWLOCK) set NI2D_ID=ni2d.NI2D_ID
                                        from T_NIVEAU2D_NI2D ni2d
                                        where T_NIVEAU2V_NI2V.NI2D_ID is not null and T_NIVEAU2V_NI2V.NI2D_ID=ni2d.NI2D_OLD_ID and T_NIVEAU2V_NI2V.CANEVAS_ID=" +
                                    canevasID.ToString() + " and ni2d.CANEVAS_ID=" +
                                    canevasID.ToString() +

                                    @"
                                        UPDATE T_NIVEAU2V_NI2V WITH (ROWLOCK) set NI1_ID=ni1.NI1_ID
                                        from T_NIVEAU1_NI1 ni1
                                        where T_NIVEAU2V_NI2V.NI1_ID is not null and T_NIVEAU2V_NI2V.NI1_ID=ni1.NI1_OLD_ID and T_NIVEAU2V_NI2V.CANEVAS_ID=" +
                                    canevasID.ToString() + " and ni1.CANEVAS_ID=" +
                                    canevasID.ToString() +

                                    @"
                                        
                                        UPDATE T_R_FAMILLE_LOCAL_RUBRIQUE3_FLR3 WITH (ROWLOCK) set NI3_ID=ni3.NI3_ID
                                        from T_NIVEAU3_NI3 ni3
                                        where T_R_FAMILLE_LOCAL_RUBRIQUE3_FLR3.NI3_ID=ni3.NI3_OLD_ID and T_R_FAMILLE_LOCAL_RUBRIQUE3_FLR3.CANEVAS_ID=" +
                                    canevasID.ToString() + " and ni3.CANEVAS_ID=" +
                                    canevasID.ToString() +

                                    @"
                                        
                                        UPDATE T_NIVEAU3_NI3 WITH (ROWLOCK) set NI2D_ID=ni2d.NI2D_ID
                                        from T_NIVEAU2D_NI2D ni2d
                                        where T_NIVEAU3_NI3.NI2D_ID is not null and T_NIVEAU3_NI3.NI2D_ID=ni2d.NI2D_OLD_ID and T_NIVEAU3_NI3.CANEVAS_ID=" +
                                    canevasID.ToString() + " and ni2d.CANEVAS_ID=" +
                                    canevasID.ToString() +

                                    @"
                                        UPDATE T_NIVEAU3_NI3 WITH (ROWLOCK) set NI2V_ID=ni2V.NI2V_ID
                                        from T_NIVEAU2V_NI2V ni2V
                                        where T_NIVEAU3_NI3.NI2V_ID is not null and T_NIVEAU3_NI3.NI2V_ID=ni2V.NI2V_OLD_ID and T_NIVEAU3_NI3.CANEVAS_ID=" +
                                    canevasID.ToString() + " and ni2v.CANEVAS_ID=" +
                                    canevasID.ToString() +

                                    @"
                                       
                                        UPDATE T_NIVEAU2V_NI2V WITH (ROWLOCK) set NI2V_OLD_ID=NULL where NI2V_OLD_ID is not null and CANEVAS_ID=" +
                                    canevasID.ToString() +

                                    @"
                                        UPDATE T_OBSERVATION_OBS WITH (ROWLOCK) set NIV_ID_EQUIP_REPRISE=ni1.NI1_ID
                                        from T_NIVEAU1_NI1 ni1
                                        where T_OBSERVATION_OBS.NIV_ID_EQUIP_REPRISE is not null and T_OBSERVATION_OBS.NIV_ID_EQUIP_REPRISE=ni1.NI1_OLD_ID and T_OBSERVATION_OBS.CANEVAS_ID=" +
                                    canevasID.ToString() + " and ni1.CANEVAS_ID=" +
                                    canevasID.ToString() +
                                    @"
                                        UPDATE T_R_OBSERVATION_NIVEAU3_ON3 WITH (ROWLOCK) set OBS_ID=obs.OBS_ID
                                        from T_OBSERVATION_OBS obs
                                        where T_R_OBSERVATION_NIVEAU3_ON3.OBS_ID=obs.OBS_OLD_ID and T_R_OBSERVATION_NIVEAU3_ON3.CANEVAS_ID=" +
                                    canevasID.ToString() + " and obs.CANEVAS_ID=" +
                                    canevasID.ToString() +

                                    @"
                                        
                                        UPDATE T_R_OBSERVATION_NIVEAU3_ON3 WITH (ROWLOCK) set NI3_ID=ni3.NI3_ID
                                        from T_NIVEAU3_NI3 ni3
                                        where T_R_OBSERVATION_NIVEAU3_ON3.NI3_ID=ni3.NI3_OLD_ID and T_R_OBSERVATION_NIVEAU3_ON3.CANEVAS_ID=" +
                                    canevasID.ToString() + " and ni3.CANEVAS_ID=" +
                                    canevasID.ToString() +

                                    @"
                                        
                                        UPDATE T_R_OBSERVATION_NIVEAU3_ON3 WITH (ROWLOCK) set PHT_ID=pht.PHT_ID
                                        from T_PHOTO_PHT pht
                                        where T_R_OBSERVATION_NIVEAU3_ON3.PHT_ID is not null and T_R_OBSERVATION_NIVEAU3_ON3.PHT_ID=pht.PHT_OLD_ID and T_R_OBSERVATION_NIVEAU3_ON3.CANEVAS_ID=" +
                                    canevasID.ToString() + " and pht.CANEVAS_ID=" +
                                    canevasID.ToString() +

                                    @"
                                        
                                        UPDATE T_PROPRIETE_LOCAL_PRL WITH (ROWLOCK) set PRL_VALEUR_CHOISI=pht.PHT_ID
                                        from T_PHOTO_PHT pht
                                        WHERE T_PROPRIETE_LOCAL_PRL.PRL_VALEUR_CHOISI is not null and T_PROPRIETE_LOCAL_PRL.PRL_TYPE='PHOTO' and T_PROPRIETE_LOCAL_PRL.PRL_VALEUR_CHOISI=pht.PHT_OLD_ID and T_PROPRIETE_LOCAL_PRL.CANEVAS_ID=" +
                                    canevasID.ToString() + " and pht.CANEVAS_ID=" +
                                    canevasID.ToString() +

                                    @"
		                                UPDATE T_PROPRIETE_LOCAL_PRL WITH (ROWLOCK) set NI1_ID=ni1.NI1_ID
                                        from T_NIVEAU1_NI1 ni1
                                        where T_PROPRIETE_LOCAL_PRL.NI1_ID is not null and T_PROPRIETE_LOCAL_PRL.NI1_ID=ni1.NI1_OLD_ID and T_PROPRIETE_LOCAL_PRL.CANEVAS_ID=" +
                                    canevasID.ToString() + " and ni1.CANEVAS_ID=" +
                                    canevasID.ToString() +

                                    @"
        UPDATE child WITH (ROWLOCK) set child.MSZN_PARENT_ID=parent.MSZN_ID
        from T_MS_ZONE_MSZN parent
        inner join T_MS_ZONE_MSZN child
        on parent.MSZN_OLD_ID=child.MSZN_PARENT_ID and parent.CANEVAS_ID=child.CANEVAS_ID
        where child.MSZN_PARENT_ID is not null and child.CANEVAS_ID=" +
                                    canevasID.ToString() + " and parent.CANEVAS_ID=" +
                                    canevasID.ToString() +
                                    @"
        
		UPDATE T_R_ZONE_LOCALISATION_ZNL  WITH (ROWLOCK) set LOC_ID=loc.LOC_ID
		from T_LOCALISATION_LOC loc
		WHERE T_R_ZONE_LOCALISATION_ZNL.LOC_ID=loc.LOC_OLD_ID and T_R_ZONE_LOCALISATION_ZNL.CANEVAS_ID=" +
                                    canevasID.ToString() + " and loc.CANEVAS_ID=" +
                                    canevasID.ToString() +
                                    @"

		UPDATE T_R_ZONE_LOCALISATION_ZNL WITH (ROWLOCK) set MSZN_ID=mszn.MSZN_ID
		from T_MS_ZONE_MSZN mszn
		WHERE T_R_ZONE_LOCALISATION_ZNL.MSZN_ID=mszn.MSZN_OLD_ID and T_R_ZONE_LOCALISATION_ZNL.CANEVAS_ID=" +
                                    canevasID.ToString() + " and mszn.CANEVAS_ID=" +
                                    canevasID.ToString() +
                                    @"

		UPDATE T_R_ZONE_OBSERVATION_ZNO WITH (ROWLOCK) set ON3_ID=on3.ON3_ID
		from T_R_OBSERVATION_NIVEAU3_ON3 on3
		WHERE T_R_ZONE_OBSERVATION_ZNO.ON3_ID=on3.ON3_OLD_ID and T_R_ZONE_OBSERVATION_ZNO.CANEVAS_ID=" +
                                    canevasID.ToString() + " and on3.CANEVAS_ID=" +
                                    canevasID.ToString() +
                                    @"

		UPDATE T_R_ZONE_OBSERVATION_ZNO WITH (ROWLOCK) set MSZN_ID=mszn.MSZN_ID
		from T_MS_ZONE_MSZN mszn
		WHERE T_R_ZONE_OBSERVATION_ZNO.MSZN_ID=mszn.MSZN_OLD_ID and T_R_ZONE_OBSERVATION_ZNO.CANEVAS_ID=" +
                                    canevasID.ToString() + " and mszn.CANEVAS_ID=" +
                                    canevasID.ToString() +
                                    @"

                                        UPDATE T_RENSEIGNEMENTS_GENERAUX_RGE WITH (ROWLOCK) set PHT_ID=pht.PHT_ID
                                        from T_PHOTO_PHT pht
                                        where T_RENSEIGNEMENTS_GENERAUX_RGE.PHT_ID is not null and T_RENSEIGNEMENTS_GENERAUX_RGE.PHT_ID=pht.PHT_OLD_ID and T_RENSEIGNEMENTS_GENERAUX_RGE.CANEVAS_ID=" +
                                    canevasID.ToString() + " and pht.CANEVAS_ID=" +
                                    canevasID.ToString() +

                                    @"
                                        
                                        UPDATE T_LOCALISATION_LOC WITH (ROWLOCK) set LOC_OLD_ID=NULL where CANEVAS_ID=" +
                                    canevasID.ToString() +

                                    @"

                                        UPDATE T_NIVEAU1_NI1 WITH (ROWLOCK) set NI1_OLD_ID=NULL where NI1_OLD_ID is not null and CANEVAS_ID=" +
                                    canevasID.ToString() +
                                    @"
                                        UPDATE T_NIVEAU2D_NI2D WITH (ROWLOCK) set NI2D_OLD_ID=NULL where NI2D_OLD_ID is not null and CANEVAS_ID=" +
                                    canevasID.ToString() +
                                    @"
                                        UPDATE T_NIVEAU3_NI3 WITH (ROWLOCK) set NI3_OLD_ID=NULL
                                       where NI3_OLD_ID is not null and CANEVAS_ID=" +
                                    canevasID.ToString() +
                                   @"
                                        UPDATE T_PHOTO_PHT  WITH (ROWLOCK) set PHT_OLD_ID=NULL
                                        where PHT_OLD_ID is not null and CANEVAS_ID=" +
                                    canevasID.ToString() +
                                   @"
                                        UPDATE T_OBSERVATION_OBS  WITH (ROWLOCK) set OBS_OLD_ID=NULL
                                        where OBS_OLD_ID is not null and CANEVAS_ID=" +
                                   canevasID.ToString() +
                                   @"
                                       
                                        UPDATE T_R_OBSERVATION_NIVEAU3_ON3 set ON3_OLD_ID=NULL
                                        where ON3_OLD_ID is not null and CANEVAS_ID=" +
                                   canevasID.ToString() +
                                   @"     
                                        UPDATE T_MS_ZONE_MSZN  WITH (ROWLOCK) set MSZN_OLD_ID=NULL
                                        where MSZN_OLD_ID is not null and CANEVAS_ID=" +
                                    canevasID.ToString();

                // The last statement turns the -10 editique marker back into 1 and clears
                // RPT_ID_SE for those reports.
                cmd.CommandText +=
                                    @"UPDATE T_RAPPORT_RPT
                        SET RPT_EDITIQUE = 1 , RPT_ID_SE = NULL
                        WHERE RPT_EDITIQUE = -10 and CANEVAS_ID = " + canevasID.ToString();

                cmd.Parameters.AddWithValue("@CANEVAS_ID", canevasID);
                // All statements go to the server as one batch on the caller's connection.
                cmd.ExecuteNonQuery();
            }
            LogManager.Debug("ModifieIdentifiants_End:IP=" + (hostAddress != string.Empty ? hostAddress : HttpContext.Current.Request.UserHostAddress.ToString()));
        }

        /// <summary>
        /// Clears the extraction flag, the owner name and the confirmation flag of one canevas,
        /// whoever holds the lock.
        /// </summary>
        private void UnlockCanevas(long canevasID, SqlConnection conn)
        {
            LogManager.Debug("UnlockCanevas_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasID.ToString());
            using (SqlCommand cmd = conn.CreateCommand())
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = SqlCommandTimeout;
                // The update matches at most the rows of this canevas. If none match, nothing
                // happens and no error is raised.
                cmd.CommandText =
                                    @"UPDATE T_RENSEIGNEMENTS_GENERAUX_RGE
                                        SET RGE_FLAG_EXTRAIT = 0, 
                                        RGE_EXTRAIT_NOM = NULL,
                                        RGE_FLAG_VERROU_CONFIRME= 0
                                        WHERE CANEVAS_ID = @CANEVAS_ID";
                cmd.Parameters.AddWithValue("@CANEVAS_ID", canevasID);
                cmd.ExecuteNonQuery();
            }
            LogManager.Debug("UnlockCanevas_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasID.ToString());
        }

        /// <summary>
        /// Same reset as above, but only when the canevas is extracted under the given user name.
        /// Locks held by another user are left untouched.
        /// </summary>
        private void UnlockCanevas(long canevasID, string username, SqlConnection conn)
        {
            LogManager.Debug("UnlockCanevas_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasID.ToString());

            using (SqlCommand cmd = conn.CreateCommand())
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = SqlCommandTimeout;


                // The numeric id is written into the text, while the user name goes in as a
                // parameter.
                cmd.CommandText =
                                    @"UPDATE T_RENSEIGNEMENTS_GENERAUX_RGE
                                        SET RGE_FLAG_EXTRAIT = 0, 
                                        RGE_EXTRAIT_NOM = NULL,
                                        RGE_FLAG_VERROU_CONFIRME= 0
                                        WHERE CANEVAS_ID = " + canevasID.ToString() +
                                        " AND RGE_EXTRAIT_NOM = @USERNAME";

                // A null username becomes an empty string. It then matches only rows whose owner
                // name is empty, never NULL ones.
                cmd.Parameters.AddWithValue("@USERNAME", (object)username ?? string.Empty);
                cmd.ExecuteNonQuery();
            }
            LogManager.Debug("UnlockCanevas_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasID.ToString());
        }

        /// <summary>
        /// Clears RPT_ID_SE on every report of the canevas.
        /// </summary>
        private void ResetIdEditiqueService(long canevasID, SqlConnection conn)
        {
            LogManager.Debug("ResetIdEditiqueService_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasID.ToString());
            using (SqlCommand cmd = conn.CreateCommand())
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = SqlCommandTimeout;
                cmd.CommandText =
                                    @"UPDATE T_RAPPORT_RPT
                                        SET RPT_ID_SE = NULL 
                                        WHERE CANEVAS_ID = " + canevasID.ToString();
                cmd.ExecuteNonQuery();
            }
            LogManager.Debug("ResetIdEditiqueService_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " canevasId=" + canevasID.ToString());
        }

        /// <summary>
        /// Deletes with the request's address and the configured timeout, like the
        /// ModifieIdentifiants overload.
        /// </summary>
        private void DeleteCanevas(long canevasID, SqlConnection conn)
        {
            DeleteCanevas(canevasID, conn, string.Empty, string.Empty);
        }

        /// <summary>
        /// Removes a whole canevas through the stored procedure dbo.P_rapsosp_delete_canevas.
        /// Errors propagate, and every caller in this class wraps the call in an empty catch.
        /// </summary>
        private void DeleteCanevas(long canevasID, SqlConnection conn, string hostAddress, string sqlCommandTimeout)
        {
            LogManager.Debug("DeleteCanevas_Begin:IP=" + (hostAddress != string.Empty ? hostAddress : HttpContext.Current.Request.UserHostAddress.ToString()) + " canevasId=" + canevasID.ToString());
            using (SqlCommand cmd = conn.CreateCommand())
            {
                LogManager.Debug("DeleteCanevas_Begin: canevasID = " + canevasID.ToString());
                cmd.CommandTimeout = (sqlCommandTimeout != string.Empty ? Convert.ToInt32(sqlCommandTimeout) : SqlCommandTimeout);
                // The procedure receives the id as its only input parameter, canevas_id.
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "dbo.P_rapsosp_delete_canevas";
                SqlParameter param = cmd.CreateParameter();
                param.ParameterName = "canevas_id";
                param.Direction = ParameterDirection.Input;
                param.Value = canevasID;
                cmd.Parameters.Add(param);
                cmd.ExecuteNonQuery();
            }
            LogManager.Debug("DeleteCanevas_End:IP=" + (hostAddress != string.Empty ? hostAddress : HttpContext.Current.Request.UserHostAddress.ToString()) + " canevasId=" + canevasID.ToString());
        }

        /// <summary>
        /// Locks (flag_lock true) or unlocks the rows chosen by str_filter for userName, then
        /// starts a lock confirmation timer. A lock that changes no row is reported in the returned
        /// status; only exceptions go to message.
        /// </summary>
        public ServiceStatus LockRG(DorreNorSvcSettings settings, string str_filter, bool flag_lock, string userName, string dordevioName, out string message)
        {
            LogManager.Debug("-> LockRG_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            message = string.Empty;
            ServiceStatus retValue = new ServiceStatus();
            try
            {
                // A filter is required; an empty one would not produce a valid WHERE clause.
                if (settings == null || string.IsNullOrEmpty(str_filter))
                {
                    retValue.ApplicationMessage = ERR_ENTRY_PARAM_ERROR;
                    throw new ApplicationException(ERR_ENTRY_PARAM_ERROR);
                }

                if (settings.BirectionalConnection != null && string.IsNullOrEmpty(settings.BirectionalConnection.ServerConnectionString))
                    settings.BirectionalConnection.ServerConnectionString = DefaultSourceConnectString;

                settings.BirectionalConnection.ServerConnectionString = string.Format(settings.BirectionalConnection.ServerConnectionString, dordevioName);

                SqlConnection conn = settings.BirectionalConnection.OpenServerDbConnetion();
                if (conn == null)
                {
                    retValue.ApplicationMessage = ERR_DB_CONNECTION;
                    throw new ApplicationException(ERR_DB_CONNECTION);
                }
                // col_value is the new flag value, and col_value_opp is the value a row must
                // currently have to change.
                string col_value = flag_lock ? @"1" : @"0";
                string col_value_opp = flag_lock ? @"0" : @"1";
                string tableName = CanevasImportExport.ImportRG_enum.TableName(CanevasImportExport.Import_canevas_table_names.T_RENSEIGNEMENTS_GENERAUX_RGE);
                // SET @RESULT = 1 inside the UPDATE becomes 1 as soon as any row is changed, and
                // the final SELECT returns it. A lock takes rows with flag 0 and records the user.
                // An unlock takes rows with flag 1 owned by the user and clears the name. Quotes
                // in userName are doubled: a'b is written as 'a''b'.
                using (SqlCommand cmd = new SqlCommand(@"DECLARE @RESULT INT; SET @RESULT = 0; " +
                                                        "UPDATE " + tableName + " SET @RESULT = 1, " +
                                                        " RGE_FLAG_EXTRAIT = " + col_value + ", " +
                                                        " RGE_EXTRAIT_NOM = " +
                                                        ((col_value == "1") ? "'" + userName.Replace("'", "''") + "'" : "NULL") + ", " +
                                                        " RGE_FLAG_VERROU_CONFIRME = 0, RGE_VERROU_DATE = GetDate() " +
                                                        " FROM " + tableName + " AS rg " +
                                                        " WHERE (" + str_filter + " AND RGE_FLAG_EXTRAIT = " + col_value_opp +
                                                        ((!flag_lock) ? " AND RGE_EXTRAIT_NOM = '" + userName.Replace("'", "''") + "'" : "") + @"); " +
                                                        " SELECT @RESULT;", conn) { CommandTimeout = SqlCommandTimeout })
                {
                    try
                    {
                        // 0 means no row matched, for example when the canevas is already locked
                        // or another user holds it.
                        if ((int)cmd.ExecuteScalar() == 0)
                        {
                            retValue.ApplicationMessage = "Impossible de " + ((flag_lock) ? "verrouiller" : "déverrouiller") + " le canevas";
                        }
                    }
                    catch (SqlException sqlEx)
                    {
                        retValue.DbSqlException = sqlEx;
                        throw;
                    }
                    catch (Exception ex)
                    {
                        retValue.ApplicationException = ex;
                        throw;
                    }
                    finally
                    {
                        // The connection is closed, disposed and its pool cleared whether the
                        // update succeeds or fails.
                        conn.Close();
                        cmd.Dispose();
                        conn.Dispose();
                        SqlConnection.ClearPool(conn);
                    }
                }
                // The timer is created after every update that did not throw, even when no row
                // changed. Its handler below disposes it when the time-out event fires.
                RGLockConfirmTimeOut confirmTimeOut = new RGLockConfirmTimeOut(str_filter, settings.BirectionalConnection.ServerConnectionString);
                confirmTimeOut.ConfirmTimeOut += new ConfirmLockTimeOutHandler(confirm_timer_ConfirmTimeOut);
                confirmTimeOut.ActivateTimer();
            }
            catch (Exception ex)
            {
                LogManager.Fatal(ex);
                LogManager.Debug("-> LockRG_Catch:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
                message = ex.Message;
            }
            LogManager.Debug("-> LockRG_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            return retValue;
        }

        /// <summary>
        /// Time-out handler registered by LockRG. It only disposes the timer that raised the event.
        /// </summary>
        void confirm_timer_ConfirmTimeOut(RGLockConfirmTimeOut sender)
        {
            LogManager.Debug("confirm_timer_ConfirmTimeOut_Begin");
            if (sender != null)
                sender.Dispose();
            LogManager.Debug("confirm_timer_ConfirmTimeOut_End");
        }

        /// <summary>
        /// Marks the lock as confirmed on the rows of str_filter that are extracted by userName. If
        /// no row matches, the returned status holds the message "Impossible de confirmer le lock
        /// du canevas".
        /// </summary>
        public ServiceStatus ConfirmLockRG(DorreNorSvcSettings settings, string str_filter, string userName, string dordevioName, out string message)
        {
            LogManager.Debug("-> ConfirmLockRG_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " str_filter=" + str_filter);
            message = string.Empty;
            ServiceStatus retValue = new ServiceStatus();
            try
            {
                if (settings == null || string.IsNullOrEmpty(str_filter))
                {
                    retValue.ApplicationMessage = ERR_ENTRY_PARAM_ERROR;
                    throw new ApplicationException(ERR_ENTRY_PARAM_ERROR);
                }

                if (settings.BirectionalConnection != null && string.IsNullOrEmpty(settings.BirectionalConnection.ServerConnectionString))
                    settings.BirectionalConnection.ServerConnectionString = DefaultSourceConnectString;

                settings.BirectionalConnection.ServerConnectionString = string.Format(settings.BirectionalConnection.ServerConnectionString, dordevioName);

                SqlConnection conn = settings.BirectionalConnection.OpenServerDbConnetion();
                if (conn == null)
                {
                    retValue.ApplicationMessage = ERR_DB_CONNECTION;
                    throw new ApplicationException(ERR_DB_CONNECTION);
                }
                string tableName = CanevasImportExport.ImportRG_enum.TableName(CanevasImportExport.Import_canevas_table_names.T_RENSEIGNEMENTS_GENERAUX_RGE);
                // Only rows with RGE_FLAG_EXTRAIT 1 and this owner name are confirmed, so rows
                // locked by another user are never confirmed.
                using (SqlCommand cmd = new SqlCommand(@"DECLARE @RESULT INT; SET @RESULT = 0; " +
                                                        "UPDATE " + tableName + " SET @RESULT = 1, " +
                                                        " RGE_FLAG_VERROU_CONFIRME =1, " +
                                                        " RGE_VERROU_DATE=GetDate() " +
                                                        " FROM " + tableName + " AS rg " +
                                                        " WHERE (" + str_filter + " AND RGE_FLAG_EXTRAIT = 1 " +
                                                        " AND RGE_EXTRAIT_NOM = '" + userName.Replace("'", "''") + @"'); " +
                                                        " SELECT @RESULT;", conn) { CommandTimeout = SqlCommandTimeout })
                {
                    try
                    {
                        // @RESULT stays 0 when the filter matched no row that was locked by this
                        // user.
                        if ((int)cmd.ExecuteScalar() == 0)
                        {
                            retValue.ApplicationMessage = "Impossible de confirmer le lock du canevas";
                        }
                    }
                    catch (SqlException sqlEx)
                    {
                        retValue.DbSqlException = sqlEx;
                        throw;
                    }
                    catch (Exception ex)
                    {
                        retValue.ApplicationException = ex;
                        throw;
                    }
                    finally
                    {
                        conn.Close();
                        cmd.Dispose();
                        conn.Dispose();
                        SqlConnection.ClearPool(conn);
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Fatal(ex);
                LogManager.Debug("-> ConfirmLockRG_Catch:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " str_filter=" + str_filter);
                message = ex.Message;
            }
            LogManager.Debug("-> ConfirmLockRG_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString() + " str_filter=" + str_filter);
            return retValue;
        }

        /// <summary>
        /// Counts the rows of the filtered view returned by GetRgFilteredDataView. It returns 0
        /// both on an empty result and on an error, so message has to be checked to tell them
        /// apart.
        /// </summary>
        public int RgFilteredDataCount(DorreNorSvcSettings settings, string dordevioName, out string message)
        {
            LogManager.Debug("-> RgFilteredDataCount_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            message = string.Empty;
            try
            {
                DorreNorset ds = GetRgFilteredDataView(settings, dordevioName, out message);
                // The message set by GetRgFilteredDataView means it failed, and 0 is returned at
                // once.
                if (!String.IsNullOrEmpty(message))
                {
                    return 0;
                }

                if (ds == null || ds.Dataset == null || ds.Dataset.Tables == null || ds.Dataset.Tables.Count <= 0 || ds.Dataset.Tables[0].Rows == null)
                {
                    return 0;
                }
                LogManager.Debug("-> RgFilteredDataCount_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
                // The count is taken from the first table of the view data set.
                return ds.Dataset.Tables[0].Rows.Count;
            }
            catch (Exception ex)
            {
                LogManager.Fatal(ex);
                LogManager.Debug("-> RgFilteredDataCount_Catch:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
                message = ex.Message;
            }
            LogManager.Debug("-> RgFilteredDataCount_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            return 0;
        }

        /// <summary>
        /// Asks DorreNorset for a new canevas reference on the named database. It returns an empty
        /// string, with message set, on error.
        /// </summary>
        public string GetNewCanevasRef(string dordevioName, out string message)
        {
            LogManager.Debug("-> GetNewCanevasRef_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            message = string.Empty;
            string retValue = string.Empty;
            try
            {
                DorreNorset dordevioDS = new DorreNorset();

                string dordevioConnectString = string.Format(DefaultSourceConnectString, dordevioName);
                DorreNorSvcSettings settings = new DorreNorSvcSettings(dordevioConnectString, dordevioConnectString);
                SqlConnection conn = settings.BirectionalConnection.OpenServerDbConnetion();
                // The connection is opened outside a using block and is released only after this
                // call returns.
                retValue = dordevioDS.GetNewCanevasRef(conn, null);
                // After the call, the connection is closed, its pool cleared and it is disposed.
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                        conn.Close();
                    SqlConnection.ClearPool(conn);
                    conn.Dispose();
                }
            }
            catch (Exception ex)
            {
                LogManager.Fatal(ex);
                LogManager.Debug("-> GetNewCanevasRef_Catch:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
                message = ex.Message;
            }
            LogManager.Debug("-> GetNewCanevasRef_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            return retValue;
        }

        /// <summary>
        /// Reads REF_LAST_LOAD_DATE from INFOS_SYSTEM. It returns DateTime.MinValue, with message
        /// set, when the read fails.
        /// </summary>
        public DateTime GetRefLastLoadDate(string dordevioName, out string message)
        {
            LogManager.Debug("-> GetRefLastLoadDate_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            message = string.Empty;
            // MinValue is the value callers receive after any error.
            DateTime refLastLoadDate = DateTime.MinValue;
            try
            {
                string dordevioConnectString = string.Format(DefaultSourceConnectString, dordevioName);
                DorreNorSvcSettings settings = new DorreNorSvcSettings(dordevioConnectString, dordevioConnectString);
                using (SqlConnection conn = settings.BirectionalConnection.OpenServerDbConnetion())
                {
                    using (SqlCommand command = new SqlCommand(@"select REF_LAST_LOAD_DATE from [INFOS_SYSTEM]", conn))
                    {
                        command.CommandTimeout = SqlCommandTimeout;
                        // The cast fails on an empty table or a NULL value, and both cases end in
                        // the catch.
                        refLastLoadDate = (DateTime)command.ExecuteScalar();
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Fatal(ex);
                LogManager.Debug("-> GetRefLastLoadDate_Catch:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
                message = ex.Message;
            }
            LogManager.Debug("-> GetRefLastLoadDate_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            return refLastLoadDate;
        }
        //return list des anomaliees
        public List<String> CheckAnomaliePpbEdt(string canevasId, string dordevioName, string userName)
        {
            // Lists the NI1 identifiers of a canevas that have duplicate level-two rows. When any
            // are found, the canevas is set as extracted by userName. Errors are only logged, and
            // the list collected so far is returned.
            DorreNorSvcSettings settings = new DorreNorSvcSettings(DefaultSourceConnectString, DefaultSourceConnectString);
            if (settings.BirectionalConnection != null && string.IsNullOrEmpty(settings.BirectionalConnection.ServerConnectionString))
            {
                settings.BirectionalConnection.ServerConnectionString = DefaultSourceConnectString;
            }
            // Formatting after the empty-string fallback gives the same database choice as the
            // other methods.
            settings.BirectionalConnection.ServerConnectionString = string.Format(settings.BirectionalConnection.ServerConnectionString, dordevioName);
            // The command is created on a connection opened by BidirectionalDbConnetion. The
            // finally block closes that connection through cmd.Connection.
            SqlCommand cmd = BidirectionalDbConnetion.OpenSqlConnection(settings.BirectionalConnection.ServerConnectionString, settings.BirectionalConnection.Status).CreateCommand();

            List<String> wrongNi1 = new List<string>();

            // A NI1 is reported when NI2V or NI2D rows of the canevas repeat the same NI1, RBQ and
            // mss_id combination. Rows with mss_id 1809 are not counted, and each identifier is
            // listed once.
            cmd.CommandText = @"SELECT DISTINCT NI1_IDENTIFIANT FROM T_NIVEAU1_NI1 WHERE NI1_ID IN(select distinct NI1_id from[dbo].[T_NIVEAU2V_NI2V] ni2 where canevas_id = @canevas_id and mss_id <> 1809 group by NI1_ID, CANEVAS_ID, RBQ_ID, mss_id having count(canevas_id) > 1 union select distinct NI1_ID from[dbo].[T_NIVEAU2D_NI2D] ni2 where canevas_id = @canevas_id and mss_id <> 1809 group by NI1_ID, CANEVAS_ID, RBQ_ID, mss_id having count(canevas_id) > 1); ";
            cmd.Parameters.AddWithValue("canevas_id", canevasId);
            cmd.CommandTimeout = SqlCommandTimeout;

            try
            {
                cmd.ExecuteNonQuery();
                SqlDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    if (dr.HasRows)
                    {
                        // GetString requires NI1_IDENTIFIANT to be a non-null string column.
                        wrongNi1.Add(dr.GetString(0));
                    }
                }
                dr.Close();
                // When anomalies are found, the canevas is marked extracted by this user, reusing
                // the canevas_id parameter already attached to the command.
                if (wrongNi1.Count > 0)
                {
                    cmd.CommandText = @"UPDATE T_RENSEIGNEMENTS_GENERAUX_RGE SET RGE_FLAG_EXTRAIT = 1, RGE_EXTRAIT_NOM = @user_name WHERE CANEVAS_ID = @canevas_id";
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("user_name", userName);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged only; the caller receives whatever identifiers were read
                // before the failure.
                LogManager.Fatal(ex);
            }
            finally
            {
                cmd.Connection.Close();
                cmd.Dispose();
            }
            return wrongNi1;

        }

        /// <summary>
        /// Calls dbo.P_rapsosp_get_ordered_niv1_rapport. When it returns no rows, the canevas is
        /// set as extracted by userName and true is returned. Errors are logged and give false.
        /// </summary>
        public bool HasEquipementVide(string canevasId, string dordevioName, string userName)
        {
            SqlCommand cmd = new SqlCommand();
            // The command is prepared before the connection exists and receives it once the
            // connection is open.
            cmd.CommandText = "dbo.P_rapsosp_get_ordered_niv1_rapport";
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@canevas_id", canevasId);
            cmd.Parameters.AddWithValue("@dordevioName", dordevioName);
            bool rapResult = false;

            DorreNorSvcSettings settings = new DorreNorSvcSettings(DefaultSourceConnectString, DefaultSourceConnectString);
            if (settings.BirectionalConnection != null && string.IsNullOrEmpty(settings.BirectionalConnection.ServerConnectionString))
            {
                settings.BirectionalConnection.ServerConnectionString = DefaultSourceConnectString;
            }
            settings.BirectionalConnection.ServerConnectionString = string.Format(settings.BirectionalConnection.ServerConnectionString, dordevioName);
            SqlConnection conn = BidirectionalDbConnetion.OpenSqlConnection(settings.BirectionalConnection.ServerConnectionString, settings.BirectionalConnection.Status);
            try
            {
                cmd.Connection = conn;
                cmd.CommandTimeout = SqlCommandTimeout;
                SqlDataReader dr = cmd.ExecuteReader();
                // Only the presence of rows matters; the rows themselves are never read.
                if (!dr.HasRows)
                {
                    rapResult = true;
                    dr.Close();
                    // The same command is reused for the update, keeping its @canevas_id parameter
                    // and adding @user_name.
                    cmd.CommandText = @"UPDATE T_RENSEIGNEMENTS_GENERAUX_RGE SET RGE_FLAG_EXTRAIT = 1, RGE_EXTRAIT_NOM = @user_name WHERE CANEVAS_ID = @canevas_id";
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("user_name", userName);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                LogManager.Fatal(ex);
            }
            finally
            {
                if (conn != null)
                    conn.Close();
                cmd.Dispose();
            }
            return rapResult;
        }

        /// <summary>
        /// Returns the owner name of the canevas when it is flagged as extracted, and null when it
        /// is not. Errors are not caught here and reach the caller; the connection is closed in
        /// every case.
        /// </summary>
        public string IsAlreadyImported(string canevasId, string dordevioName)
        {
            DorreNorSvcSettings settings = new DorreNorSvcSettings(DefaultSourceConnectString, DefaultSourceConnectString);
            if (settings.BirectionalConnection != null && string.IsNullOrEmpty(settings.BirectionalConnection.ServerConnectionString))
            {
                settings.BirectionalConnection.ServerConnectionString = DefaultSourceConnectString;
            }

            settings.BirectionalConnection.ServerConnectionString = string.Format(settings.BirectionalConnection.ServerConnectionString, dordevioName);

            SqlCommand cmd = BidirectionalDbConnetion.OpenSqlConnection(settings.BirectionalConnection.ServerConnectionString, settings.BirectionalConnection.Status).CreateCommand();
            cmd.Parameters.AddWithValue("@canevasId", canevasId);
            // Only a row with RGE_FLAG_EXTRAIT 1 counts, so an unlocked canevas gives no row.
            cmd.CommandText = @"SELECT RGE_EXTRAIT_NOM FROM T_RENSEIGNEMENTS_GENERAUX_RGE WHERE RGE_FLAG_EXTRAIT = 1 and CANEVAS_ID = @canevasId";
            cmd.CommandTimeout = SqlCommandTimeout;
            cmd.CommandType = CommandType.Text;

            try
            {
                // ExecuteScalar returns null when no row matches. A NULL owner name makes the cast
                // throw.
                return (string)cmd.ExecuteScalar();
            }
            finally
            {
                cmd.Connection.Close();
                cmd.Dispose();
            }
        }

        /// <summary>
        /// Returns the configured replication sync limit, or 50 when it is missing or not an
        /// integer.
        /// </summary>
        public int ReplGetMaxAllowedSyncCount()
        {
            LogManager.Debug("-> ReplGetMaxAllowedSyncCount_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            int retValue;
            // The end log is skipped when the default is returned.
            if (!int.TryParse(GetAppConfigValue(CFG_REPL_MAX_RG_SYNC_COUNT), out retValue))
            {
                return default_max_REPL_RG_SYNC_COUNT;
            }
            LogManager.Debug("-> ReplGetMaxAllowedSyncCount_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            return retValue;
        }

        /// <summary>
        /// Builds a replication filter bound to the settings' connection. An empty connection
        /// string falls back to the replication source setting, which is used without name
        /// formatting.
        /// </summary>
        public DordevioCanevasFilter ReplGetRgBaseFilter(DorreNorSvcSettings settings, string dordevioName)
        {
            LogManager.Debug("-> ReplGetRgBaseFilter_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            // A null settings argument throws here, before the later null check is reached.
            if (settings.BirectionalConnection != null && string.IsNullOrEmpty(settings.BirectionalConnection.ServerConnectionString))
            {
                settings.BirectionalConnection.ServerConnectionString = ReplDefaultSourceConnectString;
            }
            DordevioCanevasFilter filter = new DordevioCanevasFilter(true);
            if (settings != null)
                filter.DbConnection = settings.BirectionalConnection;
            LogManager.Debug("-> ReplGetRgBaseFilter_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            return filter;
        }

        /// <summary>
        /// Replication counterpart of GetRgFilteredData. It uses the replication connection string,
        /// does not catch errors, and reports a null settings argument only through the status.
        /// </summary>
        public DorreNorset ReplGetRgFilteredData(DorreNorSvcSettings settings, string dordevioName)
        {
            LogManager.Debug("-> ReplGetRgFilteredData_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            DorreNorset objectRD = new DorreNorset();
            // A null settings argument gives an empty result whose status carries the message,
            // instead of an exception.
            if (settings == null)
            {
                objectRD.Status.ApplicationMessage = ERR_ENTRY_PARAM_ERROR;
                return objectRD;
            }

            if (settings.BirectionalConnection != null && string.IsNullOrEmpty(settings.BirectionalConnection.ServerConnectionString))
            {
                settings.BirectionalConnection.ServerConnectionString = ReplDefaultSourceConnectString;
            }

            // The replication filter is built from the connection with the replication flag, and
            // only the client's FilterFields are kept.
            DordevioCanevasFilter rcf = new DordevioCanevasFilter(settings.BirectionalConnection, true);
            rcf.FilterFields = settings.SourceFilter.FilterFields;
            settings.SourceFilter = rcf;
            objectRD.Dataset = settings.SourceDataSet;
            objectRD.Status = settings.BirectionalConnection.Status;
            LogManager.Debug("-> ReplGetRgFilteredData_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            return objectRD;
        }

        /// <summary>
        /// Returns the uid of the first active filter configuration row for the settings' login
        /// name. An empty string covers all of these cases: no settings, no login, no connection, a
        /// query error, or no row.
        /// </summary>
        static string ReplGetActiveUserConfigID(DorreNorSvcSettings settings)
        {
            LogManager.Debug("ReplGetActiveUserConfigID_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            if (settings == null) return "";
            if (string.IsNullOrEmpty(settings.UserFullLoginName))
                return "";
            SqlConnection conn = settings.BirectionalConnection.OpenServerDbConnetion();
            if (conn == null)
            {
                return "";
            }
            // TOP (1) picks a single row even when several active rows exist for the login.
            SqlCommand cmd =
                            new SqlCommand("select TOP (1)  uid  " +
                            "from dbo.T_REPL_USER_FILTER_CFG " +
                            " where( login_name=@LOGIN_NAME) and(is_active=1) ", conn);
            cmd.Parameters.AddWithValue("@LOGIN_NAME", settings.UserFullLoginName);
            cmd.CommandTimeout = SqlCommandTimeout;
            SqlDataReader dr = null;
            string uid = "";
            try
            {
                // CommandBehavior.CloseConnection closes the connection together with the reader.
                dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                if (dr.Read())
                {
                    uid = dr.GetValue(0).ToString();
                }

            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                if (dr != null)
                    dr.Close();
                conn.Close();
                cmd.Dispose();
                SqlConnection.ClearPool(conn);
            }
            LogManager.Debug("ReplGetActiveUserConfigID_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            return uid;
        }

        /// <summary>
        /// Returns the login's active configuration uid, inserting an active row first when none
        /// exists. It returns an empty string when any step fails.
        /// </summary>
        static string ReplCheckUserConfigID(DorreNorSvcSettings settings)
        {
            LogManager.Debug("ReplCheckUserConfigID_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            if (settings == null) return "";
            if (string.IsNullOrEmpty(settings.UserFullLoginName))
                return "";
            // An existing active row is returned at once, without an insert.
            string uid_in_db = ReplGetActiveUserConfigID(settings);
            if (!string.IsNullOrEmpty(uid_in_db))
            {
                return uid_in_db;
            }
            SqlConnection conn = settings.BirectionalConnection.OpenServerDbConnetion();
            if (conn == null)
            {
                return "";
            }
            // insert new settings
            SqlCommand cmd =
                new SqlCommand(@"INSERT INTO dbo.T_REPL_USER_FILTER_CFG (login_name, is_active ) " +
                                " select @LOGIN_NAME, 1 as is_active ", conn);
            // The new row holds only the login name and the active flag. Its uid is read back by
            // the query that follows.
            cmd.Parameters.AddWithValue("@LOGIN_NAME", settings.UserFullLoginName);
            cmd.CommandTimeout = SqlCommandTimeout;
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
                conn.Close();
                return "";
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                cmd.Dispose();
            }
            LogManager.Debug("ReplCheckUserConfigID_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            // The insert is followed by a second lookup, so the returned value is the uid stored
            // in the database.
            return ReplGetActiveUserConfigID(settings);
        }

        /// <summary>
        /// Replication counterpart of GetRgFilteredDataView. Before the view is loaded, it makes
        /// sure the login has an active filter configuration row.
        /// </summary>
        public DorreNorset ReplGetRgFilteredDataView(DorreNorSvcSettings settings, string dordevioName)
        {
            LogManager.Debug("-> ReplGetRgFilteredDataView_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            DorreNorset objectRD = new DorreNorset();
            if (settings == null)
            {
                objectRD.Status.ApplicationMessage = ERR_ENTRY_PARAM_ERROR;
                return objectRD;
            }

            if (settings.BirectionalConnection != null && string.IsNullOrEmpty(settings.BirectionalConnection.ServerConnectionString))
            {
                settings.BirectionalConnection.ServerConnectionString = ReplDefaultSourceConnectString;
            }
            // Called only so that a missing configuration row gets inserted; the returned uid is
            // not used here.
            ReplCheckUserConfigID(settings);


            // Filter fields and ordering are both copied from the client's filter into the rebuilt
            // replication filter.
            DordevioCanevasFilter rcf = new DordevioCanevasFilter(settings.BirectionalConnection, true);
            rcf.FilterFields = settings.SourceFilter.FilterFields;
            rcf.OrderByFields = settings.SourceFilter.OrderByFields;
            settings.SourceFilter = rcf;
            objectRD.Dataset = settings.SourceViewDataSet;
            objectRD.Status = settings.BirectionalConnection.Status;
            LogManager.Debug("-> ReplGetRgFilteredDataView_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            return objectRD;
        }

        /// <summary>
        /// Returns the row count of the replication view, or 0 when the view or its first table is
        /// missing.
        /// </summary>
        public int ReplRgFilteredDataCount(DorreNorSvcSettings settings, string dordevioName)
        {
            LogManager.Debug("-> ReplRgFilteredDataCount_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            DorreNorset ds = ReplGetRgFilteredDataView(settings, dordevioName);
            if (ds == null || ds.Dataset == null || ds.Dataset.Tables == null || ds.Dataset.Tables.Count <= 0 || ds.Dataset.Tables[0].Rows == null)
            {
                return 0;
            }
            LogManager.Debug("-> ReplRgFilteredDataCount_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            return ds.Dataset.Tables[0].Rows.Count;
        }

        /// <summary>
        /// Reads an application setting and returns "" when it is missing or empty. Inside a web
        /// request it opens the web configuration of the application path on every call, so each
        /// property below re-reads its value.
        /// </summary>
        internal static string GetAppConfigValue(string key)
        {
            // Without an HTTP context, for example outside a request, the plain
            // ConfigurationManager settings are read instead.
            if (HttpContext.Current == null)
                return ConfigurationManager.AppSettings[key] ?? "";
            System.Configuration.Configuration webConfig = WebConfigurationManager.OpenWebConfiguration(HttpContext.Current.Request.ApplicationPath);
            if (webConfig == null)
                return "";
            if (webConfig.AppSettings == null)
                return "";
            string value = "";
            try
            {
                // A missing key leaves Settings[key] null, and reading Value throws. The catch
                // turns that into "".
                value = webConfig.AppSettings.Settings[key].Value;
            }
            catch (Exception)
            {
                return "";
            }
            if (string.IsNullOrEmpty(value))
                return "";
            return value;
        }

        /// <summary>
        /// Source connection string used as a format string. Callers fill its {0} with the dordevio
        /// name.
        /// </summary>
        internal static string DefaultSourceConnectString
        {
            get { return GetAppConfigValue(CFG_SRC_CONNECT_STRING); }
        }

        /// <summary>
        /// Editique connection string, formatted with the dordevio name in CompleteExport.
        /// </summary>
        internal static string DefaultEditiqueConnectString
        {
            get { return GetAppConfigValue(CFG_EDITIQUE_CONNECT_STRING); }
        }

        /// <summary>
        /// Fallback connection string used by GetChoiceList.
        /// </summary>
        internal static string DefaultListsConnectString
        {
            get { return GetAppConfigValue(CFG_LIST_CONNECT_STRING); }
        }

        /// <summary>
        /// Connection string used as-is by the replication methods.
        /// </summary>
        internal static string ReplDefaultSourceConnectString
        {
            get { return GetAppConfigValue(CFG_REPL_SRC_CONNECT_STRING); }
        }

        internal static string DefaultSecurityConnectString
        {
            get { return GetAppConfigValue(CFG_SECURITY_CONNECT_STRING); }
        }

        /// <summary>
        /// Timeout in seconds for every command. int.Parse throws when the setting is missing,
        /// because GetAppConfigValue then returns "".
        /// </summary>
        internal static int SqlCommandTimeout
        {
            get { return int.Parse(GetAppConfigValue(CFG_SQL_COMMAND_TIMEOUT)); }
        }

        /// <summary>
        /// Rows per import page and chunk size announced to exporting clients. A missing or
        /// non-numeric setting makes int.Parse throw.
        /// </summary>
        internal static int WsExchangeRange
        {
            get { return int.Parse(GetAppConfigValue(CFG_WS_EXCHANGE_RANGE)); }
        }

        /// <summary>
        /// Bulk copy value handed as text to the editique copy. Like the two properties above, it
        /// throws when the setting is missing or not numeric.
        /// </summary>
        internal static int BulkCopyRange
        {
            get { return int.Parse(GetAppConfigValue(CFG_BULKCOPY_RANGE)); }
        }

        /// <summary>
        /// Decides what happens to an existing treatment row when an export starts. Without a row,
        /// one is created in progress. A row owned by another user blocks the export. A finished
        /// row is replaced by a new in-progress row. Otherwise the row is updated with the client's
        /// request id.
        /// </summary>
        private bool TraiterDemandeTraitement(string dordevioName, int traitementID, string canevasID, string requeteID, int statutID, string usernameTraitement, string dateCreation, string dateMAJ, string requeteIDClient, string username, out int traitementIDServeur, out string message, out int statutIDServeur)
        {
            LogManager.Debug("TraiterDemandeTraitement_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            bool success = false;
            message = string.Empty;
            traitementIDServeur = traitementID;
            statutIDServeur = statutID;
            // -1 is the TRT_ID that InitExport substitutes when the left join found no treatment
            // row.
            if (traitementID == -1)
            {
                statutIDServeur = (int)DbCommon.SttStatut.StatutTraitementImportEnCours;
                traitementIDServeur = CreerLigneTraitement(dordevioName, canevasID, requeteIDClient, statutIDServeur, username);
                if (traitementIDServeur >= 0)
                    success = true;
                else
                    message = "Canevas :" + canevasID + ". Une erreur est survenue au moment de créer la ligne de traitement sur le serveur !";
            }
            else
            {
                traitementIDServeur = traitementID;
                // An empty owner name does not block. The comparison here is case-sensitive,
                // unlike the extraction check in InitExport.
                if (username != usernameTraitement && usernameTraitement != string.Empty)
                {
                    message = "Canevas :" + canevasID + ". Une demande d'export existe déjà pour ce canevas sur le serveur mais pour un autre utilisateur. Export impossible, veuillez contacter l'assistance.";
                }
                else if (statutID == (int)DbCommon.SttStatut.StatutTraitementImportTermine)
                {
                    // The finished row is deleted before the new one is created.
                    // CreerLigneTraitement also deletes this user's rows for the canevas before
                    // inserting.
                    SupprimerTraitement(dordevioName, canevasID, requeteID, username);
                    statutIDServeur = (int)DbCommon.SttStatut.StatutTraitementImportEnCours;
                    traitementIDServeur = CreerLigneTraitement(dordevioName, canevasID, requeteIDClient, statutIDServeur, username);
                    if (traitementIDServeur >= 0)
                        success = true;
                    else
                        message = "Canevas :" + canevasID + ". Une erreur est survenue au moment de créer la ligne de traitement sur le serveur !";
                }
                else
                {
                    statutIDServeur = statutID;
                    // Example: the server row holds request "A" with the sent status, and the
                    // client now sends "B". The status goes back to in progress and the row is
                    // given request "B". The same request id keeps its current status.
                    if (requeteIDClient != requeteID && statutID == (int)DbCommon.SttStatut.StatutTraitementImportEnvoye)
                        statutIDServeur = (int)DbCommon.SttStatut.StatutTraitementImportEnCours;

                    // The owner name written back is the row's current owner, which may be an
                    // empty string.
                    if (ModifierLigneTraitement(dordevioName, traitementIDServeur, canevasID, requeteIDClient, statutIDServeur, usernameTraitement))
                        success = true;
                    else
                        message = "Canevas :" + canevasID + ". Une erreur est survenue au moment de mettre à jour la ligne de traitement sur le serveur !";
                }
            }
            LogManager.Debug("TraiterDemandeTraitement_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            return success;
        }

        /// <summary>
        /// Deletes the user's treatment rows for the canevas and inserts a new row with the given
        /// request and status. It returns the new TRT_ID, or -1 when the returned value is
        /// negative.
        /// </summary>
        private int CreerLigneTraitement(string dordevioName, string canevasID, string requeteID, int statutID, string usernameTraitement)
        {
            int traitementID = -1;
            LogManager.Debug("CreerLigneTraitement_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            string dordevioConnectString = string.Format(DefaultSourceConnectString, dordevioName);
            DorreNorSvcSettings settings = new DorreNorSvcSettings(dordevioConnectString, dordevioConnectString);
            using (SqlConnection conn = settings.BirectionalConnection.OpenServerDbConnetion())
            {
                // The status is written into the SQL as an integer. SCOPE_IDENTITY returns the
                // identity created by this INSERT, converted to INT through @RESULT.
                using (SqlCommand cmd = new SqlCommand(@"DECLARE @RESULT INT; SET @RESULT = -1; " +
                    " DELETE FROM T_TRAITEMENT_TRT WHERE CANEVAS_ID=@CANEVAS_ID AND TRT_USERNAME=@USERNAME; " +
                    " INSERT INTO T_TRAITEMENT_TRT (CANEVAS_ID, TRT_REQUETE_ID, STT_ID, TRT_DATE_CREATION, TRT_USERNAME) " +
                    " VALUES(@CANEVAS_ID, @REQUETE_ID, " + statutID.ToString() + ", " +
                    " getdate(), @USERNAME); " +
                    " SET @RESULT = SCOPE_IDENTITY(); SELECT @RESULT;", conn))
                {
                    cmd.CommandTimeout = SqlCommandTimeout;
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("@CANEVAS_ID", (object)canevasID ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@REQUETE_ID", (object)requeteID ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@USERNAME", usernameTraitement);
                    // The cast works because @RESULT is declared INT. A database error here
                    // propagates to the caller.
                    int result = (int)cmd.ExecuteScalar();
                    if (result >= 0)
                        traitementID = result;
                }
            }
            LogManager.Debug("CreerLigneTraitement_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            return traitementID;
        }

        /// <summary>
        /// Updates one treatment row by TRT_ID with a new request id, status, owner and update
        /// date. It returns false when no row has that id.
        /// </summary>
        private bool ModifierLigneTraitement(string dordevioName, int traitementID, string canevasID, string requeteID, int statutID, string usernameTraitement)
        {
            bool success = false;
            LogManager.Debug("ModifierLigneTraitement_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            string dordevioConnectString = string.Format(DefaultSourceConnectString, dordevioName);
            DorreNorSvcSettings settings = new DorreNorSvcSettings(dordevioConnectString, dordevioConnectString);
            using (SqlConnection conn = settings.BirectionalConnection.OpenServerDbConnetion())
            {
                // @RESULT turns to 1 only if the WHERE clause matched a row, so a missing TRT_ID
                // gives -1 and a false result.
                using (SqlCommand cmd = new SqlCommand(@"DECLARE @RESULT INT; SET @RESULT = -1; " +
                    " UPDATE T_TRAITEMENT_TRT " +
                    " SET @RESULT = 1, TRT_REQUETE_ID = @REQUETE_ID, " +
                    " STT_ID = " + statutID.ToString() + ", " +
                    " TRT_DATE_MAJ = GETDATE(), " +
                    " TRT_USERNAME = @USERNAME" +
                    " WHERE TRT_ID = " + traitementID.ToString() + "; " +
                    " SELECT @RESULT;", conn))
                {
                    cmd.CommandTimeout = SqlCommandTimeout;
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("@REQUETE_ID", (object)requeteID ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@USERNAME", usernameTraitement);
                    // Exactly 1 is required; the initial -1 means no update happened.
                    if ((int)cmd.ExecuteScalar() == 1)
                        success = true;
                }
            }
            LogManager.Debug("ModifierLigneTraitement_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            return success;
        }

        /// <summary>
        /// Sets the status of the treatment row matching canevas, owner and request id.
        /// CompleteExport uses it for both the finished and the sent status, so the request id it
        /// receives must equal the one stored at InitExport.
        /// </summary>
        private bool ModifierStatutTraitement(string dordevioName, string canevasID, string requeteID, int statutID, string usernameTraitement)
        {
            bool success = false;
            LogManager.Debug("ModifierStatutTraitement_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            string dordevioConnectString = string.Format(DefaultSourceConnectString, dordevioName);
            DorreNorSvcSettings settings = new DorreNorSvcSettings(dordevioConnectString, dordevioConnectString);
            using (SqlConnection conn = settings.BirectionalConnection.OpenServerDbConnetion())
            {
                // All three conditions must match. Example: a treatment created with request "A"
                // but completed with request "B" changes no row and returns false.
                using (SqlCommand cmd = new SqlCommand(@"DECLARE @RESULT INT; SET @RESULT = -1; " +
                    " UPDATE T_TRAITEMENT_TRT " +
                    " SET @RESULT = 1, STT_ID = " + statutID.ToString() + ", " +
                    " TRT_DATE_MAJ = GETDATE() " +
                    " WHERE CANEVAS_ID = @CANEVAS_ID AND TRT_USERNAME = @USERNAME " +
                    " AND TRT_REQUETE_ID = @REQUETE_ID; " +
                    " SELECT @RESULT;", conn))
                {
                    cmd.CommandTimeout = SqlCommandTimeout;
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("@CANEVAS_ID", (object)canevasID ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@USERNAME", usernameTraitement);
                    cmd.Parameters.AddWithValue("@REQUETE_ID", (object)requeteID ?? DBNull.Value);
                    // A false result makes CompleteExport raise an exception.
                    if ((int)cmd.ExecuteScalar() == 1)
                        success = true;
                }
            }
            LogManager.Debug("ModifierStatutTraitement_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            return success;
        }

        /// <summary>
        /// Deletes the user's treatment row for the canevas and request, then counts the rows left
        /// for that canevas and request, whatever their owner. It returns true only when none
        /// remain.
        /// </summary>
        private bool SupprimerTraitement(string dordevioName, string canevasId, string requeteId, string usernameTraitement)
        {
            bool success = false;
            LogManager.Debug("SupprimerTraitement_Begin:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            string dordevioConnectString = string.Format(DefaultSourceConnectString, dordevioName);
            DorreNorSvcSettings settings = new DorreNorSvcSettings(dordevioConnectString, dordevioConnectString);
            using (SqlConnection conn = settings.BirectionalConnection.OpenServerDbConnetion())
            {
                // Example: if another user also has a row with the same canevas and request id,
                // one row remains after the delete. The count is then 1 and the result is false.
                using (SqlCommand cmd = new SqlCommand(@"DECLARE @RESULT INT; SET @RESULT = -1; " +
                    " DELETE T_TRAITEMENT_TRT " +
                    " WHERE CANEVAS_ID = @CANEVAS_ID AND TRT_USERNAME = @USERNAME " +
                    " AND TRT_REQUETE_ID = @REQUETE_ID; " +
                    " SELECT @RESULT=COUNT(*) " +
                    " FROM T_TRAITEMENT_TRT " +
                    " WHERE CANEVAS_ID = @CANEVAS_ID AND TRT_REQUETE_ID=@REQUETE_ID; " +
                    " SELECT @RESULT; ", conn))
                {
                    cmd.CommandTimeout = SqlCommandTimeout;
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("@CANEVAS_ID", (object)canevasId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@USERNAME", usernameTraitement);
                    cmd.Parameters.AddWithValue("@REQUETE_ID", (object)requeteId ?? DBNull.Value);
                    // A count of 0, including when nothing was there to delete, is reported as
                    // success.
                    if ((int)cmd.ExecuteScalar() == 0)
                        success = true;
                }
            }
            LogManager.Debug("SupprimerTraitement_End:IP=" + HttpContext.Current.Request.UserHostAddress.ToString());
            return success;
        }
    }
}
