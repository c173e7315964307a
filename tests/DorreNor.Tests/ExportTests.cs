/*
 * Drives the export sequence against the service. InitExport opens a tracking row in
 * T_TRAITEMENT_TRT for a canevas the calling user holds extracted. StockDataTableToExport uploads
 * each table compressed. CompleteExport writes the tables into the main catalog and its _EDITIQUE
 * companion. TerminerTraitementExport removes the tracking row and clears the extraction flag.
 * STT_ID is 2 after init and 4 after completion, then the row is gone; the other tests check the
 * refusals.
 */
using System;
using System.Data;
using Xunit;

namespace DorreNor.Tests
{
    /// <summary>Job 9: InitExport, StockDataTableToExport, CompleteExport, TerminerTraitementExport, and their rules.</summary>
    public class ExportTests
    {
        const string Db_ = "EXPORT";

        /// <summary>
        /// Seeds a root row. A null user leaves RGE_FLAG_EXTRAIT false and RGE_EXTRAIT_NOM NULL;
        /// any other user marks the canevas as extracted by that user.
        /// </summary>
        static int Locked(string reference, string user)
        {
            return Db.Insert(Db_, "T_RENSEIGNEMENTS_GENERAUX_RGE", "CANEVAS_REF", reference, "RGE_FLAG_EXTRAIT", user != null, "RGE_EXTRAIT_NOM", user);
        }

        static bool Init(int id, string user, string requete, out string message, out int statut)
        {
            int range;
            bool ok = Service.Client().InitExport(id.ToString(), user, Db_, requete, out range, out message, out statut);
            // Every InitExport call, whether it succeeds or is refused, must report a range of 10.
            Assert.Equal(10, range);
            return ok;
        }

        /// <summary>
        /// Builds an empty schema from name and type pairs at even and odd positions. The table
        /// name travels with the payload and appears in the service's row-count error message.
        /// </summary>
        static DataTable Table(string name, params object[] columnsAndTypes)
        {
            DataTable table = new DataTable(name);
            for (int i = 0; i < columnsAndTypes.Length; i += 2)
                table.Columns.Add((string)columnsAndTypes[i], (Type)columnsAndTypes[i + 1]);
            return table;
        }

        static bool Stock(int id, string user, DataTable table, int rowsCount, out string message)
        {
            // rowsCount must equal the table's real row count, or the call is refused. The 3 is
            // passed unchanged in every call.
            return Service.Client().StockDataTableToExport(id.ToString(), user, Db_, Payload.Compress(table), rowsCount, 3, out message);
        }

        [Fact]
        public void ExportWritesTheCanevasTreeWithRemappedIds()
        {
            int id = Locked("MS9001", "alice");
            string message;
            int statut;
            Assert.True(Init(id, "alice", "REQ-1", out message, out statut), message);
            Assert.Equal(2, statut);
            Assert.Equal(2, Db.Scalar(Db_, "SELECT STT_ID FROM T_TRAITEMENT_TRT WHERE CANEVAS_ID = @p0", id));

            DataTable root = Table("T_RENSEIGNEMENTS_GENERAUX_RGE", "CANEVAS_ID", typeof(int), "CANEVAS_REF", typeof(string),
                "RGE_FLAG_EXTRAIT", typeof(bool), "RGE_EXTRAIT_NOM", typeof(string), "RGE_DOSSIER", typeof(string));
            // RGE_DOSSIER is set only in this upload, so reading it back after completion shows
            // that the root row was updated from the payload.
            root.Rows.Add(id, "MS9001", true, "alice", "D-2026-1");
            DataTable ni1 = Table("T_NIVEAU1_NI1", "CANEVAS_ID", typeof(int), "NI1_IDENTIFIANT", typeof(string), "NI1_OLD_ID", typeof(int));
            // 9001 is the client-side id, and the report row refers to the equipment through that
            // same value in NI1_ID.
            ni1.Rows.Add(id, "EQ-A", 9001);
            DataTable rpt = Table("T_RAPPORT_RPT", "CANEVAS_ID", typeof(int), "NI1_ID", typeof(int), "RPT_RAPPORT_ID", typeof(string), "RPT_EDITIQUE", typeof(short));
            rpt.Rows.Add(id, 9001, "R-9001", (short)1);
            Assert.True(Stock(id, "alice", root, 1, out message), message);
            Assert.True(Stock(id, "alice", ni1, 1, out message), message);
            Assert.True(Stock(id, "alice", rpt, 1, out message), message);

            Assert.True(Service.Client().CompleteExport(id.ToString(), "REQ-1", "alice", Db_, out message), message);
            Assert.Equal(4, Db.Scalar(Db_, "SELECT STT_ID FROM T_TRAITEMENT_TRT WHERE CANEVAS_ID = @p0", id));
            Assert.Equal("D-2026-1", Db.Scalar(Db_, "SELECT RGE_DOSSIER FROM T_RENSEIGNEMENTS_GENERAUX_RGE WHERE CANEVAS_ID = @p0", id));
            // Runs the same checks in both catalogs. The copied equipment gets an NI1_ID other
            // than 9001 and a NULL NI1_OLD_ID. The report's NI1_ID is rewritten to the new id, and
            // RPT_EDITIQUE keeps its value.
            foreach (string db in new[] { Db_, Db_ + "_EDITIQUE" })
            {
                DataTable copied = Db.Query(db, "SELECT ni1.NI1_ID, ni1.NI1_OLD_ID, rpt.NI1_ID, rpt.RPT_EDITIQUE FROM T_NIVEAU1_NI1 ni1 "
                    + "INNER JOIN T_RAPPORT_RPT rpt ON rpt.CANEVAS_ID = ni1.CANEVAS_ID WHERE ni1.CANEVAS_ID = @p0", id);
                Assert.Single(copied.Rows);
                Assert.NotEqual(9001, copied.Rows[0][0]);
                Assert.Equal(DBNull.Value, copied.Rows[0][1]);
                Assert.Equal(copied.Rows[0][0], copied.Rows[0][2]);
                Assert.Equal((short)1, copied.Rows[0][3]);
            }

            Assert.True(Service.Client().TerminerTraitementExport(id.ToString(), "REQ-1", "alice", Db_, out message), message);
            // After termination no tracking row remains, so Scalar returns null rather than
            // DBNull.
            Assert.Null(Db.Scalar(Db_, "SELECT STT_ID FROM T_TRAITEMENT_TRT WHERE CANEVAS_ID = @p0", id));
            Assert.Equal(false, Db.Scalar(Db_, "SELECT RGE_FLAG_EXTRAIT FROM T_RENSEIGNEMENTS_GENERAUX_RGE WHERE CANEVAS_ID = @p0", id));
        }

        [Fact]
        public void InitExportRefusesACanevasNotExtractedByTheUser()
        {
            string message;
            int statut;
            // Covers two refusals: a canevas nobody extracted, and one extracted by a different
            // user, whose name appears in the message.
            Assert.False(Init(Locked("MS9002", null), "alice", "REQ-2", out message, out statut));
            Assert.Contains("n'a pas été extrait.", message);
            Assert.False(Init(Locked("MS9003", "bob"), "alice", "REQ-3", out message, out statut));
            Assert.Contains("mais par l'utilisateur 'bob'", message);
        }

        [Fact]
        public void InitExportHandlesAnExistingTrackingRow()
        {
            string message;
            int statut;
            int other = Locked("MS9004", "alice");
            // An existing status-2 tracking row for another user blocks init. Status-3 and
            // status-4 rows for the same user are replaced by a fresh status-2 row that carries
            // the new request id.
            Db.Query(Db_, "INSERT INTO T_TRAITEMENT_TRT (CANEVAS_ID, TRT_REQUETE_ID, STT_ID, TRT_USERNAME) VALUES (@p0, 'REQ-0', 2, 'bob')", other);
            Assert.False(Init(other, "alice", "REQ-4", out message, out statut));
            Assert.Contains("mais pour un autre utilisateur", message);

            int done = Locked("MS9005", "alice");
            Db.Query(Db_, "INSERT INTO T_TRAITEMENT_TRT (CANEVAS_ID, TRT_REQUETE_ID, STT_ID, TRT_USERNAME) VALUES (@p0, 'REQ-0', 3, 'alice')", done);
            Assert.True(Init(done, "alice", "REQ-5", out message, out statut), message);
            Assert.Equal(2, statut);
            Assert.Equal("REQ-5", Db.Scalar(Db_, "SELECT TRT_REQUETE_ID FROM T_TRAITEMENT_TRT WHERE CANEVAS_ID = @p0 AND STT_ID = 2", done));

            int sent = Locked("MS9006", "alice");
            Db.Query(Db_, "INSERT INTO T_TRAITEMENT_TRT (CANEVAS_ID, TRT_REQUETE_ID, STT_ID, TRT_USERNAME) VALUES (@p0, 'REQ-0', 4, 'alice')", sent);
            Assert.True(Init(sent, "alice", "REQ-6", out message, out statut), message);
            Assert.Equal(2, statut);
            Assert.Equal("REQ-6", Db.Scalar(Db_, "SELECT TRT_REQUETE_ID FROM T_TRAITEMENT_TRT WHERE CANEVAS_ID = @p0 AND STT_ID = 2", sent));
        }

        [Fact]
        public void StockKeepsAReportWithoutEditiqueAndRefusesAWrongRowCount()
        {
            int id = Locked("MS9007", "alice");
            string message;
            int statut;
            Assert.True(Init(id, "alice", "REQ-7", out message, out statut), message);
            DataTable rpt = Table("T_RAPPORT_RPT", "CANEVAS_ID", typeof(int), "RPT_EDITIQUE", typeof(short));
            // A report row with a null RPT_EDITIQUE is still accepted.
            rpt.Rows.Add(id, DBNull.Value);
            Assert.True(Stock(id, "alice", rpt, 1, out message), message);
            DataTable root = Table("T_RENSEIGNEMENTS_GENERAUX_RGE", "CANEVAS_ID", typeof(int));
            root.Rows.Add(id);
            // Declaring 2 rows for a 1-row table is refused. The message gives the table name, the
            // real count and the declared count, in exactly this format.
            Assert.False(Stock(id, "alice", root, 2, out message));
            Assert.Equal("T_RENSEIGNEMENTS_GENERAUX_RGE => Rows.Count (1 != rowsCount (2)", message);
        }
    }
}
