/*
 * Tests service calls made through Service.Client() against the CANEVAS database. Each test seeds
 * rows, keeping the ids returned by Db.Insert, then calls service methods and checks their return
 * values or reads the tables back. The tests cover bulk copies, synchro id numbering, checks
 * before export and the user these record, and qualification rules.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xunit;

namespace DorreNor.Tests
{
    /// <summary>Jobs 10, 13, 14 and 15: direct bulk copy, report synchro ids, checks before export, qualification rules.</summary>
    public class CanevasDataTests
    {
        const string Db_ = "CANEVAS";

        [Fact]
        public void BulkCopyReplacesCopiesAndGivesNewRowsAReference()
        {
            int id = Db.Insert(Db_, "T_RENSEIGNEMENTS_GENERAUX_RGE", "CANEVAS_REF", "MS1001", "RGE_FLAG_EXTRAIT", true, "RGE_EXTRAIT_NOM", "alice", "RGE_DOSSIER", "old");
            int rowsCount;
            string message;
            DataTable rows = Payload.Decompress(Service.Client().GetDorreNorset(new DorreNorSvcSettings(),
                "SELECT * FROM T_RENSEIGNEMENTS_GENERAUX_RGE WHERE CANEVAS_ID = " + id, Db_, out rowsCount, out message));
            rows.Rows[0]["RGE_DOSSIER"] = "new";
            // The added row starts as a copy of every value of the seeded row, so only its id (id
            // + 1000) and its reference differ.
            DataRow created = rows.Rows.Add(rows.Rows[0].ItemArray);
            created["CANEVAS_ID"] = id + 1000;
            created["CANEVAS_REF"] = "NEW1";
            DataSet ds = new DataSet();
            ds.Tables.Add(rows);

            ServiceStatus status = Service.Client().BulkCopyRGMainData(ds, Db_, out message);
            Assert.Equal("", message);
            DataTable stored = Db.Query(Db_, "SELECT CANEVAS_ID, CANEVAS_REF, RGE_DOSSIER, RGE_FLAG_EXTRAIT FROM T_RENSEIGNEMENTS_GENERAUX_RGE WHERE CANEVAS_ID IN (@p0, @p1) ORDER BY CANEVAS_ID", id, id + 1000);
            Assert.Equal(2, stored.Rows.Count);
            // The existing row must keep its id and reference and take the edited dossier, while
            // RGE_FLAG_EXTRAIT must read false although it was seeded true and sent unchanged.
            Assert.Equal(new object[] { id, "MS1001", "new", false }, stored.Rows[0].ItemArray);
            // The new row is found under id + 1000, but its reference must not contain NEW, so the
            // service is expected to replace the NEW1 sent by the test.
            Assert.DoesNotContain("NEW", (string)stored.Rows[1]["CANEVAS_REF"]);

            DataTable ni1 = Payload.Decompress(Service.Client().GetDorreNorset(new DorreNorSvcSettings(),
                "SELECT * FROM T_NIVEAU1_NI1 WHERE CANEVAS_ID = 0", Db_, out rowsCount, out message));
            // NewRow builds a row with the columns of the table the query returned, and CANEVAS_ID
            // ties the child to the seeded canevas.
            DataRow child = ni1.NewRow();
            child["NI1_ID"] = 880001;
            child["CANEVAS_ID"] = id;
            child["NI1_IDENTIFIANT"] = "EQ-BULK";
            ni1.Rows.Add(child);
            DataSet children = new DataSet();
            children.Tables.Add(ni1);
            Service.Client().BulkCopyDataTable(children, "T_NIVEAU1_NI1", Db_, out message);
            Assert.Equal("", message);
            Assert.Equal("EQ-BULK", Db.Scalar(Db_, "SELECT NI1_IDENTIFIANT FROM T_NIVEAU1_NI1 WHERE NI1_ID = 880001 AND CANEVAS_ID = @p0", id));
        }

        [Fact]
        public void ReportsWithoutSynchroIdGetTheNextOnes()
        {
            // Worked case: the canevas last used synchro id 5, two reports have 0 and one has 3.
            // The two zero reports must end with 6 and 7, the third must keep 3, and the canevas
            // must record 7.
            int id = Db.Insert(Db_, "T_RENSEIGNEMENTS_GENERAUX_RGE", "CANEVAS_REF", "MS1002", "RGE_DERNIER_SYNCHRO_ID", 5);
            int a = Db.Insert(Db_, "T_RAPPORT_RPT", "CANEVAS_ID", id, "RPT_SYNCHRO_ID", 0);
            int b = Db.Insert(Db_, "T_RAPPORT_RPT", "CANEVAS_ID", id, "RPT_SYNCHRO_ID", 0);
            int c = Db.Insert(Db_, "T_RAPPORT_RPT", "CANEVAS_ID", id, "RPT_SYNCHRO_ID", 3);
            string message;
            Assert.True(Service.Client().InitialiserSynchroIDRapports(id.ToString(), "alice", new DorreNorSvcSettings(), Db_, out message), message);
            DataTable ids = Db.Query(Db_, "SELECT RPT_SYNCHRO_ID FROM T_RAPPORT_RPT WHERE RPT_ID IN (@p0, @p1, @p2) ORDER BY RPT_ID", a, b, c);
            // The two new ids are sorted before comparing, since the test does not fix which
            // report receives 6.
            Assert.Equal(new object[] { 6, 7 }, new[] { ids.Rows[0][0], ids.Rows[1][0] }.OrderBy(v => (int)v));
            Assert.Equal(3, ids.Rows[2][0]);
            Assert.Equal(7, Db.Scalar(Db_, "SELECT RGE_DERNIER_SYNCHRO_ID FROM T_RENSEIGNEMENTS_GENERAUX_RGE WHERE CANEVAS_ID = @p0", id));
        }

        [Fact]
        public void ChecksBeforeExportReportAndFlagTheCanevas()
        {
            int id = Db.Insert(Db_, "T_RENSEIGNEMENTS_GENERAUX_RGE", "CANEVAS_REF", "MS1003", "RGE_FLAG_EXTRAIT", false);
            int twice = Db.Insert(Db_, "T_NIVEAU1_NI1", "CANEVAS_ID", id, "NI1_IDENTIFIANT", "EQ-TWICE");
            int once = Db.Insert(Db_, "T_NIVEAU1_NI1", "CANEVAS_ID", id, "NI1_IDENTIFIANT", "EQ-ONCE");
            // EQ-TWICE has two identical NI2D rows (rubric 4, mission 12). EQ-ONCE has one NI2D
            // row and two identical NI2V rows, yet only EQ-TWICE is expected to be reported.
            Db.Insert(Db_, "T_NIVEAU2D_NI2D", "CANEVAS_ID", id, "NI1_ID", twice, "RBQ_ID", 4, "MSS_ID", 12);
            Db.Insert(Db_, "T_NIVEAU2D_NI2D", "CANEVAS_ID", id, "NI1_ID", twice, "RBQ_ID", 4, "MSS_ID", 12);
            Db.Insert(Db_, "T_NIVEAU2D_NI2D", "CANEVAS_ID", id, "NI1_ID", once, "RBQ_ID", 4, "MSS_ID", 12);
            Db.Insert(Db_, "T_NIVEAU2V_NI2V", "CANEVAS_ID", id, "NI1_ID", once, "RBQ_ID", 4, "MSS_ID", 1809);
            Db.Insert(Db_, "T_NIVEAU2V_NI2V", "CANEVAS_ID", id, "NI1_ID", once, "RBQ_ID", 4, "MSS_ID", 1809);

            Assert.Equal(new List<string> { "EQ-TWICE" }, Service.Client().CheckAnomaliePpbEdt(id.ToString(), Db_, "alice"));
            Assert.Equal("alice", Service.Client().IsAlreadyImported(id.ToString(), Db_));

            int empty = Db.Insert(Db_, "T_RENSEIGNEMENTS_GENERAUX_RGE", "CANEVAS_REF", "MS1004", "RGE_FLAG_EXTRAIT", false);
            Assert.Empty(Service.Client().CheckAnomaliePpbEdt(empty.ToString(), Db_, "alice"));
            // With no equipment rows the check must be true, and after it is run as bob,
            // IsAlreadyImported must name bob.
            Assert.True(Service.Client().HasEquipementVide(empty.ToString(), Db_, "bob"));
            Assert.Equal("bob", Service.Client().IsAlreadyImported(empty.ToString(), Db_));

            Db.Insert(Db_, "T_RAPPORT_RPT", "CANEVAS_ID", id, "NI1_ID", once);
            // Once a report points at EQ-ONCE the check must be false, and alice must still be
            // returned, so a false result is expected not to record bob.
            Assert.False(Service.Client().HasEquipementVide(id.ToString(), Db_, "bob"));
            Assert.Equal("alice", Service.Client().IsAlreadyImported(id.ToString(), Db_));
        }

        [Fact]
        public void QualificationRulesAskTheUsersQualifications()
        {
            Db.Query(Db_, "INSERT INTO T_ACTEUR_QUALIFICATION_AQU (LOGIN, ID_QUALIFICATION, ID_SPECIALISATION, ID_NIVEAU) VALUES ('alice', 7, 1, 3), ('bob', 7, 1, 1)");
            var electricite = new Dictionary<int, List<int>> { { 3, new List<int> { 32 } } };
            string query;
            // Expected results: alice with {3: [32]} passes and gets a query naming
            // V_Lien_ActeurQualification. Bob fails with the same map, and alice fails with {4:
            // [1]}. Bob passes with {3: [99]} and gets an empty query.
            Assert.True(Service.Client().V_Lien_ActeurQualification("alice", Db_, 12, electricite, out query));
            Assert.Contains("V_Lien_ActeurQualification", query);
            Assert.False(Service.Client().V_Lien_ActeurQualification("bob", Db_, 12, electricite, out query));
            Assert.False(Service.Client().V_Lien_ActeurQualification("alice", Db_, 12, new Dictionary<int, List<int>> { { 4, new List<int> { 1 } } }, out query));
            Assert.True(Service.Client().V_Lien_ActeurQualification("bob", Db_, 12, new Dictionary<int, List<int>> { { 3, new List<int> { 99 } } }, out query));
            Assert.Equal("", query);
        }
    }
}
