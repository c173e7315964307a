/*
 * Declares the WCF service contract for version checks, data retrieval, export, locking, bulk copy
 * and lookups. Nearly every operation takes a dordevioName, and most report failure detail through
 * an out string message next to a bool, status, count or data result. Import rows and
 * GetDorreNorset rows come back as byte arrays, while filtered reads return DorreNorset. The
 * Repl-prefixed operations mirror their counterparts without the message out parameter, and
 * ReplGetRgBaseFilter also drops the two default id arguments.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.ServiceModel;
using DorreNor;


[ServiceContract]
public interface IDorreNorService
{
    [OperationContract]
    bool CheckVersion(string dordevioName, string clientVersion, out string msiPath, out string message);

    /// <summary>
    /// Unlike CheckVersion, clientVersion comes before dordevioName here, and both are strings, so
    /// swapped arguments still compile.
    /// </summary>
    [OperationContract]
    bool CheckVersionRepriseRAPSOx(string clientVersion, string dordevioName, out string msiPath, out string message);

    /// <summary>
    /// rowIndexStart is passed by ref, so the service can return an updated start position for a
    /// following call. rowsCount and totalRowsCount report the returned bytes and the whole set
    /// separately.
    /// </summary>
    [OperationContract]
    byte[] GetDorreNorsetToImport(string canevasId, string userName, DorreNorSvcSettings settings, string str_sql_select_cmd, string dordevioName, bool isFirstCall, ref int rowIndexStart, out int rowsCount, out int totalRowsCount, out string message);

    [OperationContract]
    bool InitExport(string canevasId, string userName, string dordevioName, string requeteIDClient, out int wsExchangeRange, out string message, out int statutIdServeur);

    /// <summary>
    /// The table arrives as bytes with its own rowsCount and the totalRowsCount, so an export can
    /// be split across calls under the same canevasId and userName.
    /// </summary>
    [OperationContract]
    bool StockDataTableToExport(string canevasId,string userName, string dordevioName, byte[] dataTableInBytes, int rowsCount, int totalRowsCount, out string message);

    /// <summary>
    /// Takes requeteId, while InitExport takes requeteIDClient; TerminerTraitementExport has this
    /// exact signature.
    /// </summary>
    [OperationContract]
    bool CompleteExport(string canevasId, string requeteId, string userName, string dordevioName, out string message);

    /// <summary>
    /// Returns its result through out query instead of a message, and rubrique_famille maps each
    /// int key to a list of ints.
    /// </summary>
    [OperationContract]
    bool V_Lien_ActeurQualification(string _user, string dordevioName, int mission, Dictionary<int, List<int>> rubrique_famille, out string query);

    [OperationContract]
    bool TerminerTraitementExport(string canevasId, string requeteId, string userName, string dordevioName, out string message);

    [OperationContract]
    DorreNorset GetRgFilteredData(DorreNorSvcSettings settings, string dordevioName, out string message);
    

    [OperationContract]
    DorreNorset GetRgFilteredDataView(DorreNorSvcSettings settings, string dordevioName, out string message);
    

    [OperationContract]
    DordevioCanevasFilter GetRgBaseFilter(DorreNorSvcSettings settings, string dordevioName, String defaultUniteId, String defaultOrdreId, out string message);        

    /// <summary>
    /// Returns row data as bytes for the caller's select text, with the row count as an out value.
    /// </summary>
    [OperationContract]
    byte[] GetDorreNorset(DorreNorSvcSettings settings, string str_sql_select_cmd, string dordevioName, out int rowsCount, out string message);


    /// <summary>
    /// Returns ServiceStatus rather than bool, and flag_lock is passed along with the filter text
    /// and userName.
    /// </summary>
    [OperationContract]
    ServiceStatus LockRG(DorreNorSvcSettings settings, string str_filter, bool flag_lock, string userName, string dordevioName, out string message);


    [OperationContract]
    ServiceStatus ConfirmLockRG(DorreNorSvcSettings settings, string str_filter, string userName, string dordevioName, out string message);


    /// <summary>
    /// Permet d'initialiser le synchro_id pour tous les rapports d'un canevas
    /// </summary>
    /// <param name="canevasId"></param>
    /// <param name="userName"></param>
    /// <param name="settings"></param>
    /// <param name="dordevioName"></param>
    /// <param name="message"></param>
    /// <returns></returns>
    [OperationContract]
    bool InitialiserSynchroIDRapports(string canevasId,string userName, DorreNorSvcSettings settings, string dordevioName, out string message);


    [OperationContract]
    ServiceStatus BulkCopyRGMainData(DataSet ds, string dordevioName, out string message);


    [OperationContract]
    ServiceStatus BulkCopyDataTable(DataSet ds, string dest_table_name, string dordevioName, out string message);
    

    [OperationContract]
    NameValueList GetChoiceList(DordevioFilterField dordevio_field, string str_connet_string, string dordevioName, out string message);


    [OperationContract]
    int GetMaxAllowedImportCount(out string message);


    [OperationContract]
    int RgFilteredDataCount(DorreNorSvcSettings settings, string dordevioName, out string message);


    [OperationContract]
    string GetNewCanevasRef(string dordevioName, out string message);


    /// <summary>
    /// DateTime is a value type, so this result cannot be null; a failure can only show through
    /// message or the date value itself.
    /// </summary>
    [OperationContract]
    DateTime GetRefLastLoadDate(string dordevioName, out string message);

    /// <summary>
    /// This operation and the next two have no message out parameter, and IsAlreadyImported answers
    /// with a string rather than a bool.
    /// </summary>
    [OperationContract]
    List<String> CheckAnomaliePpbEdt(string canevasId ,string dordevioName ,string userName);

    [OperationContract]
    bool HasEquipementVide(string canevasId, string dordevioName, string userName);

    [OperationContract]
    string IsAlreadyImported(string canevasId, string dordevioName);

    [OperationContract]
    DordevioCanevasFilter ReplGetRgBaseFilter(DorreNorSvcSettings settings, string dordevioName);

    [OperationContract]
    DorreNorset ReplGetRgFilteredData(DorreNorSvcSettings settings, string dordevioName);

    [OperationContract]
    DorreNorset ReplGetRgFilteredDataView(DorreNorSvcSettings settings, string dordevioName);

    [OperationContract]
    int ReplGetMaxAllowedSyncCount();

    [OperationContract]
    int ReplRgFilteredDataCount(DorreNorSvcSettings settings, string dordevioName);
}
