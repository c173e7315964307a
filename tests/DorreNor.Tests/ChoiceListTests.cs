/*
 * Seeds the reference tables of the LISTES database, takes the filter from GetRgBaseFilter, and
 * checks the choice lists the service gives for five of its fields, with each item written as
 * Name=Value.
 */
using System.Linq;
using Xunit;

namespace DorreNor.Tests
{
    /// <summary>Job 6: the choice lists of the filter fields, read from the lists database.</summary>
    public class ChoiceListTests
    {
        const string Db_ = "LISTES";

        [Fact]
        public void ChoiceListsComeFromTheReferenceTables()
        {
            Db.Query(Db_, "INSERT INTO UNITE_PROD_2 (NUMUNITE, LIBELLE) VALUES ('6901', 'Lyon'), ('7501', 'Agence Nord')");
            Db.Query(Db_, "INSERT INTO ACTEUR_BELNOTIX_2 (NOORDRE, NOM, PRENOM) VALUES ('40123', 'MARTIN', 'Claire')");
            Db.Query(Db_, "INSERT INTO REF_MISSION_MSS (MSS_ID, MSS_LIBELLE, MSS_ORDRE) VALUES (1, 'VE2 - Gaz', 2), (2, 'VE1 - Electricité', 1)");
            Db.Query(Db_, "INSERT INTO ETAT (NUMETAT, LIBELLE) VALUES (1, 'En cours')");
            Db.Query(Db_, "INSERT INTO REF_RUBRIQUE_RBQ (RBQ_ID, RBQ_LIBELLE, RBQ_NIVEAU) VALUES (5, 'Installations', 1), (6, 'Détail', 2)");
            Db.Query(Db_, "INSERT INTO T_R_RUBRIQUE_MISSION_RBM (RBQ_ID, MSS_ID) VALUES (5, 1), (5, 2)");

            string message;
            DordevioCanevasFilter filter = Service.Client().GetRgBaseFilter(new DorreNorSvcSettings(), "SEARCH", "", "", out message);
            string[] Items(string field)
            {
                return Service.Client().GetChoiceList(filter[field], "", "SEARCH", out message).Select(i => i.Name + "=" + i.Value).ToArray();
            }

            Assert.Equal(new[] { "Agence Nord=7501", "Lyon=6901" }, Items("RGE_UNITE_ID"));
            // The verifier item joins NOM and PRENOM in its name and uses NOORDRE as its value.
            Assert.Equal(new[] { "MARTIN Claire=40123" }, Items("RGE_NUM_VERIF|RGE_NOM_VERIF"));
            Assert.Equal(new[] { "VE1 - Electricité=1", "VE2 - Gaz=2" }, Items("Mission"));
            Assert.Equal(new[] { "En cours=1" }, Items("ETAT"));
            // Rubric 5 is linked to missions 1 and 2, and its label is followed by their codes,
            // VE1 before VE2. Rubric 6 is at level 2 and linked to no mission, and it must not
            // appear.
            Assert.Equal(new[] { "Installations (VE1, VE2)=5" }, Items("rbq_id"));
        }
    }
}
