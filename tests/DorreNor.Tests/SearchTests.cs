/*
 * Exercises the canevas search in two catalogs seeded with identical data. The ordinary search
 * reads SEARCH and leaves out extracted canevas. The replication search reads REPLICATION, also
 * lists extracted canevas, and records the searching login. Each test fetches a base filter from
 * the service, fills chosen fields through Settings, sends it back, and reads CANEVAS_REF from the
 * first result table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xunit;

namespace DorreNor.Tests
{
    /// <summary>Jobs 3, 4 and 5: the search filter, the canevas search and its replication twin, and the filter's SQL rules.</summary>
    public class SearchTests
    {
        /// <summary>
        /// The field's value is never read; only the inserts made by Seed matter.
        /// </summary>
        static readonly object seeded = Seed("SEARCH", "REPLICATION");

        /// <summary>
        /// Seeds each catalog with two states, four canevas with their address rows, a report on
        /// MS100 and an equipment row with RBQ_ID 5 on MS20. MS3000 is the only extracted canevas,
        /// and EDT7 the only one whose reference does not start with MS.
        /// </summary>
        static object Seed(params string[] dbs)
        {
            foreach (string db in dbs)
            {
                Db.Query(db, "INSERT INTO ETAT (NUMETAT, LIBELLE) VALUES (1, @p0), (2, @p1)", "En cours", "Terminé");
                int c1 = Canevas(db, "MS100", false, new DateTime(2026, 3, 10), new DateTime(2026, 3, 11), "40123", "MARTIN Claire", 1, "PARIS");
                int c2 = Canevas(db, "MS20", false, new DateTime(2026, 1, 5), new DateTime(2026, 1, 5, 14, 0, 0), "40456", "BERNARD Paul", 2, "LYON");
                Canevas(db, "MS3000", true, new DateTime(2026, 3, 10), null, "40123", "MARTIN Claire", 1, "PARIS");
                Canevas(db, "EDT7", false, new DateTime(2026, 2, 1), null, "40123", "MARTIN Claire", 1, "LILLE");
                Db.Insert(db, "T_RAPPORT_RPT", "CANEVAS_ID", c1, "RPT_RAPPORT_ID", "R-77");
                Db.Insert(db, "T_NIVEAU1_NI1", "CANEVAS_ID", c2, "NI1_IDENTIFIANT", "EQ-12-A", "RBQ_ID", 5);
            }
            return null;
        }

        /// <summary>
        /// Inserts a root row, then an address whose ADR_NOM is "Site " followed by the reference.
        /// A null fin stores NULL.
        /// </summary>
        static int Canevas(string db, string reference, bool extrait, DateTime debut, DateTime? fin, string numVerif, string nomVerif, int etat, string ville)
        {
            int id = Db.Insert(db, "T_RENSEIGNEMENTS_GENERAUX_RGE", "CANEVAS_REF", reference, "RGE_FLAG_EXTRAIT", extrait,
                "RGE_DATE_DEBUT_VERIF", debut, "RGE_DATE_FIN_VERIF", fin, "RGE_NUM_VERIF", numVerif, "RGE_NOM_VERIF", nomVerif, "RGE_ETAT", etat);
            Db.Insert(db, "T_ADRESSE_ADR", "CANEVAS_ID", id, "ADR_NOM", "Site " + reference, "ADR_VILLE", ville);
            return id;
        }

        /// <summary>
        /// Sets FilterValue by field name from pairs and optionally adds one order field. The
        /// settings then carry a new DordevioFilterTable that holds only the field and order lists.
        /// </summary>
        static DorreNorSvcSettings Settings(DordevioCanevasFilter filter, string orderBy, params string[] fieldsAndValues)
        {
            for (int i = 0; i < fieldsAndValues.Length; i += 2)
                filter[fieldsAndValues[i]].FilterValue = fieldsAndValues[i + 1];
            if (orderBy != null)
                filter.OrderByFields.Add(new DordevioOrderByField(orderBy, false));
            DordevioFilterTable sent = new DordevioFilterTable { FilterFields = filter.FilterFields, OrderByFields = filter.OrderByFields };
            return new DorreNorSvcSettings { SourceFilter = sent, UserFullLoginName = "dupont" };
        }

        static DorreNorSvcSettings Filter(string orderBy, params string[] fieldsAndValues)
        {
            string message;
            return Settings(Service.Client().GetRgBaseFilter(new DorreNorSvcSettings(), "SEARCH", "", "", out message), orderBy, fieldsAndValues);
        }

        static List<string> Refs(DorreNorset result)
        {
            return result.Dataset.Tables[0].Rows.Cast<DataRow>().Select(row => (string)row["CANEVAS_REF"]).ToList();
        }

        /// <summary>
        /// Any non-empty message fails the test.
        /// </summary>
        static List<string> View(DorreNorSvcSettings settings)
        {
            string message;
            DorreNorset result = Service.Client().GetRgFilteredDataView(settings, "SEARCH", out message);
            Assert.Equal("", message);
            return Refs(result);
        }

        [Fact]
        public void BaseFilterNamesDefaultUnitAndCheckerFromReferent()
        {
            string message;
            // With a known unit and checker number, the unit field is preset and named from the
            // unit table, and the combined checker field is named with a LIKE pattern. Unknown
            // values leave both filter values empty.
            DordevioCanevasFilter filter = Service.Client().GetRgBaseFilter(new DorreNorSvcSettings(), "SEARCH", "7501", "40123", out message);
            Assert.Equal("", message);
            Assert.Equal("PARIS-N Agence Paris Nord", filter["RGE_UNITE_ID"].NameValue.Name);
            Assert.Equal("7501", filter["RGE_UNITE_ID"].FilterValue);
            Assert.Equal("%MARTIN%", filter["RGE_NUM_VERIF|RGE_NOM_VERIF"].NameValue.Name);
            Assert.Equal("V_T_RENSEIGNEMENTS_GENERAUX_RGE_import_view_qry", filter.ViewName);

            DordevioCanevasFilter unknown = Service.Client().GetRgBaseFilter(new DorreNorSvcSettings(), "SEARCH", "9999", "1", out message);
            Assert.Equal("", unknown["RGE_UNITE_ID"].FilterValue);
            Assert.Equal("", unknown["RGE_NUM_VERIF|RGE_NOM_VERIF"].FilterValue);

            DordevioCanevasFilter repl = Service.Client().ReplGetRgBaseFilter(new DorreNorSvcSettings(), "SEARCH");
            Assert.Equal("V_ReplServerConfigFilterCanevas_qry", repl.ViewName);
            // The replication filter has no RGE_FLAG_EXTRAIT field, consistent with its results
            // including extracted canevas.
            Assert.Null(repl["RGE_FLAG_EXTRAIT"]);
        }

        [Fact]
        public void SearchFindsNotExtractedCanevasInReferenceOrder()
        {
            // The MS prefix matches MS20 and MS100, but not the extracted MS3000 or EDT7.
            // GetRgFilteredData is given no order field, so its result is sorted before comparing.
            Assert.Equal(new[] { "MS20", "MS100" }, View(Filter("CANEVAS_REF", "CANEVAS_REF", "MS")));
            string message;
            Assert.Equal(2, Service.Client().RgFilteredDataCount(Filter(null, "CANEVAS_REF", "MS"), "SEARCH", out message));
            DorreNorset table = Service.Client().GetRgFilteredData(Filter(null, "CANEVAS_REF", "MS"), "SEARCH", out message);
            Assert.Equal(new[] { "MS100", "MS20" }, Refs(table).OrderBy(r => r));
        }

        [Fact]
        public void ReplicationSearchRegistersTheUser()
        {
            DordevioCanevasFilter filter = Service.Client().ReplGetRgBaseFilter(new DorreNorSvcSettings(), "REPLICATION");
            List<string> refs = Refs(Service.Client().ReplGetRgFilteredDataView(Settings(filter, "CANEVAS_REF", "CANEVAS_REF", "MS"), "REPLICATION"));
            // The results include the extracted MS3000, and exactly one active filter
            // configuration row is recorded for the settings' login.
            Assert.Equal(new[] { "MS20", "MS100", "MS3000" }, refs);
            Assert.Equal(1, Db.Query("REPLICATION", "SELECT uid FROM T_REPL_USER_FILTER_CFG WHERE login_name = @p0 AND is_active = 1", "dupont").Rows.Count);
            Assert.Equal(3, Service.Client().ReplRgFilteredDataCount(Settings(Service.Client().ReplGetRgBaseFilter(new DorreNorSvcSettings(), "REPLICATION"), null, "CANEVAS_REF", "MS"), "REPLICATION"));
            // Only EDT7 matches the EDT prefix.
            Assert.Equal(1, Refs(Service.Client().ReplGetRgFilteredData(Settings(Service.Client().ReplGetRgBaseFilter(new DorreNorSvcSettings(), "REPLICATION"), null, "CANEVAS_REF", "EDT"), "REPLICATION")).Count);
        }

        [Fact]
        public void FilterRules()
        {
            // Each line isolates one rule. Date values are day-first. The start date acts as a
            // lower bound. The end date matches MS20 even though its stored end carries a 14:00
            // time, so that whole day counts.
            Assert.Equal(new[] { "MS100" }, View(Filter(null, "RGE_DATE_DEBUT_VERIF", "01/03/2026")));
            Assert.Equal(new[] { "MS20" }, View(Filter(null, "RGE_DATE_FIN_VERIF", "05/01/2026")));
            // The combined checker field takes a number and a name pattern separated by a pipe.
            Assert.Equal(new[] { "MS20" }, View(Filter(null, "RGE_NUM_VERIF|RGE_NOM_VERIF", "40456|%BERN%")));
            // These fields reach child tables. A partial identifiant such as EQ-12 matches
            // EQ-12-A.
            Assert.Equal(new[] { "MS100" }, View(Filter(null, "ids_rapports", "R-77")));
            Assert.Equal(new[] { "MS20" }, View(Filter(null, "IdentifiantEquip", "EQ-12")));
            Assert.Equal(new[] { "MS20" }, View(Filter(null, "rbq_id", "5")));
            DorreNorSvcSettings etat = Filter(null, "ETAT", "2");
            // The ETAT field gets both a value and a display NameValue before it is sent.
            etat.SourceFilter["ETAT"].NameValue = new NameValueItem("Terminé", "2");
            Assert.Equal(new[] { "MS20" }, View(etat));
            // The result is EDT7 from LILLE plus MS100 from PARIS, so a canevas matching either
            // the Ville field or the CANEVAS_REF field is returned.
            Assert.Equal(new[] { "EDT7", "MS100" }, View(Filter("CANEVAS_REF", "Ville", "PARIS", "CANEVAS_REF", "EDT")));

            int ms100 = (int)Db.Scalar("SEARCH", "SELECT CANEVAS_ID FROM T_RENSEIGNEMENTS_GENERAUX_RGE WHERE CANEVAS_REF = 'MS100'");
            DorreNorSvcSettings number = Filter(null);
            // A field the client adds, which is absent from the base filter, is honoured with
            // equal. Switching it to like still returns MS100, possibly among other rows.
            number.SourceFilter.AddFilterField("CANEVAS_ID", typeof(int), "Id", ms100.ToString(), DordevioCompareOperator.equal, DordevioConcatOperator.and, false);
            Assert.Equal(new[] { "MS100" }, View(number));
            number.SourceFilter["CANEVAS_ID"].CompareOperator = DordevioCompareOperator.like;
            Assert.Contains("MS100", View(number));
        }
    }
}
