/*
 * Checks the paged download path. It seeds a canevas root with one location and 25 first-level
 * rows, fetches the root SELECT in one call, then fetches the first-level SELECT repeatedly until
 * the service resets the row cursor. Every payload is inflated with Payload.Decompress, so the
 * test also pins the wire format.
 */
using System.Linq;
using CanevasImportExport;
using Xunit;

namespace DorreNor.Tests
{
    /// <summary>Job 8: the client's SELECTs (built by ImportCanevas) run and come back compressed, in batches past WsExchangeRange.</summary>
    public class DownloadTests
    {
        const string Db_ = "DOWNLOAD";

        [Fact]
        public void RowsComeBackCompressedAndInBatches()
        {
            int id = Db.Insert(Db_, "T_RENSEIGNEMENTS_GENERAUX_RGE", "CANEVAS_REF", "MS8001");
            int loc = Db.Insert(Db_, "T_LOCALISATION_LOC", "CANEVAS_ID", id, "LOC_LIBELLE", "Bâtiment A");
            var ids = new System.Collections.Generic.List<object>();
            // Inserts 25 rows with identifiants EQ-1 to EQ-25 and keeps their identities in
            // insertion order, so each can be matched to NI1_OLD_ID later.
            for (int i = 1; i <= 25; i++)
                ids.Add(Db.Insert(Db_, "T_NIVEAU1_NI1", "CANEVAS_ID", id, "LOC_ID", loc, "NI1_IDENTIFIANT", "EQ-" + i));
            ImportCanevas import = ImportCanevas.Instance;
            import.SqlFilterCondition = "rg.CANEVAS_ID = " + id;

            int rowsCount;
            string message;
            byte[] root = Service.Client().GetDorreNorset(new DorreNorSvcSettings(), import.SqlSelectString, Db_, out rowsCount, out message);
            Assert.Equal("", message);
            Assert.Equal(1, rowsCount);
            Assert.Equal("MS8001", Payload.Decompress(root).Rows[0]["CANEVAS_REF"]);

            string select = import.Children["T_LOCALISATION_LOC"].Children["T_NIVEAU1_NI1"].SqlSelectString;
            int rowIndexStart = 0, totalRowsCount;
            var batches = new System.Collections.Generic.List<int>();
            var identifiants = new System.Collections.Generic.List<string>();
            bool first = true;
            // first is true only on the first call. rowIndexStart is passed by ref and moved
            // forward by the service; it returns to 0 after the last batch, which ends the loop.
            do
            {
                byte[] bytes = Service.Client().GetDorreNorsetToImport(id.ToString(), "alice", new DorreNorSvcSettings(), select, Db_, first,
                    ref rowIndexStart, out rowsCount, out totalRowsCount, out message);
                Assert.Equal("", message);
                Assert.Equal(25, totalRowsCount);
                var table = Payload.Decompress(bytes);
                Assert.Equal(rowsCount, table.Rows.Count);
                // Each batch must start with the next unseen row. For example, the second batch
                // starts at ids[10], which shows that batches neither overlap nor skip rows.
                Assert.Equal(ids[identifiants.Count], table.Rows[0]["NI1_OLD_ID"]);
                batches.Add(rowsCount);
                identifiants.AddRange(table.Rows.Cast<System.Data.DataRow>().Select(r => (string)r["NI1_IDENTIFIANT"]));
                first = false;
            } while (rowIndexStart != 0);
            // For 25 rows, the expected split of 10, 10 and 5 corresponds to batches of 10 rows.
            Assert.Equal(new[] { 10, 10, 5 }, batches);
            Assert.Equal(Enumerable.Range(1, 25).Select(i => "EQ-" + i), identifiants);
        }
    }
}
